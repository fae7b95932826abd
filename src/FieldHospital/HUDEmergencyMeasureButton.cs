/*
 * A selectable card for one emergency measure type that arms its parent view's confirmation
 * warning on click. Initialize must run before any click or selection, because it is the only
 * place the HUDButton and the parent view are found. The parent pushes a summed combat power into
 * SetUnitCount. Selecting and deselecting toggle a glow and, in the interior view, show or hide
 * the rehab table cards for this type. Clicks, selections and deselections are all ignored while
 * the parent's warning is up.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDEmergencyMeasureButton : MonoBehaviour, IHUDInitializable
	{
		private HUDEmergencyMeasureView _parent;
		public PlayerActorsContainer.EmergencyType emergencyType;

		[SerializeField] private TMPro.TMP_Text title = null;
		[SerializeField] private TMPro.TMP_Text desription = null;
		[SerializeField] private TMPro.TMP_Text chanceSideEffect = null;
		[SerializeField] private TMPro.TMP_Text aboutUnits = null;

		[SerializeField] private TMPro.TMP_Text combatPowerOfInits = null;


		[SerializeField] private GameObject selectedGlow = null;

		private bool isSelected = false;

		public bool DontInitialize => false;

		public HUDButton Button { get; private set; }
		public void Initialize()
		{
			Button = GetComponent<HUDButton>();

			_parent = GetComponentInParent<HUDEmergencyMeasureView>();
		}


		public void SetUnitCount(int count)
		{
			combatPowerOfInits.SetText(count.ToString());
		}

		public void OnClick()
		{
			if (!_parent.PlayerWarned)
			{
				_parent.ToggleWarning(true);
				_parent.preparedEmergency = emergencyType;
			}
		}
		public void OnSelected()
		{
			if (!_parent.PlayerWarned)
			{
				if (_parent.isInteriorView)
				{
					// isSelected keeps a second select, with no deselect in between, from calling
					// ShowAllCards again.
					if (!isSelected)
					{
						MonoSingleton<RehabTableManager>.Instance.ShowAllCards(emergencyType);
					}
					isSelected = true;
				}
				selectedGlow.SetActive(true);
			}
		}
		public void OnDeselected()
		{
			if (!_parent.PlayerWarned)
			{
				if (_parent.isInteriorView)
				{
					MonoSingleton<RehabTableManager>.Instance.HideAllCards();
					isSelected = false;
				}
				selectedGlow.SetActive(false);
			}
		}
	}
}
