/*
 * Shows a message stamped with the in-game time when it is assigned. A localized template holding
 * %h, %m and %t markers is cached in a static builder that all instances share, and it is rebuilt
 * only when the language changes. Each call overwrites the marker positions in place with the
 * hour, the minutes and the am/pm text.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
	public class TimedCommunicateInstance : CommunicateInstance
	{
		[SerializeField] private TMP_Text timer;

		private static int _ampmMarker;
		private static int _hourMarker;
		private static int _minMarker;

		private static StringBuilder hourBuilder;
		private static string _lastLanguage;

		public override void Assign(ICommunicateCallback callbackTarget)
		{
			base.Assign(callbackTarget);

			SetCurrentTime();
		}

		private static void InitializeStringBuilders()
		{
			string source = GameData.Lang["HUD_timeMarker"];

			_hourMarker = source.IndexOf("%h");
			_minMarker = source.IndexOf("%m");
			_ampmMarker = source.IndexOf("%t");

			hourBuilder = new StringBuilder(source);
			_lastLanguage = GameData.CurrentLanguage;
		}

		private void SetCurrentTime()
		{
			if (_lastLanguage != GameData.CurrentLanguage)
			{
				InitializeStringBuilders();
			}

			int hour = DayTimeController.Hour;
			int min = DayTimeController.Minutes;

			if (RealTimeUtility.UseTimeOfDayStamp)
			{
				string tod;

				// Converts to 12-hour form: 0 becomes 12 am, 12 stays 12 pm, and 15 becomes 3 pm.
				if (hour >= 12)
				{
					tod = GameData.Lang["hud_pm"];

					if (hour > 12)
					{
						hour -= 12;
					}
				}
				else
				{
					if (hour == 0)
					{
						hour = 12;
					}

					tod = GameData.Lang["hud_am"];
				}

				for (int i = 0; _ampmMarker > -1 && i < tod.Length && _ampmMarker + i < hourBuilder.Length; i++)
				{
					hourBuilder[_ampmMarker + i] = tod[i];
				}
			}
			else if (_ampmMarker > -1)
			{
				// Without the time-of-day stamp, the two marker characters are blanked.
				hourBuilder[_ampmMarker] = ' ';
				hourBuilder[_ampmMarker + 1] = ' ';
			}

			TextUtility.FillIntToStringBuilder(hourBuilder, hour, _hourMarker, _hourMarker + 1, false, ' ');
			TextUtility.FillIntToStringBuilder(hourBuilder, min, _minMarker, _minMarker + 1, false, '0');
			timer.SetText(hourBuilder);
		}
	}
}
