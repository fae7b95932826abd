/*
 * Turns a row of speed buttons into pause and preset controls: button 0 pauses, and each later
 * button i selects preset i-1 and unpauses. Icon colours are worked out again from
 * GameSpeedManager each time the time scale event fires, so the highlight also follows speed
 * changes made elsewhere. The buttons and buttonIcons arrays are paired by index.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDGameSpeed : MonoBehaviour
    {
        [SerializeField] private Button[] buttons = default;
        [SerializeField] private Image[] buttonIcons = default;
        [SerializeField] private Color colorActive = default;
        [SerializeField] private Color colorInactive = default;

        /// <summary>
        /// Editor helper that refills both arrays from child objects. Array.Resize keeps the
        /// existing icon references up to the new length, and then each slot is set to the first
        /// Image found on or under its button.
        /// </summary>
        [ContextMenu("Load from children")]
        private void Load()
        {
            buttons = GetComponentsInChildren<Button>();
            if (buttonIcons == null) {
                buttonIcons = new Image[buttons.Length];
            }
            else {
                System.Array.Resize(ref buttonIcons, buttons.Length);
            }
            
            for (int i = 0; i < buttons.Length; i++) {
                buttonIcons[i] = buttons[i].GetComponentInChildren<Image>();
            }
        }

        private void Awake()
        {
            for (int i = 0; i < buttons.Length; i++) {
                // Copy of the loop index, so each listener captures its own value instead of the
                // shared loop variable.
                int buttonID = i;
                buttons[buttonID].onClick.AddListener(() => HandleClick(buttonID));
            }

            buttonIcons[1].color = colorActive;
            RefreshIcons();
            Base.Events.Generic.Time.OnScaleChange += RefreshIcons;
        }

        private void OnDestroy()
        {
            Base.Events.Generic.Time.OnScaleChange -= RefreshIcons;
        }

        private void RefreshIcons()
        {
            buttonIcons[0].color = GameSpeedManager.IsPaused ? colorActive : colorInactive;
            for (int i = 1; i < buttonIcons.Length; i++) {
                // While paused, only icon 0 is lit; otherwise only the icon one past the preset
                // number is lit, so preset 0 lights icon 1.
                buttonIcons[i].color = (i == (int)GameSpeedManager.TimePreset + 1 && !GameSpeedManager.IsPaused)
                    ? colorActive : colorInactive;
            }
        }

        private void HandleClick(int idx)
        {
            if (idx == 0) {
                GameSpeedManager.Pause(GameSpeedManager.PauseType.SpeedControl);
            }
            else {
                // The preset is set before unpausing. For example, idx 2 selects preset 1.
                GameSpeedManager.TimePreset = (GameSpeedManager.Preset)(idx - 1);
                GameSpeedManager.Unpause(GameSpeedManager.PauseType.SpeedControl);
            }
        }
    }
}
