/*
 * Shows one end-of-game statistic as text and as a slider that fills over time. Start reads the
 * value and its maximum from TempData. It clamps the value to the maximum and formats the
 * localized text with one or two arguments. Update then ramps the slider to value/max over
 * lerpTime seconds and disables itself.
 */
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace FieldHospital {
	public class GameSummaryElement : MonoBehaviour {
#pragma warning disable 0649 // Disables never assigned warnings
		[SerializeField] private TMP_Text	description		= null;
		[SerializeField] private Slider		slider			= null;
		[SerializeField] private string		lockitKey		= null;
		[SerializeField] private string		dataKey			= null;
		[SerializeField] private int		maxValue		= 0;
		[SerializeField] private string		maxValueDataKey	= null;
		[SerializeField] private float		lerpTime		= 2.5f;
#pragma warning restore 0649 // Restores warnings

		// Privates
		private float	lerp		= 0.0f;
		private int		current		= 0;
		private int		max			= 0;

		// Counting stuff
		private void Start () {
			current	= (int)TempData.GetNumber(dataKey);
			if (!string.IsNullOrEmpty(maxValueDataKey)) {
				// A stored maximum of zero or less, or no maximum key, falls back to the inspector
				// maxValue.
				max = (int)TempData.GetNumber(maxValueDataKey);
			}
			if (max <= 0) {
				max = maxValue;
			}
			if (current > max) {
				current = max;
			}

			// Text
			string format = GameData.Lang[lockitKey];
			// Only formats with a second placeholder receive the maximum, e.g. "3 of 6".
			if (format.Contains("{1}")) {
				description.SetText(format, current, max);
			} else {
				description.SetText(format, current);
			}
		}
		
		private void Update () {
			lerp += Time.deltaTime / lerpTime;
			// Example: lerpTime 2.5, after 1.25 seconds lerp is 0.5, so with 3 of 6 the slider
			// shows 0.25.
			slider.value = lerp * current / max;
			if (lerp >= 1) {
				// Disabling the component stops Update, freezing the slider once the ramp reaches
				// its end.
				enabled = false;
			}
		}
	}
}
