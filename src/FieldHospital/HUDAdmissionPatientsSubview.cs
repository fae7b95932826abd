/*
 * Admission tent patient list: a card view with one card per patient admitted to this tent,
 * counters for waiting wounded and bed use, and a details view opened from a card. While active,
 * it rebuilds the whole list when the wounded list refreshes, when a non-healthy human enters or
 * leaves a holder, when the human player creates an identify-wounded behaviour, or when a patient
 * is identified. The tent is the building of the parent building view, and the player agent is
 * looked up from the tent's owner.
 */
using System.Text;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Base;

using static UnityEngine.Object;
using _System = System.Object;

namespace FieldHospital
{
    public class HUDAdmissionPatientsSubview : HUDCardView
    {
        [SerializeField]
        private HUDAdmissionPatientDetails detailsView;

        [SerializeField]
        private TMP_Text counterWaiting;
        [SerializeField]
        private TMP_Text counterBeds;

        /// <summary>
        /// Counter colour captured in Awake, before anything changes it.
        /// </summary>
        private Color orginalCounterColor;

        private StringBuilder _bedBuilder;

        private ActorBuilding AdmissionTent { get { return (SubParent as HUDBuildingView).Building; } }

        #region HUD Overrides

        public override void Awake()
        {
            base.Awake();

            // Fixed five-character template: the occupied count goes in positions 0–1 and the
            // capacity in positions 3–4, on either side of the slash.
            _bedBuilder = new StringBuilder(5);
            _bedBuilder.Append("00/00");

            orginalCounterColor = counterBeds.color;
        }

        public override void Activate()
        {
            base.Activate();

            // Rebuilt on each activation so the cards reflect the current wounded list.
            RefreshPatientsList();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // OnDeactivate removes the same handler pairs, so only an active view reacts to these
            // events.
            Events.Gameplay.Wounded.OnListRefresh += RefreshPatientsList;

            Events.Player.Controls.OnAIBehaviourCreated += OnBehaviourAssigned;
            Events.ActorsHolder.OnEnter += OnEnterLeaveHolder;
            Events.ActorsHolder.OnLeave += OnEnterLeaveHolder;
            Events.Gameplay.Wounded.OnIdentify += OnWoundedIdentified;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            Events.Gameplay.Wounded.OnListRefresh -= RefreshPatientsList;

            Events.Player.Controls.OnAIBehaviourCreated -= OnBehaviourAssigned;
            Events.ActorsHolder.OnEnter -= OnEnterLeaveHolder;
            Events.ActorsHolder.OnLeave -= OnEnterLeaveHolder;
            Events.Gameplay.Wounded.OnIdentify -= OnWoundedIdentified;
        }

        #endregion

        #region Main Code

        public void RefreshPatientsList()
        {
            // Every card is cleared first; the list is rebuilt from scratch, not updated in place.
            ClearElements();

            var playerAgent = PlayersManager.GetPlayerAgent<PlayerHuman>(AdmissionTent.Owner);
            foreach (var patient in playerAgent.WoundedActors.Container)
            {
                // Patients at zero or negative health get no card.
                if (patient.Health <= 0)
                {
                    continue;
                }

                var building = patient.ActorContaining as ActorBuilding;
                // A patient outside this tent is kept only while being carried; a patient inside
                // it passes.
                if (building == null || building != AdmissionTent)
                {
                    if (patient.CurrentBehaviour == null || patient.CurrentBehaviour.Type != BehaviourType.Carry)
                    {
                        continue;
                    }
                }

                // Anyone not contained in a building is dropped, including carried patients.
                if (building == null)
                {
                    continue;
                }

                var slot = building.Holder.GetActorsSlot(patient);
                // Patients in the holder's overflow slots get no card.
                if (slot.Type == SlotType.HolderCapacityOverflow)
                {
                    continue;
                }

                var hudCard = SpawnCard(false) as HUDPatientCard;
                hudCard.AssignPatient(patient);
            }

            // Sorting also refreshes both counters.
            SortCards();
        }

        public override void SortCards()
        {
            base.SortCards();

            var playerAgent = PlayersManager.GetPlayerAgent(AdmissionTent.Owner) as PlayerHuman;

            int countWaiting = 0;
            // Waiting counts every wounded actor that is neither in an admission-tent-compatible
            // building nor being carried; health is not checked here.
            foreach (ActorHuman actor in playerAgent.WoundedActors.Container)
            {
                var building = actor.ActorContaining as ActorBuilding;
                if (building != null && ActorBuilding.IsTypeCompatible(building.Type, "admission_tent"))
                {
                    continue;
                }
                
                if (actor.CurrentBehaviour != null && actor.CurrentBehaviour.Type == BehaviourType.Carry)
                {
                    continue;
                }

                countWaiting++;
            }

            TextUtility.FillIntToStringBuilder(builder, countWaiting);
            counterWaiting.SetText(builder);

            int countFull = AdmissionTent.Holder.CountActorsInside("", SlotType.Patient);
            int countOverflow = AdmissionTent.Holder.CountActorsInside("", SlotType.HolderCapacityOverflow);

            // Overflow occupants are added to the occupied count.
            if (countOverflow > 0)
            {
                countFull += countOverflow;
                counterBeds.color = Color.red;
            }
            else if (counterBeds.color != orginalCounterColor)
            {
                counterBeds.color = orginalCounterColor;
            }

            int countMax = AdmissionTent.Holder.GetAvailableSlotsCount("", false, SlotType.Patient);
            // The final colour is chosen here: red when occupancy exceeds the patient slot
            // capacity, white otherwise. Example: 10 patients plus 2 in overflow against 10 slots
            // gives 12 over 10, shown in red.
            if (countFull > countMax)
            {
                counterBeds.color = Color.red;
            }
            else if (counterBeds.color != Color.white)
            {
                counterBeds.color = Color.white;
            }

            TextUtility.FillIntToStringBuilder(_bedBuilder, countFull, 0, 1);
            TextUtility.FillIntToStringBuilder(_bedBuilder, countMax, 3, 4);
            counterBeds.SetText(_bedBuilder);
        }

        protected override void OnCardAction_Inner(HUDCard card)
        {
            base.OnCardAction_Inner(card);

            // The card must be a patient card. Its patient is assigned before the details view is
            // activated, so that view is already filled when it appears.
            var hudPatientCard = card as HUDPatientCard;

            detailsView.AssignPatient(hudPatientCard.Patient);
            SubParent.ActivateSubView(detailsView);
        }

        private void OnEnterLeaveHolder(ActorHolder holder, ActorHuman human)
        {
            // Healthy humans moving between holders don't affect the patient list.
            if (human.IsHealthy())
            {
                return;
            }

            RefreshPatientsList();
        }

        private void OnBehaviourAssigned(AIBehaviour behaviour)
        {
            // Only the human player's identify-wounded behaviours trigger a rebuild.
            if (behaviour.Owner != PlayerID.Human)
            {
                return;
            }

            if (behaviour.Type != BehaviourType.IdentifyWounded)
            {
                return;
            }

            RefreshPatientsList();
        }

        public void OnWoundedIdentified(ActorHuman patient)
        {
            RefreshPatientsList();
        }

        #endregion
    }
}
