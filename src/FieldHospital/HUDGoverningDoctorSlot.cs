/*
 * Shows one doctor in the roster, switching between a filled and an empty layout. Assigning a
 * doctor sets face and name and forces both status labels to redraw. Each LateUpdate then polls
 * the doctor's energy band and idle state and rewrites a label only when its value changes. The
 * two skill icons get a tilt derived from the doctor's seed, so it stays the same each time the
 * doctor is shown.
 */
using FieldHospital;
using UnityEngine;
using UnityEngine.UI;
using Base;
using TMPro;

namespace FieldHospital
{
    public class HUDGoverningDoctorSlot : MonoBehaviour
    {
        #region Components
        [SerializeField] private GameObject slotFilledParent = null;
        [SerializeField] private GameObject slotEmptyParent = null;

        [Space]
        [SerializeField] private Image actorIcon = null;
        [SerializeField] private TMP_Text actorName = null;
        [SerializeField] private TMP_Text actorEnergyLevel = null;
        [SerializeField] private TMP_Text actorAvailable = null;

        /// <summary>
        /// Indexed by the same band number as actorEnergyStates, so it needs at least five entries.
        /// </summary>
        [SerializeField] private Color[] energyColours = null;

        [Space]
        [SerializeField] private Image skillIcon = null;
        [SerializeField] private Image skillAmputate = null;

        /// <summary>
        /// Ordered from the highest energy band (index 0) to the lowest, matching
        /// UpdateEnergyState.
        /// </summary>
        private static readonly LocalisedString[] actorEnergyStates = new []
        {
            (LocalisedString) "actor_energyPletiful",
            (LocalisedString) "actor_energyNeutral",
            (LocalisedString) "actor_energyLow",
            (LocalisedString) "actor_energyVeryLow",
            (LocalisedString) "actor_energyCritical"
        };

        private static readonly LocalisedString LabelAvailable = (LocalisedString) "HUD_GOV_DoctorAvailable";
        private static readonly LocalisedString LabelOccupied = (LocalisedString) "HUD_GOV_DoctorOccupied";
        #endregion

        /// <summary>
        /// -1 is no valid band, so the next UpdateEnergyState always writes the label.
        /// </summary>
        private int energyState = -1;
        private bool wasIdle;
        private ActorHuman actor;
        
        public void AssignActor(ActorHuman actor)
        {
            // Unity object truthiness: a null or destroyed actor shows the empty layout.
            slotFilledParent.SetActive(actor);
            slotEmptyParent.SetActive(!actor);

            this.actor = actor;

            if (!actor) return;

            actorIcon.sprite = actor.Face;

            actorName.SetText(actor.ToStringShort());

            // Starting wasIdle at the opposite of the current state forces UpdateAvailableState to
            // write its label now.
            wasIdle = !actor.IsIdle;
            energyState = -1;
            UpdateAvailableState();
            UpdateEnergyState();

            float deg;
            var s = GameData.DUMMY_INT;
            // For example, a seed of 1000 gives 1000 % 920 = 80, 80 / 920 ≈ 0.087, and a tilt of
            // about -24.8 degrees.
            deg = Mathf.Lerp(-30f, 30f, (actor.RandomSeed % 920) / 920f);
            skillAmputate.transform.localEulerAngles = Vector3.forward * deg;

            deg = Mathf.Lerp(-30f, 30f, (actor.RandomSeed % 6969) / 6969f);
            skillIcon.transform.localEulerAngles = Vector3.forward * deg;
        }
        
        /// <summary>
        /// Polled every frame; text and colour are written only on a change.
        /// </summary>
        private void LateUpdate()
        {
            UpdateEnergyState();
            UpdateAvailableState();
        }

        private void UpdateAvailableState()
        {
            if (!actor) return;

            var isIdle = actor.IsIdle;
            if (isIdle != wasIdle)
            {
                actorAvailable.SetText((string) (isIdle ? LabelAvailable : LabelOccupied));
                wasIdle = isIdle;
            }
        }

        private void UpdateEnergyState()
        {
            if (!actor) return;
            int newState;

            // Bounds are strict, so exactly 0.85 falls into band 1 and 0.5 into band 2.
            if (actor.EnergyPercentage > 0.85f)
                newState = 0;

            else if (actor.EnergyPercentage > 0.55f)
                newState = 1;

            else if (actor.EnergyPercentage > 0.35f)
                newState = 2;

            else if (actor.EnergyPercentage > 0.15f)
                newState = 3;

            else
                newState = 4;

            if (newState != energyState)
            {
                energyState = newState;
                actorEnergyLevel.SetText((string) actorEnergyStates[energyState]);
                actorEnergyLevel.color = energyColours[energyState];
            }
        }
    }
}
