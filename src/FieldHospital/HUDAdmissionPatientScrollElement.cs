/*
 * List row for one waiting patient in the admission scroll view. When an actor is assigned, it
 * fills the face, medicine icon, operation cost, energy markers and wound icon, plus two times
 * written into a localized time template. While the row is active, the template builder is rebuilt
 * from the language table whenever the language changes, and it is built on first assignment if
 * still missing. Selection switches the row and its inner transform between an active and an
 * inactive size and shows the active-only contents.
 */
using System.Text;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Base;

using _Object = UnityEngine.Object;
using _System = System.Object;

namespace FieldHospital
{
    public class HUDAdmissionPatientScrollElement : HUDScrollElementActor
    {
        [SerializeField]
        private Image face;

        [SerializeField]
        private Image resourceIcon;

        [SerializeField]
        private TMP_Text operationCost;

        /// <summary>
        /// Reused buffer for the operation cost text, written in place by TextUtility.
        /// </summary>
        private StringBuilder builderCost = new StringBuilder("99", 2);

        [SerializeField]
        private GameObject[] energyMarkers;

        [SerializeField]
        private RectTransform resizableTransform;

        [SerializeField]
        private Vector2 sizeActive;

        [SerializeField]
        private Vector2 sizeInactive;

        [SerializeField]
        private GameObject parentActive;

        [SerializeField]
        private Image woundIcon;

        [SerializeField]
        private TMP_Text operationTime;

        [SerializeField]
        private TMP_Text deathTime;

        [SerializeField]
        private RectTransform contentsParent;

        [SerializeField]
        private GameObject amputationMarker;
        [SerializeField]
        private float amputationOffset;

        /// <summary>
        /// Copy of the localized time_format string. The two mark fields hold the indexes of its %h
        /// and %m placeholders, where digits are written.
        /// </summary>
        private StringBuilder builderTime;
        private int builderTimeHourMark;
        private int builderTimeMinuteMark;

        private RectTransform rt { get { return transform as RectTransform; } }

        #region HUD Overrides

        public override void Activate()
        {
            base.Activate();

            Base.Events.Generic.OnLanguageChanged += RefreshStringBuilder;
        }

        public override void Deactivate()
        {
            base.Deactivate();

            Base.Events.Generic.OnLanguageChanged -= RefreshStringBuilder;
        }

        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);

            // The row expands only when selected by mouse or when it is the parent scroll view's
            // current element.
            if (withMouse || ParentScrollView.Current == this)
            {
                rt.sizeDelta = sizeActive;
                resizableTransform.sizeDelta = sizeActive;

                parentActive.SetActive(true);
            }
        }

        public override void Deselect()
        {
            base.Deselect();

            // Deselect always collapses the row, whatever the selection source.
            rt.sizeDelta = sizeInactive;
            resizableTransform.sizeDelta = sizeInactive;

            parentActive.SetActive(false);
        }

        #endregion

        #region Main Code

        protected override void OnActorAssigned()
        {
            base.OnActorAssigned();

            // Built here if no language change has created the template yet.
            if (builderTime == null)
            {
                RefreshStringBuilder();
            }

            face.sprite = Human.Face;
            var injury = Human.GetFirstHealableState();

            int cost = injury.OperationCost;
            int energyCost = injury.EnergyCost;
            // The resource icon shows the medicine used to heal this injury.
            string resource = AIBehaviourOperate.GetMedicineForHealing(injury.StateID);

            resourceIcon.sprite = IconContainer.FindIcon(resource);

            TextUtility.FillIntToStringBuilder(builderCost, cost, -1, -1);
            operationCost.SetText(builderCost);

            for (int i = 0; i < energyMarkers.Length; i++)
            {
                // Marker i is lit when i is below the energy cost, so a cost of 2 lights markers 0
                // and 1.
                energyMarkers[i].SetActive(i < energyCost);
            }

            this.woundIcon.sprite = IconContainer.FindWoundIcon(injury.StateID);

            int deathIn = injury.EstimateTimeTillDeath();

            // OperationTime is multiplied by 60 before it goes through the same formatter as the
            // death estimate.
            int healthyMinutes = (int)(injury.OperationTime * 60f);
            FillTimeBuilder(healthyMinutes);
            // The builder is shared, so each SetText must come right after its FillTimeBuilder
            // call; the second fill overwrites the first.
            operationTime.SetText(builderTime);

            FillTimeBuilder(deathIn);
            deathTime.SetText(builderTime);

            Refresh();
        }

        /// <summary>
        /// Splits the value into a quotient by 60, written at the %h mark, and a remainder written
        /// at the %m mark. The remainder is rounded to tens, with 5 rounding up: 125 gives 2 and
        /// 10, 64 gives 1 and 0, and 178 has remainder 58, which carries to 3 and 0.
        /// </summary>
        private void FillTimeBuilder(int time)
        {
            int minutes = time / 60;

            int timeMinutes = time % 60;
            int timeMinutesDigit = timeMinutes % 10;
            int timeMinutesTen = timeMinutes / 10;
            if (timeMinutesDigit < 5)
            {
                timeMinutes = 10 * timeMinutesTen;
            }
            else if (timeMinutesTen == 5)
            {
                minutes += 1;
                timeMinutes = 0;
            }
            else
            {
                timeMinutes = 10 * (timeMinutesTen + 1);
            }

            // Capped at 99 so the quotient fits the two positions at the %h mark.
            if (minutes > 99)
            {
                minutes = 99;
            }

            TextUtility.FillIntToStringBuilder(builderTime, minutes, builderTimeHourMark, builderTimeHourMark + 1);
            TextUtility.FillIntToStringBuilder(builderTime, timeMinutes, builderTimeMinuteMark, builderTimeMinuteMark + 1, filler: '0');
        }

        /// <summary>
        /// A positive operation_amputation parameter shows the amputation marker and shifts the
        /// contents by amputationOffset on x; otherwise the contents sit at the origin.
        /// </summary>
        public void Refresh()
        {
            if (Human.GetParam("operation_amputation") > 0f)
            {
                amputationMarker.SetActive(true);
                contentsParent.anchoredPosition = new Vector2(amputationOffset, 0f);
            }
            else
            {
                amputationMarker.SetActive(false);
                contentsParent.anchoredPosition = new Vector2(0f, 0f);
            }
        }

        /// <summary>
        /// Rebuilds the template from the current language and records the placeholder positions;
        /// IndexOf gives -1 if a placeholder is missing.
        /// </summary>
        private void RefreshStringBuilder()
        {
            string original = GameData.Lang["time_format"];
            builderTime = new StringBuilder(original, original.Length);

            builderTimeHourMark = original.IndexOf("%h");
            builderTimeMinuteMark = original.IndexOf("%m");
        }

        #endregion
    }
}
