/*
 * Caches the upgrade buttons found among its children once, when the view wakes, and asks each
 * cached button to refresh itself every time the view is activated.
 */
using UnityEngine;
using System.Collections.Generic;
using Base;

namespace FieldHospital
{
    public class CUIUpgradeView : HUDView
    {
        public List<string> upgradeGroups;

        public Transform connectionsContainer;
        public Transform buttonsContainer;

        private List<CUIUpgradeButton> buttons;

        #region UI
        public override void Awake()
        {
            base.Awake();
            // Inactive children are skipped by default, so a button that is inactive at this point
            // or added later is never refreshed.
            buttons = new List<CUIUpgradeButton>(
                GetComponentsInChildren<CUIUpgradeButton>());
        }

        protected override void OnActivate()
        {
            foreach (CUIUpgradeButton b in buttons)
            {
                b.Refresh();
            }
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }
        #endregion
    }
}
