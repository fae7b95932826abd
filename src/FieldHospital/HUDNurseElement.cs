/*
 * A scroll-list row for one nurse showing the name, role, portrait, health and energy bars and a
 * location status. It highlights through Animator triggers. OnActorAssigned fills the fixed fields
 * once, and Update refreshes the bars and status every frame. The status reuses one StringBuilder:
 * a "Status: " prefix is built in Awake, and each update cuts the builder back to that length
 * before appending a new suffix.
 */
using System.Text;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDNurseElement : HUDScrollElementActor
    {
        [SerializeField] private TMPro.TMP_Text actorName = null;
        [SerializeField] private TMPro.TMP_Text actorStatus = null;
        [SerializeField] private TMPro.TMP_Text actorRole = null;
        [SerializeField] private SliderWithContrast actorHP = null;
        [SerializeField] private SliderWithContrast actorEP = null;
        [SerializeField] private SliderWithContrast actorMP = null;
        [SerializeField] private Image actorPortrait = null;

        private HUDButton hudButton;
        private Animator animator;
        private StringBuilder statusBuilder;

        private static readonly LocalisedString StatusAdmission = "HUD_GOV_ActorInAdmission";
        private static readonly LocalisedString StatusRehab = "nurse_in_rehab";
        private static readonly LocalisedString StatusOnTheWay = "soldier_on_the_move";
        private static readonly LocalisedString StatusResting = "resting";

        private static readonly string StatusPrefix = "Status";

        private ActorHuman Human => Actor as ActorHuman;

        private void Awake()
        {
            hudButton = GetComponent<HUDButton>();
            animator = GetComponent<Animator>();
            // Builds the eight-character prefix that UpdateStatus restores by setting Length to
            // StatusPrefix.Length + 2.
            statusBuilder = new StringBuilder(StatusPrefix).Append(':').Append(' ');
        }

        private void Update()
        {
            actorHP.UpdateValue(Human.HealthPercentage);
            actorEP.UpdateValue(Human.EnergyPercentage);
            // The third bar is hidden on every frame, so only health and energy are shown.
            actorMP.gameObject.SetActive(false);
            UpdateStatus(Human);
        }

        protected override void OnActorAssigned()
        {
            base.OnActorAssigned();
            var human = Actor as ActorHuman;
            var name = Actor.ToString();
            var role = (LocalisedString)GameData.Units[human.Job].id_no_tier;

            actorName.SetText(name, true);
            actorRole.SetText(role, true);
            actorPortrait.sprite = Human.Face;

            UpdateStatus(human);

            ToggleHighlight(false);
        }

        private void UpdateStatus(ActorHuman human)
        {
            // Cuts the text back to "Status: " so only one suffix is ever present; an actor in a
            // rehab_tent gets "Status: " plus the nurse_in_rehab string.
            statusBuilder.Length = StatusPrefix.Length + 2;
            // A building of any other type leaves the bare prefix; an actor not held by a live
            // ActorBuilding shows the on-the-way text.
            if (human.ActorContaining is ActorBuilding building && building)
            {
                if (building.IsType("admission_tent"))
                {
                    statusBuilder.Append(StatusAdmission);
                }
                else if (building.IsType("rehab_tent"))
                {
                    statusBuilder.Append(StatusRehab);
                }
                else if (building.IsType("resting_place"))
                {
                    statusBuilder.Append(StatusResting);
                }
            }
            else
            {
                statusBuilder.Append(StatusOnTheWay);
            }

            actorStatus.SetText(statusBuilder);
        }

        public override void ToggleHighlight(bool toggle)
        {
            // Uses triggers, so each call queues a transition to the Selected or Normal state.
            animator.SetTrigger(toggle ? "Selected" : "Normal");
        }

        public void Interact()
        {
            if (hudButton)
            {
                // Does nothing when no HUDButton sits on this object.
                hudButton.SimulateClick();
            }
        }
    }
}
