/*
 * A tutorial marker that hides its target object on Awake and shows it only while the mark state
 * is true.
 */
namespace FieldHospital
{
	using UnityEngine;
	using UnityEngine.Events;

	public class TutorialGameObjectToggler : TutorialMarker
	{
		[SerializeField] private GameObject togglable;

		protected override void Awake()
		{
			base.Awake();

			togglable.SetActive(false);
		}
		
		protected override void OnMarkStateChanged(bool state)
		{
			base.OnMarkStateChanged(state);

			togglable.SetActive(state);
		}
	}
}
