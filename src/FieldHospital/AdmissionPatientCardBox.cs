/*
 * A drop zone on the admission table that holds patient cards and turns the box it stands for into
 * a patient's operation decision. Adding a card refreshes the table counters and marks the card
 * assigned or unassigned by box type, and removing one releases the card's reserved cost.
 * Selection goes through AdmissionTableManager, which records the selected box and, after
 * deselect, is cleared along with the patient inspection. CarryOutDecision maps the box type to a
 * ready_for_operation value of -1, 0 or 1. If the patient carries a turnBack flag, it cancels the
 * operation and orders the carriers back to the admission tent.
 */
namespace FieldHospital
{
    using System.Collections.Generic;
    using Base;
    using FSM;
    using UnityEngine;

    public class AdmissionPatientCardBox : PatientCardBox
    {
        [SerializeField] private CardBoxType type;
        [SerializeField] private TMPro.TMP_Text label;
        [SerializeField] private Color defaultLabelColor;
        [SerializeField] private Color activeLabelColor;
        public CardBoxType Type => type;

        public override bool OnlyHover => true;

        public override bool CanAddCard(PatientCard card, bool force = false)
        {
            if (!force)
            {
                // The tutorial value is a bit mask in which bit 4 blocks the Denied box unless
                // force is set; TutorialForceBoxType writes 6 for DoctorBox and 7 for other types,
                // both including 4, while Denied writes 3, which leaves Denied open.
                if (Type == CardBoxType.Denied && (TutorialManager.GetTutorialValue("OperationDecisionBlock") & 4) > 0) return false;
            }
            
            return true;
        }

        protected override void OnCardAdded(PatientCard card)
        {
            AdmissionTableManager.Instance.RefreshCounters();

            AdmissionPatientCard admissionPatientCard = card as AdmissionPatientCard;
            // Only the DoctorBox marks a card assigned; Denied and Pending both mark it
            // unassigned.
            if (Type == CardBoxType.DoctorBox)
            {
                admissionPatientCard.SetStateAssigned();
            }
            else
            {
                admissionPatientCard.SetStateUnassigned();
            }
        }

        public override void RefreshCardsList()
        {
            // Reads Cards[0], so the box must hold at least one card; only that first card's
            // pending turnBack flag is cleared.
            if (Cards[0].Patient.GetParam("turnBack") > 0) {
                Cards[0].Patient.SetParamModifier("turnBack", 0f);
            }
        }

        protected override void OnCardRemoved(PatientCard card)
        {
            AdmissionPatientCard admissionPatientCard = card as AdmissionPatientCard;

            admissionPatientCard.TryRemoveCardsReservedCost();
        }

        public override void OnSelect()
        {
            base.OnSelect();

            // base.OnSelect can leave the box unselected, for example when CanBeSelected refuses
            // while a card is being inspected, so the rest runs only after a real selection.
            if(!IsSelected) {
                return;
            }
            Events.UI.Other.OnAdmissionInteriorFocusChange.Invoke(AdmissionTableManager.GetFocusName(Type));
            AdmissionTableManager.Instance.SetSelected(this);

            // With a gamepad and no focused card, the current card is dehovered and hovered again
            // so its hover state is re-applied.
            if (PlayerAgentBase.GamepadInUse && GetFocusedCard() == null)
            {
                if (CurrentCard != null)
                {
                    CurrentCard.CardDrag.Selection.Dehover();
                    CurrentCard.CardDrag.Selection.Hover();
                }
            }
        }

        protected override bool CanBeSelected()
        {
            return !AdmissionTableManager.Instance.CurrentlyInspecting;
        }

        public override void OnDeselect()
        {
            foreach (PatientCard card in Cards) {
                card.CardDrag.Selection.Dehover();
            }
        }

        public override void OnHover()
        {

        }

        public override void OnDehover()
        {

        }

        protected override bool ShouldDeselect()
        {
            // Deselection proceeds only while a table manager exists, because PostDeselect
            // dereferences it.
            return AdmissionTableManager.Instance != null;
        }

        protected override void PostDeselect()
        {
            AdmissionTableManager.Instance.SetSelected(null);
            AdmissionTableManager.Instance.PatientInspect.Dispose();
            Events.UI.Other.OnAdmissionInteriorFocusChange.Invoke("pending");
        }

        public void RefreshLabelColor(bool active)
        {
            label.color = active ? activeLabelColor : defaultLabelColor;
        }

        protected override void CarryOutDecision(ActorHuman patient)
        {
            // The parameter is read as a number and truncated to int; -1, 0 and 1 mean Denied,
            // Pending and DoctorBox. Example: a patient at 0 dropped in DoctorBox gets target 1,
            // the value changes, and OnActorFateDecided fires; a patient already at 1 in DoctorBox
            // with no turnBack raises no event.
            int currentValue = (int)patient.GetParam("ready_for_operation");
            int targetValue = currentValue;
            switch (Type)
            {
                case CardBoxType.Denied:
                    targetValue = -1;
                    break;
                case CardBoxType.Pending:
                    targetValue = 0;
                    break;
                case CardBoxType.DoctorBox:
                    targetValue = 1;
                    break;
            }

            bool valueChanged = currentValue != targetValue;

            // A turnBack flag forces the write and the event even when the decision value is
            // unchanged.
            if (patient.GetParam("turnBack") > 0) {
                patient.SetParamModifier("turnBack", 0f);
                BringThePatientBack(patient);
                valueChanged = true;
            }

            if (valueChanged) {
                patient.SetParamModifier("ready_for_operation", targetValue);
                Events.Gameplay.Wounded.OnActorFateDecided.Invoke(patient);
            }
        }

        /// <summary>
        /// Wraps the main carrier and helper, the patient, the admission_tent building and a free
        /// patient slot in pooled lists, cancels the running operation first, issues one Carry
        /// order and then returns all four lists to the pool. It expects the patient to have a
        /// current carry behaviour and player 0 to own that building.
        /// </summary>
        private void BringThePatientBack(ActorHuman patient)
        {
            List<Actor> sourceActors = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> destinationActors = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> destinationBuildingActors = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<object> destinationSlot = ObjectPool.GetFromGenericPool<List<object>>();
            AIBehaviourCarry behaviourCarry = patient.GetCurrentBehaviour<AIBehaviourCarry>(false);
            PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding destinationBuilding = player.Actors.FindBuilding("admission_tent");
            HolderSlot slot = destinationBuilding.Holder.FindPatientSlotFor(patient);

            sourceActors.Add(behaviourCarry.MainCarrier);
            sourceActors.Add(behaviourCarry.Helper);
            destinationActors.Add(patient);
            destinationBuildingActors.Add(destinationBuilding);
            destinationSlot.Add(slot);

            AIBehaviourOperate behaviourOperate = patient.GetCurrentBehaviour<AIBehaviourOperate>(true);
            behaviourOperate.CancelOperation(true);

            player.Orders.CreateBehaviour(BehaviourType.Carry, sourceActors, destinationActors, destinationBuildingActors, destinationSlot);
            ObjectPool.ReturnToGenericPool(sourceActors);
            ObjectPool.ReturnToGenericPool(destinationActors);
            ObjectPool.ReturnToGenericPool(destinationBuildingActors);
            ObjectPool.ReturnToGenericPool(destinationSlot);
        }

        public override void DisposeCards(bool immediate = true)
        {
            base.DisposeCards(immediate);
            // Announces the admission fate decision only after the base class has disposed the
            // cards.
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");
        }

        [System.Serializable]
        public enum CardBoxType { Denied, Pending, DoctorBox }
    }
}
