/*
 * Holds one line between upgrade buttons and applies the colour and width that CUIUpgradeButton
 * picks for it.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    [ExecuteInEditMode]
    public class CUIUpgradeConnection : MonoBehaviour
    {
        [SerializeField]
        private CUIUpgradeButton buttonParent;

        [SerializeField]
        private UILineRendererSimple bezier;

        private void OnEnable()
        {
            _ = Application.isPlaying;
        }

        private void OnDisable()
        {
            _ = Application.isPlaying;
        }

        public void SetLineColor(Color newColor)
        {
            bezier.color = newColor;
        }

        public void ChangeActive(bool isActive)
        {
            // Highlighted lines are 7 units wide, all others 3.
            bezier.width = isActive == true ? 7 : 3;
        }
    }
}
