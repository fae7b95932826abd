using Base;

using System;
using System.Text;

using TMPro;

using UnityEngine;

namespace FieldHospital
{
	/// <summary>
	/// Class <c>HUDHospitalOperationLineupPowerupEffect</c> 
	/// Represents a powerup in the operation staff assignment screen
	/// </summary>
	public class HUDHospitalOperationLineupPowerupEffect : MonoBehaviour, IAutoPoolable
	{
		// this builder contains the value text to be displayed
		// it is initialised to the maximum number of chars
		readonly StringBuilder _builder = new StringBuilder("10000%", 6);

		[SerializeField] TMP_Text nameText;
		[SerializeField] private TMP_Text valueText;

		[SerializeField] private Color goodColor;
		[SerializeField] private Color badColor;
		public PoolableObject Poolable { get; private set; }

		public void AssignPoolable(PoolableObject poolable)
		{
			Poolable = poolable;
		}

		/// <summary>
		/// Method <c>SetData</c> sets the name and value for the text
		/// </summary>
		/// <param name="name"> The localised name for the powerup</param>
		/// <param name="rawValue"> The value as a string; a decimal separator marks it as a percentage</param>
		public void SetData(string name, string rawValue)
		{
			// Unity UI: ALWAYS call SetText, refer to: https://docs.unity3d.com/Packages/com.unity.textmeshpro@3.0/manual/Optimization.html
			nameText.SetText(GameData.Lang[name]);

			// Names containing "no_val" show only the name, centred across the full width.
			bool hasVal = !name.Contains("no_val");

			valueText.gameObject.SetActive(hasVal);

			var rt = nameText.transform as RectTransform;
			rt.anchorMax = new Vector2(hasVal ? 0.8f : 1f, rt.anchorMax.y);
			nameText.alignment = hasVal ? TextAlignmentOptions.Left : TextAlignmentOptions.Midline;

			if (!hasVal) return;

			// A decimal separator marks a multiplier shown as a percentage: "1.25" shows 125%.
			bool isPercent = rawValue.Contains(",") || rawValue.Contains(".");

			// If parsing fails, value is 0.
			float.TryParse(rawValue, System.Globalization.NumberStyles.Any,
				GameData.FloatParseInfo, out float value);

			// A multiplier above 1, a flat value of 0 or less, or any name containing "_bad" gets
			// badColor. Everything else gets goodColor.
			bool isGood = isPercent ? value > 1f : value <= 0f;

			if (name.Contains("_bad")) isGood = true;

			valueText.color = isGood ? badColor : goodColor;

			int intVal = isPercent ? (int)(100f * value) : (int)value;

			TextUtility.FillIntToStringBuilder(_builder, intVal, 0, 4);

			if (isPercent)
			{
				// Only the last of the six characters changes: '%' for multipliers, a space
				// otherwise.
				_builder[5] = '%';
			}
			else _builder[5] = ' ';

			valueText.SetText(_builder);
		}
	}
}
