/*
 * Shows repair status for a damaged building: a header, whether a worker is present, and a
 * progress bar, all read from the building's current behaviour cast to a repair behaviour. Update
 * deactivates the view once that behaviour is no longer a repair, and otherwise refreshes progress
 * every frame.
 */
using Base;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDBuildingRepair : HUDBuildingView
	{
		[SerializeField] TMP_Text header;
		[SerializeField] TMP_Text description;
		[SerializeField] TMP_Text workState;
		[Space(5)]
		[SerializeField] GameObject workerPresentParent;
		[SerializeField] GameObject workerAbsentParent;
		[SerializeField] TMP_Text workerName;
		[SerializeField] Image workerImage;

		[Space(5)]
		[SerializeField] Slider progressBar;

		private AIBehaviourRepair repairBehaviour => Building.CurrentBehaviour as AIBehaviourRepair;

		private string lastWorkState;

		/// <summary>
		/// Accepts any damage state other than Working.
		/// </summary>
		protected override bool IsDamageStateCompatible(BuildingDamageState state)
		{
			return state != BuildingDamageState.Working;
		}
		protected override bool IsBuildingCompatible(ActorBuilding building)
		{
			return true;
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			// Cleared so the first UpdateWorkState after activation writes the label, unless the
			// behaviour reports an empty state.
			lastWorkState = "";
		}

		protected override void OnRefresh()
		{
			header.SetText(Building.ToString());
			description.SetText(GameData.Lang["HUD_Building_Damaged"]);

			ActorHuman worker = repairBehaviour.Worker;
			if (worker == null)
			{
				workerAbsentParent.SetActive(true);
				workerPresentParent.SetActive(false);
				workState.SetText(GameData.Lang["HUD_Creation_AssignWorker"]);
				return;
			}

			workerAbsentParent.SetActive(false);
			workerPresentParent.SetActive(true);

			workerImage.sprite = worker.Face;
			workerName.SetText(worker.ToStringShort());

			UpdateProgressBar();
		}

		protected override void Update()
		{
			base.Update();

			if (repairBehaviour == null)
			{
				Deactivate();
				return;
			}

			UpdateProgressBar();
		}

		private void UpdateProgressBar()
		{
			progressBar.value = repairBehaviour.Progress;

			if (repairBehaviour.Worker != null)
				UpdateWorkState();
		}

		private void UpdateWorkState()
		{
			// Text is rewritten only when the state string changes; an unknown state is remembered
			// but leaves the previous label in place.
			if (lastWorkState == repairBehaviour.WorkState)
				return;

			lastWorkState = repairBehaviour.WorkState;

			switch (lastWorkState)
			{
				case "working":
					workState.SetText(GameData.Lang["HUD_Creation_Working"]);
					break;
				case "onTheWay":
					workState.SetText(GameData.Lang["HUD_Creation_OnTheWay"]);  break;
				default: return;
			}
		}
	}
}
