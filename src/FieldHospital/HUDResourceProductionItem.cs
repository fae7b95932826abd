/*
 * Shows a localized item name and a value with one decimal, written into the localized
 * "time_hour_short" template. The template is kept in a StringBuilder whose integer and fraction
 * slots are found by the "%vvv" and "%f" markers. A language change, or a mismatch found on the
 * next update, rebuilds the template and rewrites the last key and value.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDResourceProductionItem : MonoBehaviour
    {
        [SerializeField] private TMP_Text itemKey;
        [SerializeField] private TMP_Text itemValue;

        private StringBuilder _itemValueBuilder;

        private string _lastLanguage;

        private string _lastKey;
        private float _lastValue;

        // Localization
        private int _integerMarker;
        private int _fractionMarker;

        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
        }

        private void RefreshBuilder()
        {
            string itemValueTemplate = GameData.Lang["time_hour_short"];
            _integerMarker = itemValueTemplate.IndexOf("%vvv");
            _fractionMarker = itemValueTemplate.IndexOf("%f");

            _itemValueBuilder = new StringBuilder(itemValueTemplate, itemValueTemplate.Length);
            _lastLanguage = GameData.CurrentLanguage;
        }

        public void OnLanguageChanged()
        {
            RefreshBuilder();
            // Replays the last key and value; they have to have been set once for this to show
            // anything meaningful.
            UpdateItemKey(_lastKey);
            UpdateItemValue(_lastValue);
        }

        public void UpdateItemKey(string name)
        {
            _lastKey = name;
            itemKey.SetText(GameData.Lang[name], true);
        }

        public void UpdateItemValue(float value)
        {
            _lastValue = value;
            // The builder is created lazily and also rebuilt here when the language changed while
            // the component was disabled and missed the event.
            if(_itemValueBuilder == null || _lastLanguage != GameData.CurrentLanguage)
            {
                RefreshBuilder();
            }

            int integer = (int)value;
            // The fraction is truncated, not rounded. For 3.47, integer is 3 and (int)34.7 % 10
            // gives 4, so the text shows 3 and 4.
            int fraction = ((int)(value * 10)) % 10;
            // The integer fills from its marker up to two characters before the fraction marker.
            _itemValueBuilder.FillIntToStringBuilder(integer, _integerMarker, _fractionMarker - 2);
            _itemValueBuilder.FillIntToStringBuilder(fraction, _fractionMarker, _fractionMarker + 1, true);

            itemValue.SetText(_itemValueBuilder);
        }
    }
}
