/*
 * Shows the first player's amount of one resource as text, either alone or as amount/cap, with an
 * optional icon sprite, text colour and fill image chosen by level. After the first value, Update
 * counts toward each change one step per interval, and reaching the target starts a short scale
 * pulse. The count and the pulse both advance the same _animationTime field. Updates come from the
 * resource change event while enabled, plus one read in Start once a player exists.
 */
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDResourceInstance : MonoBehaviour
    {
        private enum ColoringType
        {
            none,
            onlyMin,
            onlyMax,
            MinMax
        }

        /// <summary>
        /// Longest wait between count steps, 0.08 s; larger changes use shorter waits.
        /// </summary>
        private const float ANIMATION_DELAY_MAX = 1f / 12.5f; // 12.5 fps

        private HUDResourceColor resourceColor;

        [SerializeField] private ColoringType coloringType;
        [SerializeField] private bool noScaleAnimation = false;
        [SerializeField] private bool noChangeAnimation = false;
        [SerializeField] private string resource;
        [SerializeField] private TMP_Text text;
        [SerializeField] private Image icon;
        [SerializeField] private Sprite lowAmountIcon;
        [SerializeField] private Sprite mediumAmountIcon;
        [SerializeField] private Sprite highAmountIcon;
        [SerializeField] private RectTransform parentRect;

        [Header("Slidier data")]
        [SerializeField] private Image slider;
        [SerializeField] private int sliderMax;

        [SerializeField] private int maxValue;
        [SerializeField] private float valueLow;
        [SerializeField] private float valueMedium;

        [Header("Own trasnfrom if null")]
        [SerializeField] private Transform scalePulseParent;

        private Transform PulseParent => (scalePulseParent == null) ? transform : scalePulseParent;

        private int digits;
        private StringBuilder builder;
        private IResourceSliderHelper gradient;

        private void Awake()
        {
            gradient = GetComponent<IResourceSliderHelper>();
            resourceColor = GetComponentInParent<HUDResourceColor>();

            scaleDelay = Base.GameData.Etc.resource_icon.scale_animation_speed_float;
            additionalScale = Base.GameData.Etc.resource_icon.max_scale_animation_float;

            // The builder is pre-filled as "max/max" so the amount and cap land at fixed
            // positions, for example "999/999" for maxValue 999. Without maxValue it starts as a
            // seven-character placeholder.
            if(maxValue > 0) {
                digits = Base.MathUtility.CountDigits(maxValue);
                builder = new StringBuilder(digits * 2 + 1);
                builder.Append(string.Format("{0}/{1}", maxValue, maxValue));
            }
            else
                builder = new StringBuilder("9999999", 7);
        }

        private void OnEnable()
        {
            Events.Player.State.OnResourceChange.Subscribe(resource, OnResourceStateChange);
            // Before any player exists, Start makes the first read instead.
            if (Base.PlayersManager.PlayersCount > 0) {
                OnResourceStateChange(resource);
            }
        }


        private void OnDisable()
        {
            Events.Player.State.OnResourceChange.Unsubscribe(resource, OnResourceStateChange);
        }


        private IEnumerator Start()
        {
            yield return new WaitUntil(() => Base.PlayersManager.PlayersCount > 0);
            OnResourceStateChange(resource);
        }

        private float _animationDelay = ANIMATION_DELAY_MAX;
        private bool amountChanged;

        private bool _animateChange;
        private int _current;
        private int _target;
        private float _animationTime;

        private float scaleDelay;
        private float additionalScale;

        private void Update()
        {
            if (amountChanged) {
                // Read again when zero, because the formulas below divide by it.
                if (Mathf.Approximately(scaleDelay, 0f)) {
                    scaleDelay = Base.GameData.Etc.resource_icon.scale_animation_speed_float;
                }

                // The pulse grows linearly to 1 + additionalScale at scaleDelay and shrinks back
                // by twice that. With scaleDelay 0.2 and additionalScale 0.3, the scale is 1.15 at
                // 0.1 s, 1.3 at 0.2 s, 1.15 at 0.3 s and 1 at 0.4 s, when it resets.
                float scale = 0f;
                _animationTime += Time.unscaledDeltaTime;

                if (scaleDelay >= _animationTime) {
                    scale = 1f + (_animationTime / scaleDelay) * additionalScale;
                }
                else {
                    float current = (_animationTime / scaleDelay) * additionalScale;
                    float scaleDecreasement = additionalScale - current;
                    scale = 1f + additionalScale + scaleDecreasement;
                }

                PulseParent.localScale = Vector3.one * scale;

                if (scaleDelay * 2f <= _animationTime) {
                    PulseParent.localScale = Vector3.one;
                    amountChanged = false;
                }
            }

            if (_current == _target) {
                return;
            }

            // The same guard for the step interval, which is a divisor below.
            if (Mathf.Approximately(_animationDelay, 0f)) {
                _animationDelay = ANIMATION_DELAY_MAX;
            }

            _animationTime += Time.unscaledDeltaTime;
            if (_animationTime >= _animationDelay) {
                // Counts the whole intervals that have passed, capped at the remaining distance so
                // the count never overshoots, and keeps the remainder. For example, 0.05 s with
                // 0.02 s intervals gives 2 steps and keeps 0.01 s.
                int steps = (int)(_animationTime / _animationDelay);
                steps = Mathf.Min(steps, Mathf.Abs(_target - _current));

                _animationTime %= _animationDelay;

                int increment = (_target > _current) ? 1 : -1;
                _current += increment * steps;

                // The pulse starts only when the target is reached, not on each step.
                if (_current == _target && !noScaleAnimation) {
                    amountChanged = true;
                }

                RefreshAmount();
            }
        }


        private void OnResourceStateChange(string resource)
        {
            var player = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent);
            _target = (int)player.Resources.GetAmount(resource);

            // The first read shows the amount at once. After that, unless noChangeAnimation is
            // set, each read only moves _target and Update counts toward it.
            if (!_animateChange) {
                _current = _target;
                RefreshAmount();

                if (!noChangeAnimation) {
                    _animateChange = true;
                }
            }
            else {
                // The interval shrinks with the gap, so large changes take about a second: a gap
                // of 50 gives 0.02 s, while a gap of 5 stays at 0.08 s. A zero gap gives an
                // infinite quotient, so the 0.08 cap is used.
                _animationDelay = Mathf.Min(
                    1f / Mathf.Abs(_target - _current),
                    ANIMATION_DELAY_MAX);
            }

            // Forces the parent layout to recalculate right away instead of at the next layout
            // pass.
            if (parentRect) {
                 LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
            }
        }


        private void CheckIconColor()
        {
            // These two resources only swap between the low and medium sprite, based on whether
            // the amount is at most zero, and only when a HUDResourceColor parent exists. Their
            // text colour is left unchanged.
            if (resource == "military_drafts" || resource == "hiring_pts") {
                if (resourceColor != null && _current <= 0) {
                    if (icon) icon.sprite = lowAmountIcon;
                }
                else if (resourceColor != null) {
                    if (icon) icon.sprite = mediumAmountIcon;
                }
                return;
            }

            var player = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent);
            float cap = (float)player.Resources.GetCurrentCap(resource);

            // Fraction of the current cap, compared against the low and high thresholds from
            // GameData; for example, 30 of 200 gives 0.15. A zero cap gives an infinite or NaN
            // fill, which fails both tests and falls to the high branch.
            float fill = _current / cap;

            Sprite sprite;
            // The colour stays white unless the coloring type allows the level's colour; the
            // medium colour applies whenever a HUDResourceColor parent exists.
            Color color = Color.white;
            if (fill <= Base.GameData.Etc.resource_icon.low_amount_float) {
                sprite = lowAmountIcon;
                if (resourceColor != null && (coloringType == ColoringType.onlyMin || coloringType == ColoringType.MinMax)) {
                    color = resourceColor.lowAmountColor;
                }
            }
            else if (fill > Base.GameData.Etc.resource_icon.low_amount_float && fill <= Base.GameData.Etc.resource_icon.high_amount_float) {
                sprite = mediumAmountIcon;
                if (resourceColor != null) {
                    color = resourceColor.mediumAmountColor;
                }
            }
            else {
                sprite = highAmountIcon;
                if (resourceColor != null && (coloringType == ColoringType.onlyMax || coloringType == ColoringType.MinMax)) {
                    color = resourceColor.highAmountColor;
                }
            }

            if (icon) icon.sprite = sprite;
            text.color = color;
        }


        private void RefreshAmount()
        {
            // Examples: "0/0" "999/999", only amount is "999"
            if (maxValue > 0) {
                var player = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent);
                int max = (int)player.Resources.GetCurrentCap(resource);
                // With maxValue 999 and three digits, the amount fills positions 0 to 2 and the
                // cap fills 4 to 6, leaving the slash at 3.
                Base.TextUtility.FillIntToStringBuilder(builder, _current, 0, digits - 1);
                Base.TextUtility.FillIntToStringBuilder(builder, max, digits + 1, digits * 2, true);
            }
            else {
                Base.TextUtility.FillIntToStringBuilder(builder, _current, -1, -1, false);
            }

            if (coloringType != ColoringType.none) {
                CheckIconColor();
            }
            text.SetText(builder);

            if (slider) {
                // For example, 60 of sliderMax 100 is 0.6, and with valueMedium 0.5 that picks
                // High. Both threshold tests are strict, so a fill equal to valueLow counts as
                // low.
                float fill = (float)_current / sliderMax;
                slider.fillAmount = fill;
                if (gradient != null)
                {
                    if (fill > valueMedium) {
                        gradient.High(slider);
                    }
                    else if (fill > valueLow) {
                        gradient.Medium(slider);
                    }
                    else {
                        gradient.Low(slider);
                    }
                }
            }
        }
    }
}
