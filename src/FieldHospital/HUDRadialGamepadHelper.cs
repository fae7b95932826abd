/*
 * Drives the gamepad hint for the radial menus. The left button shows while the "cui" radial is
 * visible and the right button while the "special" radial is, and the whole hint hides when both
 * buttons are off. The hint fades out whenever a tooltip or CUI toggle event reports true.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialGamepadHelper : MonoBehaviour, IHUDInitializable
    {
        [SerializeField] private GameObject radial;
        [SerializeField] private GameObject leftButton;
        [SerializeField] private GameObject rightButton;

        private CanvasGroup _cg;

        public bool DontInitialize => false;

        /// <summary>
        /// Fetches the CanvasGroup that Toggle writes to, so it has to run before either toggle
        /// event fires.
        /// </summary>
        public void Initialize()
        {
            _cg = GetComponent<CanvasGroup>();
        }

        private void Awake()
        {
            Events.UI.Radials.OnRadialHidden += ChangeVisibilityOfRadial;
            Events.UI.Other.OnTooltipsToggle += Toggle;
            Events.UI.Other.OnCUIToggle += Toggle;
        }

        private void OnDestroy()
        {
            Events.UI.Radials.OnRadialHidden -= ChangeVisibilityOfRadial;
            Events.UI.Other.OnTooltipsToggle -= Toggle;
            Events.UI.Other.OnCUIToggle -= Toggle;
        }

        private void ChangeVisibilityOfRadial(string radial, bool hide)
        {
            if (radial == "cui")
            {
                leftButton.gameObject.SetActive(!hide);
            }

            if (radial == "special")
            {
                rightButton.gameObject.SetActive(!hide);
            }

            // Re-syncs the parent from both buttons on every event, so an event naming any other
            // radial still updates it.
            if (!leftButton.activeSelf && !rightButton.activeSelf)
            {
                this.radial.SetActive(false);
            }
            else if (leftButton.activeSelf || rightButton.activeSelf)
            {
                this.radial.SetActive(true);
            }
        }

        private void Toggle(bool state)
        {
            _cg.alpha = state ? 0 : 1;
        }
    }
}
