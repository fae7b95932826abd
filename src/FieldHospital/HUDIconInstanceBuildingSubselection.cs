/*
 * Base for HUD icons whose parent is a SubSelection. Refresh shows the subselection's name and,
 * while a gamepad is in use, a face-button sprite picked by its index. Building is the
 * subselection target cast to ActorBuilding, for subclasses that count actors in it.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class HUDIconInstanceBuildingSubselection : HUDIconInstance
    {
        [SerializeField]
        private TMP_Text subviewName;
        [SerializeField]
        private Image buttonControl;
        protected SubSelection SubSelection => Parent as SubSelection;
        /// <summary>
        /// Null when the target is not an ActorBuilding; subclasses that read Building.Holder need
        /// a building target.
        /// </summary>
        protected ActorBuilding Building => SubSelection.Target as ActorBuilding;

        #region Show
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
        }
        #endregion

        #region Events
        public override void Refresh()
        {
            base.Refresh();
            subviewName.text = SubSelection.Name;
            if(Base.PlayerAgentBase.GamepadInUse)
            {
                buttonControl.transform.parent.gameObject.SetActive(true);
                string spriteName;
                // Index 0 maps to South, 1 to East, 2 to North, and any other index, negative ones
                // included, to West.
                switch(SubSelection.Index)
                {
                    case 0: spriteName = "buttonSouth"; break;
                    case 1: spriteName = "buttonEast"; break;
                    case 2: spriteName = "buttonNorth"; break;
                    default: spriteName = "buttonWest"; break;
                }
                buttonControl.sprite = Base.HUDControlsHelperContainer.FindSprite(spriteName);
            }
            else
            {
                buttonControl.transform.parent.gameObject.SetActive(false);
            }
            // The name text can change width, so its parent layout is rebuilt at once instead of
            // at the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(subviewName.transform.parent as RectTransform);
        }
        #endregion
    }
}
