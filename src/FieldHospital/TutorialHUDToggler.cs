/*
 * A tutorial marker that fades its required CanvasGroup, cached in Awake. A true mark state sets
 * alpha to 0 and a false one sets it to 1.
 */
namespace FieldHospital
{
	using TMPro;
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.UI;

	[RequireComponent(typeof(CanvasGroup))]
	public class TutorialHUDToggler : TutorialMarker
	{
		private CanvasGroup canvasGroup;

		protected override void Awake()
		{
			base.Awake();

			canvasGroup = GetComponent<CanvasGroup>();
		}
		
		protected override void OnMarkStateChanged(bool state)
		{
			base.OnMarkStateChanged(state);

			canvasGroup.alpha = state ? 0 : 1;
		}
	}
}
