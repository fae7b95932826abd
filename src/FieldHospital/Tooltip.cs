/*
 * Renders one pooled tooltip. SetTooltip fills the title, the description and an optional
 * countdown from a TooltipComponent, then places a root marker on the source and a connector line
 * to the panel. Update keeps the connector aimed and refreshes the countdown; for mouse tooltips
 * it also follows the cursor and reveals long-hover tooltips after a delay. The countdown
 * templates are localized strings whose %h and %m positions are cached by RefreshLanguage and
 * filled in place.
 */
using System;
using System.Globalization;
using System.Text;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using GameData = Base.GameData;
using TextUtility = Base.TextUtility;
using static Base.TransformExtensions;

namespace FieldHospital
{
    public class Tooltip : MonoBehaviour, Base.IAutoPoolable, IComparable<Tooltip>
    {
        /// <summary>
        /// Falls back to the screen centre when no mouse device exists; otherwise the position sits
        /// 20 pixels left of and 50 pixels below the cursor.
        /// </summary>
        private static Vector2 MousePos =>
            Mouse.current != null ? Mouse.current.position.ReadValue() + MOUSE_OFFSET : new Vector2(Screen.width / 2, Screen.height / 2);

        private static readonly Vector2 MOUSE_OFFSET = new Vector2(-20, -50);

        [SerializeField] private Base.TextFormattable tooltipTitle;
        [SerializeField] private Base.TextFormattable tooltipDesc;
        [SerializeField] private Base.TextFormattable moraleText;
        [SerializeField] private TMPro.TMP_Text timerText;
        [SerializeField] private RectTransform rectTransform;
            
        [SerializeField] private Image rootImage;
        [SerializeField] private Image connector;

        public RectTransform RectTransform => rectTransform;
        public Image RootImage => rootImage;
        public Image Connector => connector;

        public Base.PoolableObject Poolable { get; private set; }

