/*
 * Slider bound to a float game option. Initialize hooks value changes and takes the slider range
 * from the option, and Refresh loads the stored value. Each change writes the option back and
 * redraws a signed label.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    [RequireComponent(typeof(Selectable))]
    public class HUDSliderOptions : HUDControllableElement
    {
        [SerializeField]
        private TMP_Text text;
        [SerializeField]
        private UnityEngine.UI.Slider slider;
        [SerializeField]
        private string optionsKey;

        public override void Initialize()
        {
            base.Initialize();
            // The listener is attached before the lookup, so it stays attached even when no option
            // is found; the range then keeps its inspector values.
            this.slider.onValueChanged.AddListener(new UnityEngine.Events.UnityAction<float>(this.OnSliderValueChange));
            FloatOptionInstance floatOptionInstance = GameOptions.FindInstance<FloatOptionInstance>(this.optionsKey);
            if (floatOptionInstance == null)
            {
                Debug.LogError("No float option found for " + this.optionsKey + " at a slider!", base.gameObject);
                return;
            }
            this.slider.minValue = floatOptionInstance.MinValue;
            this.slider.maxValue = floatOptionInstance.MaxValue;
        }

        public override void Activate()
        {
            
        }

        public override void Refresh()
        {
            this.SetValue(GameOptions.GetFloatOption(this.optionsKey));
        }

        public override void Deactivate()
        {
            
        }

        public override void OnAction(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
        }

        public override void OnInput(string id, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
        }

        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
        }

        public override void Deselect()
        {
            base.Deselect();
        }

        public override void OnNavigate(Vector2 delta, bool dPad)
        {
            // Horizontal input moves the value by a tenth of delta.x, so a full right press adds
            // 0.1; other input navigates as usual.
            if (this.IsInputHorizontal(delta))
            {
                this.SetValue(this.slider.value + delta.x * 0.1f);
                return;
            }
            base.OnNavigate(delta, dPad);
        }

        private void TryRefresh()
        {
            if (this.ParentView)
            {
                this.ParentView.Refresh();
            }
            this.Refresh();
        }

        private void SetValue(float value)
        {
            // Clamped to the slider range. Assigning slider.value fires onValueChanged when the
            // value changes, which saves and redraws.
            value = Mathf.Clamp(value, this.slider.minValue, this.slider.maxValue);
            this.slider.value = value;
        }

        private void OnSliderValueChange(float newVal)
        {
            GameOptions.SetFloatOption(this.optionsKey, newVal);
            // For 1.5 the sign slot gets a space, the integer part is 1 and the hundredths are 50;
            // hundredths are truncated, not rounded.
            this._builder[0] = ((newVal < 0f) ? '-' : ' ');
            int integerPart = (int)Mathf.Abs(newVal);
            int hundredths = (int)((Mathf.Abs(newVal) - integerPart) * 100f);
            TextUtility.FillIntToStringBuilder(this._builder, integerPart, 1, 1, false, '0');
            TextUtility.FillIntToStringBuilder(this._builder, hundredths, 3, 4, false, '0');
            this.text.SetText(this._builder);
        }

        /// <summary>
        /// Reused five-character buffer that is overwritten in place on each change.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder("-1.00", 5);
    }
}
