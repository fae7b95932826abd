/*
 * Shows the in-game clock and date in two HUD text fields. The localized time template is read
 * once, the positions of its hour, minute and am/pm placeholders are cached, and a StringBuilder
 * holding that template is overwritten in place on every in-game minute. The day/month line comes
 * from a separate template and is rebuilt only when the day or month changes or the language
 * switches. Awake subscribes to the minute and language events, and OnDestroy removes both
 * subscriptions.
 */
using Base;
using System;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDTime : MonoBehaviour
    {
        [SerializeField] private TMP_Text dayText;
        [SerializeField] private TMP_Text hourText;

        private StringBuilder hourBuilder;

        /// <summary>
        /// -1 is never a real day or month, so the first UpdateDayAndMonth call always gets past
        /// its cache check and writes the date text.
        /// </summary>
        private int _lastDay = -1, _lastMonth = -1;
        /// <summary>
        /// Character indices of "%h", "%m" and "%t" in the template; IndexOf gives -1 when a
        /// placeholder is absent.
        /// </summary>
        private int _hourMarker;
        private int _minMarker;
        private int _ampmMarker;

        /// <summary>
        /// Indexed by month minus one, so month 1 reads index 0 and month 12 reads index 11.
        /// </summary>
        private static readonly LocalisedString[] langMonth =
        {
            "month_elaborate_1",
            "month_elaborate_2",
            "month_elaborate_3",
            "month_elaborate_4",
            "month_elaborate_5",
            "month_elaborate_6",
            "month_elaborate_7",
            "month_elaborate_8",
            "month_elaborate_9",
            "month_elaborate_10",
            "month_elaborate_11",
            "month_elaborate_12"
        };

        private void Awake()
        {
            _lastDay = -1;
            _lastMonth = -1;
            InitializeStringBuilders();

            Events.Gameplay.Time.OnMinutePass += OnTimeChanged;
            Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            Events.Gameplay.Time.OnMinutePass -= OnTimeChanged;
            Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Must run again whenever the template text changes, because the cached marker indices
        /// point into the builder created here.
        /// </summary>
        private void InitializeStringBuilders()
        {
            string timeStamp = GameData.Lang["HUD_timeMarker"];

            _hourMarker = timeStamp.IndexOf("%h");
            _minMarker = timeStamp.IndexOf("%m");
            _ampmMarker = timeStamp.IndexOf("%t");

            // Later writes overwrite placeholder characters in place, so the builder keeps the
            // template's layout and length.
            hourBuilder = new StringBuilder(timeStamp);
        }

        private void OnLanguageChanged()
        {
            InitializeStringBuilders();
            // Passes true so the date line is rewritten in the new language even though the day
            // and month are unchanged.
            ApplyValue(true);
        }

        private void OnTimeChanged(int hour, int minutes)
        {
            ApplyValue();
        }

        /// <summary>
        /// Takes hour and minute from DayTimeController rather than the event arguments, so the
        /// language-change path can reuse it.
        /// </summary>
        private void ApplyValue(bool isLanguageChange = false)
        {
            int _hour = DayTimeController.Hour;
            int _min = DayTimeController.Minutes;

            if (RealTimeUtility.UseTimeOfDayStamp)
            {
                string midday;
                // 12-hour conversion: hour 0 becomes 12 with the am text, 12 stays 12 with pm, and
                // 15 becomes 3 with pm.
                if (_hour >= 12)
                {
                    midday = GameData.Lang["hud_pm"];
                    if (_hour > 12)
                    { _hour -= 12; }
                }
                else
                {
                    if (_hour == 0)
                    { _hour = 12; }

                    midday = GameData.Lang["hud_am"];
                }

                // Copies the localized am/pm text one character at a time from the %t index,
                // overwriting as many template characters as that text has.
                for (int i = 0; i < midday.Length; i++)
                { hourBuilder[_ampmMarker + i] = midday[i]; }
            }
            else if (_ampmMarker > -1)
            {
                // With the 12-hour stamp off, both characters of the "%t" placeholder are blanked
                // so it does not show.
                hourBuilder[_ampmMarker] = ' ';
                hourBuilder[_ampmMarker + 1] = ' ';
            }

            UpdateDayAndMonth(isLanguageChange);

            // Each value goes into the span starting at its marker; only the minute call passes
            // '0' as the extra character argument.
            TextUtility.FillIntToStringBuilder(hourBuilder, _hour, _hourMarker, _hourMarker + 1);
            TextUtility.FillIntToStringBuilder(hourBuilder, _min, _minMarker, _minMarker + 1, false, '0');

            hourText.SetText(hourBuilder);
        }

        /// <summary>
        /// Rebuilds the date line from a fresh template string, not from a cached builder.
        /// </summary>
        private void UpdateDayAndMonth(bool isLanguageChange)
        {
            int _day = DayTimeController.Day;
            int _month = DayTimeController.Month;

            // Skips the rebuild when the date matches the last one written, unless a language
            // change forces the new month name.
            if (_lastDay == _day && _lastMonth == _month && !isLanguageChange)
            { return; }

            _lastDay = _day;
            _lastMonth = _month;

            LocalisedString localMonth = langMonth[_month - 1];
            string monthText = localMonth.Value;

            string dayStamp = GameData.Lang["HUD_dayMarker"];
            // "%v" is replaced by the day number and "d%" by the localized month name.
            dayStamp = dayStamp.Replace("%v", _day.ToString());
            dayStamp = dayStamp.Replace("d%", monthText);

            dayText.SetText(dayStamp);
        }
    }
}
