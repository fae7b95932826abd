/*
 * Shows one resource's production in the building of the enclosing HUDBuildingCommonView. It draws
 * the title, a workers/slots count, either a state text or a progress bar, and a frame sprite that
 * marks whether production is working. Progress is refreshed every frame, the state about once a
 * second, and both on enable. All of the data comes from the building's current behaviour cast to
 * AIBehaviourProductionBuilding.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDResourceProductionElement : MonoBehaviour
	{
		[SerializeField]
		private TMP_Text resourceTitleText;

		[SerializeField]
		private TMP_Text resourceEngineersText;

		[SerializeField]
		private Slider resourceSlider;

		[SerializeField]
		private TMP_Text resourceProgressText;

		[SerializeField]
		private TMP_Text resourceInfoText;

		[GameDataSheetKey("TEC_Game_Resources")]
		[SerializeField]
		private string resource;

		[SerializeField]
		private Image frame;
		
		[SerializeField] Sprite frameNormal;
		[SerializeField] Sprite frameNotWorking;

		private StringBuilder counterBuilder;

		private HUDBuildingCommonView parentView;

		private StringBuilder progressBuilder;

		private float rareUpdateTimer;

		/// <summary>
		/// Read again on every use, so a change of the building's behaviour is picked up at once.
		/// </summary>
		private AIBehaviourProductionBuilding ProductionBehaviour => parentView.Building.CurrentBehaviour as AIBehaviourProductionBuilding;

		private void Awake()
		{
			// The seed strings fix each builder's layout: the worker count goes in the first two
			// characters and the slot count in the last two; the progress digits go before the
			// kept percent sign.
			this.counterBuilder = new StringBuilder("99/99");
			this.progressBuilder = new StringBuilder("100%");
			this.parentView = this.GetComponentInParent<HUDBuildingCommonView>();
		}

		private void Update()
		{
			rareUpdateTimer += Time.deltaTime;
			UpdateCreationProgress();
			// Seconds accumulate here; RareUpdate subtracts one so the fractional rest carries
			// over.
			if (!(rareUpdateTimer >= 1f))
			{
				return;
			}
			RareUpdate();
		}

		private void RareUpdate()
		{
			--rareUpdateTimer;
			UpdateCreationState();
		}

		private void OnEnable()
		{
			// Without a parent view or a building there is nothing to show, and the title stays
			// unset.
			if (this.parentView == null || this.parentView.Building == null)
			{
				return;
			}
			this.resourceTitleText.SetText(GameData.Lang[this.resource]);
			this.UpdateCreationState();
			this.UpdateCreationProgress();
		}

		private void UpdateCreationState()
		{
			if (PlayersManager.PlayersCount == 0)
			{
				return;
			}
			
			// A locked resource hides the slider and the worker count, shows the unbuilt text and
			// skips the rest of the state lookups.
			if (!ProductionBehaviour.IsUnlockedForCreation(resource))
			{
				resourceInfoText.SetText(GameData.Lang["HUD_Building_Unbuilt"]);
				resourceSlider.gameObject.SetActive(false);
				resourceEngineersText.transform.parent.gameObject.SetActive(false);
				frame.sprite		= frameNotWorking;
				return;
			}

			int availableSlotsCount = ProductionBehaviour.GetBuildingAvailableSlotsCount(resource, false);
			
			int workingActorsCount = ProductionBehaviour.GetCreationWorkersCount(resource);
			
			
			TextUtility.FillIntToStringBuilder(this.counterBuilder, workingActorsCount, 0, 1, false, ' ');
			TextUtility.FillIntToStringBuilder(this.counterBuilder, availableSlotsCount, 3, 4, false, ' ');
			resourceEngineersText.SetText(this.counterBuilder);

			string creationStateKey = ProductionBehaviour.GetCreationStateKey(resource);
			resourceInfoText.SetText(GameData.Lang[creationStateKey]);
			resourceEngineersText.transform.parent.gameObject.SetActive(true);
			
			// Only the working state shows the progress bar and the normal frame; every other
			// state shows its text instead.
			resourceSlider.gameObject.SetActive(creationStateKey == "working");
			resourceInfoText.gameObject.SetActive(creationStateKey != "working");
			frame.sprite		= creationStateKey == "working" ? frameNormal : frameNotWorking;
		}

		private void UpdateCreationProgress()
		{
			float creationProgress = ProductionBehaviour.GetCreationProgress(resource);
			this.resourceSlider.value = creationProgress;
			// The cast truncates toward zero, e.g. 0.456 shows 45 and 0.999 shows 99.
			TextUtility.FillIntToStringBuilder(this.progressBuilder, (int)(creationProgress * 100f), 0, 2, false, ' ');
			this.resourceProgressText.SetText(this.progressBuilder);
		}
	}
}
