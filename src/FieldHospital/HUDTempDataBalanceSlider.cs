/*
 * Shows two temp data numbers as texts and their balance on one slider, filled once in Start and
 * again on each change event for either parameter. One builder serves both texts, so each SetText
 * runs before the builder is refilled.
 */
using Base;
using FSM;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDTempDataBalanceSlider : MonoBehaviour
    {
        [SerializeField] private Slider slider = default;
        [SerializeField] private string negativeParam = default;
        [SerializeField] private string positiveParam = default;
        [SerializeField] private TMP_Text negativeText = default;
        [SerializeField] private TMP_Text positiveText = default;

        private StringBuilder _builder;

        /// <summary>
        /// Because subscription happens in Start, the ApplyValue call here is what covers any value
        /// set before then.
        /// </summary>
        private void Start()
        {
            Base.Events.Generic.OnTempParamChange.Subscribe(negativeParam, OnMetaParamChange);
            Base.Events.Generic.OnTempParamChange.Subscribe(positiveParam, OnMetaParamChange);
            // Three-character placeholder for the fill to overwrite.
            _builder = new StringBuilder(3);
            _builder.Append("000");
            ApplyValue();
        }

        private void OnDestroy()
        {
            Base.Events.Generic.OnTempParamChange.Unsubscribe(negativeParam, OnMetaParamChange);
            Base.Events.Generic.OnTempParamChange.Unsubscribe(positiveParam, OnMetaParamChange);
        }

        private void OnMetaParamChange(string param)
        {
            ApplyValue();
        }

        private void ApplyValue()
        {
            int negative = (int)TempData.GetNumber(negativeParam);
            int positive = (int)TempData.GetNumber(positiveParam);

            TextUtility.FillIntToStringBuilder(_builder, negative, -1, -1, false);
            negativeText.SetText(_builder);

            TextUtility.FillIntToStringBuilder(_builder, positive, -1, -1, false);
            positiveText.SetText(_builder);

            // Both being zero would make the sum below zero, so the slider is centred instead.
            if (negative == positive && negative == 0) {
                slider.value = 0.5f; // Isn't visible but sounds better
                return;
            }

            int whole = negative + positive;
            // For example, negative 3 and positive 1 give (1-3)/4 = -0.5, mapped to 0.25, so the
            // slider shows 0.75.
            float lerp = (float)(positive - negative) / whole;
            lerp = (lerp + 1) / 2; // (-1; 1) -> (0; 1)
            slider.value = 1 - lerp; // Reverse, since positive information falls on left side here
        }
    }
}