        public void AssignPoolable(Base.PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// _isLongHover and _visibleTime matter only for mouse tooltips: Update accumulates
        /// unscaled time until long_hover_time_float before showing them.
        /// </summary>
        private bool _isLongHover;
        
        private bool _isMouse;

        private float _visibleTime;
        
        /// <summary>
        /// Target time compared against DayTimeController.FullDate; the countdown runs only while
        /// it lies ahead.
        /// </summary>
        private int _rewardTime;
        
        private StringBuilder _etaBuilder;
        private StringBuilder _etaBuilderShort;
        
        /// <summary>
        /// Character indexes of %h and %m in the localized templates, set by RefreshLanguage.
        /// </summary>
        private int _etaMarkerMin;
        private int _etaMarkerHour;
        private int _etaMarkerHourShort;

        private bool _shouldUpdateTime;
        
        private Canvas _canvas;

        private void Update()
        {
            if (_isMouse)
            {
                rectTransform.position = MousePos;
                Base.MonoSingleton<TooltipManager>.Instance.RefreshTooltipPositions(true);
            }
            
            UpdateConnectorPosition();

            UpdateTimerText();

            if (!_isMouse)
            {
                return;
            }

            // With long hover, the pieces that SetTooltip hid stay hidden until _visibleTime
            // reaches the threshold. Unscaled time makes the delay independent of Time.timeScale.
            if (_isLongHover && _visibleTime < GameData.Etc.tooltip_data.long_hover_time_float)
            {
                _visibleTime += Time.unscaledDeltaTime;
                return;
            }

            // Once past the delay, activation happens only once; the activeSelf check skips
            // repeated SetActive calls on later frames.
            if (rectTransform.gameObject.activeSelf)
            {
                return;
            }

            rectTransform.gameObject.SetActive(true);
            connector.gameObject.SetActive(true);
            rootImage.gameObject.SetActive(true);
        }

        private void UpdateConnectorPosition()
        {
            // Direction from the root marker to the panel centre. The rotation turns the
            // connector's up axis onto it, and the height stretches the connector to that distance
            // divided by the canvas scaleFactor, so a distance of 200 at scale 2 gives a height of
            // 100.
            Vector3 direction = (Vector3)rectTransform.GetWorldRect().center - rootImage.transform.position;
            connector.transform.rotation = Quaternion.Euler(0, 0, Vector3.SignedAngle(Vector3.up, direction, Vector3.forward));
            
            if (_canvas == null)
            {
                _canvas = GetComponentInParent<Canvas>();
            }

            connector.rectTransform.sizeDelta = new Vector2(2, direction.magnitude) / _canvas.scaleFactor;
        }

        private void UpdateTimerText()
        {
            if (!_shouldUpdateTime)
            {
                return;
            }
            
            // The remaining time is split by 60 into hours and minutes. From two hours up only the
            // short hour template is shown, so 150 gives 2. Below that both fields are filled, so
            // 95 gives 1 and 35, with '0' as the fill character for minutes and a space for hours.
            int timeLeft = _rewardTime - DayTimeController.FullDate;

            // An expired countdown clears the timer and morale texts and stops further updates.
            if (timeLeft <= 0)
            {
                timerText.SetText("", true);
                moraleText.SetText("");
                _shouldUpdateTime = false;
                return;
            }

            int h = timeLeft / 60;

            if (h >= 2)
            {
                TextUtility.FillIntToStringBuilder(_etaBuilderShort, h, _etaMarkerHourShort, _etaMarkerHourShort + 1, false, ' ');
                timerText.SetText(_etaBuilderShort);
                return;
            }

            int m = timeLeft % 60;

            TextUtility.FillIntToStringBuilder(_etaBuilder, h, _etaMarkerHour, _etaMarkerHour + 1, false, ' ');
            TextUtility.FillIntToStringBuilder(_etaBuilder, m, _etaMarkerMin, _etaMarkerMin + 1, false, '0');
            
            timerText.SetText(_etaBuilder);
        }

        public void SetTooltip(TooltipComponent tooltipComponent, bool isMouse, bool isLongHover)
        {
            tooltipTitle.SetText(tooltipComponent.TooltipTitle);
            tooltipDesc.SetText(tooltipComponent.TooltipDescription);

            _rewardTime = tooltipComponent.TooltipTime;
            
            // A countdown and morale line appear only when the time lies ahead. RefreshLanguage
            // runs first so the builders and markers exist before UpdateTimerText uses them.
            if (_rewardTime > DayTimeController.FullDate)
            {
                RefreshLanguage();
                _shouldUpdateTime = true;
                
                // Integer division by 10, so a morale_reward_int of 25 shows 2.
                string amount = (GameData.Etc.preferences.morale_reward_int / 10).ToString(CultureInfo.InvariantCulture);
                moraleText.SetText(string.Format(GameData.Lang["Tooltip_moraleGain"], amount));
            }
            else
            {
                timerText.text = "";
                moraleText.SetText("");
            }

            // UI sources anchor the marker at their rect centre; other sources fall back to this
            // tooltip's own position.
            if (tooltipComponent.transform is RectTransform rt)
            {
                rootImage.transform.position = rt.GetWorldRect().center;
            }
            else
            {
                rootImage.transform.position = transform.position;
            }

            rectTransform.localPosition = Vector3.zero;
            connector.transform.position = rootImage.transform.position;
            connector.transform.localScale = Vector3.one;
            rootImage.transform.localScale = Vector3.one;

            _isMouse = isMouse;

            if (_isMouse)
            {
                // Mouse tooltips pivot on their right edge, so the panel extends left from the
                // offset cursor point; other tooltips are centred.
                rectTransform.position = MousePos;
                rectTransform.pivot = new Vector2(1, 0.5f);
            }
            else
            {
                rectTransform.pivot = new Vector2(0.5f, 0.5f);
            }

            UpdateConnectorPosition();
            rectTransform.gameObject.SetActive(true);
            connector.gameObject.SetActive(true);
            rootImage.gameObject.SetActive(true);

            if (!_isMouse)
            {
                return;
            }

            _visibleTime = 0.0f;
            _isLongHover = isLongHover;

            if (!_isLongHover)
            {
                return;
            }

            // Long-hover mouse tooltips are hidden right after setup, and Update shows them once
            // the delay passes.
            rectTransform.gameObject.SetActive(false);
            connector.gameObject.SetActive(false);
            rootImage.gameObject.SetActive(false);
        }

        private void RefreshLanguage()
        {
            string etaText = GameData.Lang["time_marker_hmin"];
            string etaTextShort = GameData.Lang["time_marker_h"];
            
            _etaBuilder = new StringBuilder(etaText, etaText.Length);
            _etaBuilderShort = new StringBuilder(etaTextShort, etaText.Length);
            
            _etaMarkerHourShort = etaTextShort.IndexOf("%h");
            _etaMarkerHour = etaText.IndexOf("%h");
            _etaMarkerMin = etaText.IndexOf("%m");
        }
        
        /// <summary>
        /// Clears the texts and resets the pivot, so a pooled tooltip starts centred when it is
        /// reused.
        /// </summary>
        private void OnDisable()
        {
            tooltipTitle.SetText("");
            tooltipDesc.SetText("");

            rectTransform.gameObject.SetActive(false);
            connector.gameObject.SetActive(false);
            rootImage.gameObject.SetActive(false);

            rectTransform.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Sorts ascending by the absolute value of x, so x of -1 comes before 3; equal magnitudes
        /// compare as 0.
        /// </summary>
        public int CompareTo(Tooltip other)
        {
            float thisPos = transform.position.x;
            float otherPos = other.transform.position.x;
            
            // we want to start adjusting positions in the center
            if (Mathf.Abs(thisPos) < Mathf.Abs(otherPos))
            {
                return -1;
            }

            if (Mathf.Abs(thisPos) > Mathf.Abs(otherPos))
            {
                return 1;
            }

            return 0;
        }
    }
}
