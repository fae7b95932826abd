/*
 * Shows one metadata value of the first player as a slider fraction of maxValue, with an optional
 * localized label whose "%vv" marker is replaced by the number. When animateChange is set, the
 * first value is applied at once, and Update eases toward later values until the slider reaches
 * them. A language change rebuilds the label template from GameData.Lang before the value is
 * written again.
 */
using Base;
using FSM;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDMetaDataSlider : MonoBehaviour
    {
        [SerializeField] private int maxValue = 100;
        [SerializeField] private Slider slider = default;
        [SerializeField] private string metaParam = default;
        [SerializeField] private TextFormattable valueText = default;
        [SerializeField] private string valueKey = default;
        [SerializeField] private bool showValueAsPercent = false;
        [SerializeField] private bool animateChange = false;

        private PlayerAgent player = default;
        private StringBuilder _builder;
        /// <summary>
        /// Index of "%vv" in the localized template, where the number is written. IndexOf gives -1
        /// when the template has no marker.
        /// </summary>
        private int _valueMarker;
        private bool _animatedValueMet;
        /// <summary>
        /// Stays false until the first ApplyValue, so the first value is shown without easing.
        /// </summary>
        private bool _changedOnce;

        private void Awake()
        {
            Events.Player.State.OnMetaParamChange.Subscribe(metaParam, OnMetaParamChange);

            if (valueText) {
                InitializeStringBuilder();
                Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
            }
        }

        private void OnEnable()
        {
            ApplyValue();
        }


        private void Update()
        {
            if (!animateChange) {
                return;
            }

            // ApplyValue sets this once the eased value is close enough. A new parameter change
            // works it out again, which restarts the easing.
            if (_animatedValueMet) {
                return;
            }

            ApplyValue();
        }

        private void OnDestroy()
        {
            Events.Player.State.OnMetaParamChange.Unsubscribe(metaParam, OnMetaParamChange);

            if (valueText) {
                Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        private void OnMetaParamChange(string param)
        {
            ApplyValue();
        }


        private void OnLanguageChanged()
        {
            InitializeStringBuilder();
            ApplyValue();
        }

        private void InitializeStringBuilder()
        {
            var text = GameData.Lang[valueKey];
            _builder = new StringBuilder(text);
            _valueMarker = text.IndexOf("%vv");
        }

        private void ApplyValue()
        {
            if (PlayersManager.PlayersCount == 0) {
                return;
            }

            if (player == null) {
                player = PlayersManager.GetPlayerAgent(0) as PlayerAgent;
            }

            int amount = player.Metadata[metaParam];
            float lerpValue = (float)amount / maxValue;
            if (animateChange) {
                if (_changedOnce) {
                    // Moves a share of the remaining gap each frame; for example, 5 * 0.02 s is
                    // 10% of the gap at 50 fps.
                    var lerp = Mathf.Lerp(slider.value, lerpValue, 5 * Time.unscaledDeltaTime);
                    _animatedValueMet = Mathf.Approximately(lerp, lerpValue);
                    lerpValue = lerp;
                }
                else {
                    _changedOnce = true;
                }
            }

            slider.value = lerpValue;

            if (valueText == null) {
                return;
            }

            if (showValueAsPercent) {
                // For example, 30 of maxValue 200 gives 0.15 and shows 15.
                amount = Mathf.Clamp((int)(100 * lerpValue), 0, 100);
            }
            else if (animateChange) { // Animated change already modifies lerp value
                amount = (int)(lerpValue * maxValue);
            }

            // The range from the marker to marker + 2 covers the three characters of "%vv".
            TextUtility.FillIntToStringBuilder(
                _builder, amount,
                _valueMarker, _valueMarker + 2);
            valueText.SetText(_builder.ToString());
        }
    }
}
