/*
 * Keeps at most one of the child HUDButton tabs marked. The buttons are collected once in Awake
 * and all start unmarked.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDOptionsSettingsTab : MonoBehaviour
    {
        private HUDButton[] _tabs;

        private void Awake()
        {
            _tabs = GetComponentsInChildren<HUDButton>();
            foreach (HUDButton button in _tabs)
            {
                button.IsMarked = false;
            }
        }

        public void RefreshButtonMarks(HUDButton btn)
        {
            foreach (HUDButton button in _tabs)
            {
                // A button that is not one of the children leaves every tab unmarked.
                button.IsMarked = btn == button;
            }
        }
    }
}
