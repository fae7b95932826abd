/*
 * Drives an image fill and a set of labels formatted from one shared format. The format is a
 * localised string when a key is set and the static string otherwise.
 */
using Base;

using System.Text;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class SliderWithContrast : MonoBehaviour
	{
		[SerializeField] private Image progress;
		[SerializeField] private TMP_Text[] textToUpdate;

		[SerializeField] private string formatLocalised;
		[SerializeField] private string formatStatic;

		[Tooltip("Components to be toggled")]
		[SerializeField] private Behaviour[] additionalVisuals;

		private string format =>
			string.IsNullOrWhiteSpace(formatLocalised) ? formatStatic
			: GameData.Lang[formatLocalised];

		public bool Visible { get; private set; }

		private StringBuilder builder;



		private void Awake()
		{
			builder = new StringBuilder(format);
			Visible = true;
		}

		public void UpdateValue(float t)
		{
			progress.fillAmount = Mathf.Clamp01(t);
		}

		public void UpdateValue(float t, params object[] args)
		{
			builder.Clear();
			// The format is looked up on each call. With format {0}/{1}, arguments 3 and 5, and t
			// of 1.4, every label shows 3/5 and the fill clamps to 1.
			builder.AppendFormat(format, args);

			foreach (var tmp in textToUpdate)
				tmp.SetText(builder);

			UpdateValue(t);
		}

		public void OverrideLabel(string text)
		{
			foreach (var tmp in textToUpdate)
				tmp.SetText(text);
		}

		public void ToggleVisuals(bool toggle)
		{
			// Toggles components, not GameObjects, and records the state in Visible.
			progress.enabled = toggle;

			foreach (var text in textToUpdate)
				text.enabled = toggle;

			foreach (var comp in additionalVisuals)
				comp.enabled = toggle;

			Visible = toggle;
		}
	}
}
