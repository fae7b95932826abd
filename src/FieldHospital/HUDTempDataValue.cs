/*
 * Shows one temp data number as text and rewrites it only when that parameter's change event
 * fires, so the text keeps its scene value until the first change.
 */
using TMPro;
using UnityEngine;
using FSM;

namespace FieldHospital
{
    public class HUDTempDataValue : MonoBehaviour
    {
        [SerializeField] private TMP_Text text = default;
        [SerializeField] private string metaParam = default;
        [SerializeField] private int maxDigits = 3;

        private System.Text.StringBuilder builder;

        private void Awake()
        {
            // The builder is pre-filled with maxDigits spaces, three by default, which gives the
            // fill characters to overwrite.
            builder = new System.Text.StringBuilder(maxDigits);
            for (int i = 0; i < maxDigits; i++) {
                builder.Append(' ');
            }

            Base.Events.Generic.OnTempParamChange.Subscribe(metaParam, OnMetaParamChange);
        }

        private void OnDestroy()
        {
            Base.Events.Generic.OnTempParamChange.Unsubscribe(metaParam, OnMetaParamChange);
        }

        private void OnMetaParamChange(string param)
        {
            ApplyValue();
        }

        private void ApplyValue()
        {
            int amount = (int)TempData.GetNumber(metaParam);
            Base.TextUtility.FillIntToStringBuilder(builder, amount, -1, -1, false);
            text.SetText(builder);
        }
    }
}
