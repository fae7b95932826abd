/*
 * Shows a row of gamepad button prompts for the most recently registered legend, but only while
 * the gamepad was used more recently than the keyboard. Legends are kept on a stack, so a nested
 * screen can push its own prompts and the previous ones come back when it pops. Every stack change
 * and every switch of input device redraws the view.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDControllerLegend : MonoBehaviour
    {
        [SerializeField] private ControllerIcons gamepadIcons;
        [SerializeField] private CanvasGroup canvas;
        [SerializeField] private HUDControllerButton[] buttons;

        /// <summary>
        /// The top of the stack is the legend currently displayed.
        /// </summary>
        private Stack<List<ButtonLegend>> buttonStack;
        private bool showIcons;

        private void Awake()
        {
            buttonStack = new Stack<List<ButtonLegend>>();

            ToggleVisuals(false);
        }

        private void OnEnable()
        {
            UpdateView();
        }

        private void Update()
        {
            var useIcons = false;
            // The gamepad wins when there is no keyboard, or when the gamepad's last input is
            // newer than the keyboard's.
            if (Gamepad.current != null && (Keyboard.current == null || Gamepad.current.lastUpdateTime > Keyboard.current.lastUpdateTime))
            {
                useIcons = true;
            }

            // Redraws only when the device choice flips, not every frame.
            if (useIcons != showIcons)
            {
                showIcons = useIcons;
                UpdateView();
            }
        }

        public void RegisterKeys(List<ButtonLegend> buttons)
        {
            buttonStack.Push(buttons);

            UpdateView();
        }

        public List<ButtonLegend> RemoveLast()
        {
            // Popping an empty stack returns null instead of throwing.
            var buttons = buttonStack.Count > 0 ? buttonStack.Pop() : null;

            UpdateView();

            return buttons;
        }

        private void UpdateView()
        {
            if (showIcons && buttonStack.Count > 0)
            {
                var controllerLegend = buttonStack.Peek();

                int index = 0;
                // Slots are filled in order from the legend entries, and the index carries on into
                // the next loop so the remaining slots get hidden.
                for (; index < controllerLegend.Count; index++)
                {
                    var legend = controllerLegend[index];
                    var button = buttons[index];

                    var sprite = gamepadIcons.GetIcon(legend.ButtonID);
                    button.UpdateVisuals(sprite, legend.Description);
                }

                for (; index < buttons.Length; index++)
                {
                    buttons[index].ToggleVisuals(false);
                }

                ToggleVisuals(true);
            }
            else
            {
                ToggleVisuals(false);
            }
        }

        private void ToggleVisuals(bool toggle)
        {
            // Hiding turns off every slot as well as fading the canvas. Showing only sets the
            // alpha and leaves slot visibility to UpdateView.
            if (!toggle)
            {
                foreach (var button in buttons)
                {
                    button.ToggleVisuals(false);
                }
            }

            canvas.alpha = toggle ? 1 : 0;
        }
    }
}
