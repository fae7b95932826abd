/*
 * Shows two temp data numbers as texts, and as two sliders that hold each number's share of their
 * sum. It fills once in Start and again whenever the change event for either parameter fires; each
 * text has its own builder.
 */
using Base;
using FSM;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDTempDataSlider : MonoBehaviour
    {
        [SerializeField] private Slider positiveSlider = default;
        [SerializeField] private Slider negativeSlider = default;
        [SerializeField] private string negativeParam = default;
        [SerializeField] private string positiveParam = default;
        [SerializeField] private TMP_Text negativeText = default;
        [SerializeField] private TMP_Text positiveText = default;

        private StringBuilder _builderNegative;
        private StringBuilder _builderPositive;

        private void Start()
        {
            Base.Events.Generic.OnTempParamChange.Subscribe(negativeParam, OnMetaParamChange);
            Base.Events.Generic.OnTempParamChange.Subscribe(positiveParam, OnMetaParamChange);

            // Each builder starts with three placeholder characters for the fill to overwrite.
            _builderNegative = new StringBuilder(3);
            _builderNegative.Append("000");
            _builderPositive = new StringBuilder(3);
            _builderPositive.Append("000");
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

            TextUtility.FillIntToStringBuilder(_builderNegative, negative, -1, -1, false);
            negativeText.SetText(_builderNegative);

            TextUtility.FillIntToStringBuilder(_builderPositive, positive, 0, 2, true);
            positiveText.SetText(_builderPositive);

            // Both being zero empties both sliders, which also avoids dividing by the zero sum
            // below.
            if (negative == positive && negative == 0) {
                positiveSlider.value = 0f;
                negativeSlider.value = 0f;
                return;
            }

            int whole = negative + positive;
            // For example, negative 1 and positive 3 give 0.75 on the positive slider and 0.25 on
            // the negative one; the two shares add up to 1.
            var positiveVal = (float)positive / whole;
            var negativeVal = (float)negative / whole;
            positiveSlider.value = positiveVal;
            negativeSlider.value = negativeVal;
        }
    }
}
