using System.Collections.Generic;
using System.Text;
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDBuildingKitchenView : HUDView
	{
		[SerializeField] private string commonViewName;

		[SerializeField] private TMP_Text rationTypeText;

		[SerializeField] private TMP_Text foodConsumptionSupplyText;

		[SerializeField] private TMP_Text populationCountText;

		[SerializeField] private TMP_Text hungerCountText;

		[SerializeField] private TMP_Text starvationCountText;

		[SerializeField] private TMP_Text nextFeedingTimeText;

		[SerializeField] private TMP_Text foodRationInf;

		[SerializeField] private TMP_Text alcoholRationInf;

		[SerializeField] private TextFormattable moraleInf;

		[SerializeField] private GameObject alcoholRation;

		private ActorBuilding _building;

		private const string MORALEUP = "Simple_morale_impact_high";

		private const string MORALEDOWN = "Simple_morale_impact_low";

		private const string MORALEMID = "Simple_morale_impact_mid";

		private readonly StringBuilder consumptionBuilder = new StringBuilder("999/999");
		private readonly StringBuilder shortestBuilder = new StringBuilder("9", 1);
		private readonly StringBuilder shortBuilder = new StringBuilder("99", 2);
		private readonly StringBuilder midBuilder = new StringBuilder("999", 3);
		private readonly StringBuilder longBuilder = new StringBuilder("9999", 4);


		private ActorBuilding Building
		{
			get
			{
				if (_building == null)
				{
					PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
					_building = playerAgent.Actors.FindBuilding("field_kitchen");
				}
				return _building;
			}
		}

		public override void Awake()
		{
			base.Awake();
			Events.Gameplay.Resources.OnAssignedRationsChange += OnRationsChanged;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Events.Gameplay.Resources.OnAssignedRationsChange -= OnRationsChanged;
		}

		private void OnTimeChanged(int hour, int min)
		{
			RefreshTime();
		}

		protected override void OnActivate()
		{
			RefreshTime();
		}

		protected override void PostActivate()
		{
			base.PostActivate();
			Events.Gameplay.Train.OnArrival += OnTrainArrival;
			Events.Gameplay.Time.OnMinutePass += OnTimeChanged;
		}

		protected override void OnDeactivate()
		{
			Events.Gameplay.Train.OnArrival -= OnTrainArrival;
			Events.Gameplay.Time.OnMinutePass -= OnTimeChanged;
		}

		protected override void OnRefresh()
		{
			AIBehaviourKitchenLoop aIBehaviourKitchenLoop = Building.CurrentBehaviour as AIBehaviourKitchenLoop;
			if (aIBehaviourKitchenLoop == null)
			{
				return;
			}
			float num = aIBehaviourKitchenLoop.EstimateMoraleChange();
			string text = ((num != 0f) ? ((num > 0f) ? MORALEUP : MORALEDOWN) : MORALEMID);
			moraleInf.SetText(GameData.Lang[text]);
			string text2 = FSM.TempData.GetString("rationType");
			if (string.IsNullOrEmpty(text2))
			{
				text2 = GameData.Food.normal_rations.id;
			}
			if (text2 == GameData.Food.nutritious_rations.id)
			{
				alcoholRation.SetActive(value: true);
				int resourceCount = (int)aIBehaviourKitchenLoop.GetCurrentAlcoholConsumption();
				SetResourceToConsumption(resourceCount, alcoholRationInf);
			}
			else
			{
				alcoholRation.SetActive(value: false);
			}
			rationTypeText.SetText(GameData.Lang["food_" + text2 + "_title"]);
			int resourceCount2 = (int)aIBehaviourKitchenLoop.GetCurrentFoodConsumption(true);
			SetResourceToConsumption(resourceCount2, foodRationInf);
			int num2 = (int)aIBehaviourKitchenLoop.GetCurrentFoodConsumption(false);
			TextUtility.FillIntToStringBuilder(consumptionBuilder, num2, 0, 2);
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			List<ActorBuilding> fromGenericPool = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			playerGameAgent.Actors.GetAllBuildings(ref fromGenericPool);
			double num3 = 0.0;
			foreach (ActorBuilding item in fromGenericPool)
			{
				if (!(item.CurrentBehaviour is AIBehaviourProductionBuilding aIBehaviourProductionBuilding))
				{
					continue;
				}
				Dictionary<string, double> creationUsage = aIBehaviourProductionBuilding.GetCreationUsage("food");
				if (creationUsage != null)
				{
					foreach (string key in creationUsage.Keys)
					{
						num3 += creationUsage[key];
					}
				}
			}
			ObjectPool.ReturnToGenericPool(fromGenericPool);
			int endTime = RealTimeUtility.DayToMinutes + DayTimeController.FullDate;
			num3 += MonoSingleton<TrainController>.Instance.GetResourceFromArrivalsInTime("food", endTime);
			TextUtility.FillIntToStringBuilder(consumptionBuilder, (int)num3, 4, 6);
			foodConsumptionSupplyText.SetText(consumptionBuilder);
			int value = playerGameAgent.Actors.CountActors("") - playerGameAgent.Actors.CountActors("soldier");
			TextUtility.FillIntToStringBuilder(longBuilder, value, 0, 3);
			populationCountText.SetText(longBuilder);
			int num4 = playerGameAgent.Actors.CountActorsWithState("hunger");
			TextUtility.FillIntToStringBuilder(longBuilder, num4, 0, 3);
			hungerCountText.SetText(longBuilder);
			int value2 = playerGameAgent.Actors.CountActorsWithState("starvation");
			TextUtility.FillIntToStringBuilder(longBuilder, value2, 0, 3);
			starvationCountText.SetText(longBuilder);
			LayoutRebuilder.ForceRebuildLayoutImmediate(rationTypeText.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(foodConsumptionSupplyText.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(populationCountText.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(hungerCountText.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(starvationCountText.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(nextFeedingTimeText.transform.parent as RectTransform);
		}

		private void OnTrainArrival(string arrivalID)
		{
			Refresh();
		}

		private void OnRationsChanged(string a)
		{
			Refresh();
		}

		public override void OnAction(InputAction.CallbackContext context)
		{
			if (!string.IsNullOrEmpty(commonViewName))
			{
				base.OnAction(context);
				GoInside();
			}
		}

		public void GoInside()
		{
			Events.UI.Other.OnCallCUI.Invoke(commonViewName);
		}

		private void SetResourceToConsumption(int resourceCount, TMP_Text textToSet)
		{
			int num = MathUtility.CountDigits(resourceCount);
			StringBuilder sb = num switch
			{
				1 => shortestBuilder, 
				2 => shortBuilder, 
				3 => midBuilder, 
				_ => longBuilder, 
			};
			TextUtility.FillIntToStringBuilder(sb, resourceCount);
			textToSet.SetText(sb);
		}

		private void RefreshTime(int feedingTimeDifference = -1)
		{
			feedingTimeDifference = ((feedingTimeDifference >= 0) ? feedingTimeDifference : GetTimeToNextFeed());
			RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(nextFeedingTimeText, feedingTimeDifference);
		}

		public static int GetTimeToNextFeed()
		{
			GameData.DataRow_Etc_feeding_times feeding_times = GameData.Etc.feeding_times;
			int num = int.MaxValue;
			int hour = DayTimeController.Hour;
			foreach (KeyValuePair<string, string[]> cell in feeding_times.GetCells())
			{
				int num2 = (int)float.Parse(cell.Value[0], GameData.FloatParseInfo);
				num = ((num2 < num && hour < num2) ? num2 : num);
			}
			int num3;
			if (num == int.MaxValue)
			{
				num = feeding_times.feeding_time_morning_int;
				num3 = (num + 24 - hour) * 60 - DayTimeController.Minutes;
			}
			else
			{
				num3 = (num - hour) * 60 - DayTimeController.Minutes;
			}
			return num3;
		}
	}
}
