/*
 * Fills the field kitchen's HUD panel with the morale outlook, ration type, food consumption
 * against expected supply, population, hunger and starvation counts, and the minutes until the
 * next feeding. OnRefresh reads the kitchen building's AIBehaviourKitchenLoop and player 0's
 * actors. It writes digits into preallocated StringBuilders that are passed straight to the text
 * fields. Ration changes trigger a refresh for the object's whole life, while train arrivals and
 * the minute tick are listened to only between PostActivate and OnDeactivate. GetTimeToNextFeed is
 * static and needs only the feeding-time table and the current clock.
 */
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

		/// <summary>
		/// Preset to "999/999". Consumption is filled into the span 0–2 and supply into 4–6, the
		/// two three-character fields on either side of the '/' at index 3.
		/// </summary>
		private readonly StringBuilder consumptionBuilder = new StringBuilder("999/999");
		/// <summary>
		/// One builder per digit count, chosen by SetResourceToConsumption. longBuilder is also
		/// refilled for the population, hunger and starvation counts.
		/// </summary>
		private readonly StringBuilder shortestBuilder = new StringBuilder("9", 1);
		private readonly StringBuilder shortBuilder = new StringBuilder("99", 2);
		private readonly StringBuilder midBuilder = new StringBuilder("999", 3);
		private readonly StringBuilder longBuilder = new StringBuilder("9999", 4);


		/// <summary>
		/// Looked up once from player 0 and then cached; player 0 must be a PlayerHuman when this
		/// is first read.
		/// </summary>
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
			// Subscribed here rather than on activation, so ration changes call Refresh whether or
			// not the panel is active.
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
			// Activation fills only the feeding countdown; every other field is written by
			// OnRefresh.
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
			AIBehaviourKitchenLoop kitchenLoop = Building.CurrentBehaviour as AIBehaviourKitchenLoop;
			// Without a kitchen loop behaviour the panel keeps its previous text.
			if (kitchenLoop == null)
			{
				return;
			}
			float moraleChange = kitchenLoop.EstimateMoraleChange();
			// Any positive estimate shows the high-impact text, any negative one the low-impact
			// text, and exactly zero the mid text.
			string moraleKey = ((moraleChange != 0f) ? ((moraleChange > 0f) ? MORALEUP : MORALEDOWN) : MORALEMID);
			moraleInf.SetText(GameData.Lang[moraleKey]);
			string rationType = FSM.TempData.GetString("rationType");
			// An unset ration type is read as normal rations.
			if (string.IsNullOrEmpty(rationType))
			{
				rationType = GameData.Food.normal_rations.id;
			}
			// The alcohol row is shown only for nutritious rations and is hidden for every other
			// type.
			if (rationType == GameData.Food.nutritious_rations.id)
			{
				alcoholRation.SetActive(value: true);
				int alcoholRationCount = (int)kitchenLoop.GetCurrentAlcoholConsumption();
				SetResourceToConsumption(alcoholRationCount, alcoholRationInf);
			}
			else
			{
				alcoholRation.SetActive(value: false);
			}
			rationTypeText.SetText(GameData.Lang["food_" + rationType + "_title"]);
			// The true and false arguments give two different figures: the first goes to the
			// ration line, the second to the left half of the consumption/supply text.
			int foodRationCount = (int)kitchenLoop.GetCurrentFoodConsumption(true);
			SetResourceToConsumption(foodRationCount, foodRationInf);
			int foodConsumption = (int)kitchenLoop.GetCurrentFoodConsumption(false);
			TextUtility.FillIntToStringBuilder(consumptionBuilder, foodConsumption, 0, 2);
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			List<ActorBuilding> buildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			playerGameAgent.Actors.GetAllBuildings(ref buildings);
			// Supply is the sum of every production building's "food" creation-usage values, plus
			// the food from trains arriving before endTime.
			double foodSupply = 0.0;
			foreach (ActorBuilding building in buildings)
			{
				if (!(building.CurrentBehaviour is AIBehaviourProductionBuilding productionBuilding))
				{
					continue;
				}
				Dictionary<string, double> creationUsage = productionBuilding.GetCreationUsage("food");
				if (creationUsage != null)
				{
					foreach (string key in creationUsage.Keys)
					{
						foodSupply += creationUsage[key];
					}
				}
			}
			// The pooled list is returned here; it is not read after this point.
			ObjectPool.ReturnToGenericPool(buildings);
			// The train window runs from now to RealTimeUtility.DayToMinutes past the current
			// FullDate.
			int endTime = RealTimeUtility.DayToMinutes + DayTimeController.FullDate;
			foodSupply += MonoSingleton<TrainController>.Instance.GetResourceFromArrivalsInTime("food", endTime);
			TextUtility.FillIntToStringBuilder(consumptionBuilder, (int)foodSupply, 4, 6);
			foodConsumptionSupplyText.SetText(consumptionBuilder);
			// Population counts every actor except those counted under "soldier".
			int populationCount = playerGameAgent.Actors.CountActors("") - playerGameAgent.Actors.CountActors("soldier");
			// longBuilder is reused for three counts, so each SetText stays directly after its own
			// fill.
			TextUtility.FillIntToStringBuilder(longBuilder, populationCount, 0, 3);
			populationCountText.SetText(longBuilder);
			int hungryCount = playerGameAgent.Actors.CountActorsWithState("hunger");
			TextUtility.FillIntToStringBuilder(longBuilder, hungryCount, 0, 3);
			hungerCountText.SetText(longBuilder);
			int starvingCount = playerGameAgent.Actors.CountActorsWithState("starvation");
			TextUtility.FillIntToStringBuilder(longBuilder, starvingCount, 0, 3);
			starvationCountText.SetText(longBuilder);
			// Text lengths may have changed, so each row's parent layout is rebuilt now and
			// matches the new text immediately.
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
			// With no commonViewName set, the action input is ignored entirely, including the base
			// handling.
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

		/// <summary>
		/// Picks the builder whose length matches the digit count. For example, 42 has two digits
		/// and goes to shortBuilder, and 150 goes to midBuilder; any count that isn't one to three
		/// digits uses longBuilder.
		/// </summary>
		private void SetResourceToConsumption(int resourceCount, TMP_Text textToSet)
		{
			int digitCount = MathUtility.CountDigits(resourceCount);
			StringBuilder sb = digitCount switch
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
			// A negative argument, which is the default, means the gap is computed with
			// GetTimeToNextFeed.
			feedingTimeDifference = ((feedingTimeDifference >= 0) ? feedingTimeDifference : GetTimeToNextFeed());
			RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(nextFeedingTimeText, feedingTimeDifference);
		}

		/// <summary>
		/// Returns the minutes from now until the next feeding hour strictly after the current
		/// hour. Each table cell's first value is parsed as a float and truncated to an hour. With
		/// hours 8, 13 and 19 at 14:30, the next is 19, giving (19-14)*60-30 = 270. At 20:15 no
		/// hour is later, so the result wraps to feeding_time_morning_int; if that is 8, it gives
		/// (8+24-20)*60-15 = 705. At 13:10 the 13 entry is skipped.
		/// </summary>
		public static int GetTimeToNextFeed()
		{
			GameData.DataRow_Etc_feeding_times feeding_times = GameData.Etc.feeding_times;
			int nextFeedingHour = int.MaxValue;
			int hour = DayTimeController.Hour;
			foreach (KeyValuePair<string, string[]> cell in feeding_times.GetCells())
			{
				int feedingHour = (int)float.Parse(cell.Value[0], GameData.FloatParseInfo);
				// Keeps the smallest hour strictly greater than the current one; int.MaxValue
				// remains if none qualifies.
				nextFeedingHour = ((feedingHour < nextFeedingHour && hour < feedingHour) ? feedingHour : nextFeedingHour);
			}
			int minutesToNextFeed;
			if (nextFeedingHour == int.MaxValue)
			{
				nextFeedingHour = feeding_times.feeding_time_morning_int;
				// The +24 moves the morning feeding into the next day.
				minutesToNextFeed = (nextFeedingHour + 24 - hour) * 60 - DayTimeController.Minutes;
			}
			else
			{
				minutesToNextFeed = (nextFeedingHour - hour) * 60 - DayTimeController.Minutes;
			}
			return minutesToNextFeed;
		}
	}
}
