/*
 * Schedules and runs the daily meals for the player's population from a kitchen building. OnFire
 * loads the configured feeding hours and pooled counters, and a never-finishing loop part calls
 * Tick on each rare update. When the game hour matches the current slot, Tick feeds everyone
 * assigned to it and then advances nextFeedingTickIndex, which the meal selection and consumption
 * estimates all read. AssignNextActorTick spreads newly owned actors without a slot across the
 * feeding hours. Unfed actors escalate from hunger to starvation to death, and the "namnam" debug
 * cheat can force or skip meals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Base;
using static Base.GameData;
using FSM;
using UnityEngine;

namespace FieldHospital {
	public class AIBehaviourKitchenLoop : AIBehaviour, ICommunicateCallback {
		#region Iterator

		/// <summary>
		/// Never reports finished, so the loop lasts until the behaviour is disposed; all work
		/// happens in RareUpdate.
		/// </summary>
		private class Part_Loop : Part<AIBehaviourKitchenLoop> {
			public override bool IsFinished() {
				return false;
			}

			public override void RareUpdate() {
				Behaviour.Tick();
			}

			public override void Update() {
			}
		}

		#endregion

		/// <summary>
		/// Parallel to feedingTimes: the number of actors assigned to each feeding hour, rebuilt on
		/// every AssignNextActorTick call.
		/// </summary>
		private List<int> feedingTimeCounter;
		/// <summary>
		/// Feeding hours in table order, truncated to whole hours.
		/// </summary>
		private List<int> feedingTimes;

		/// <summary>
		/// Index into feedingTimes of the next meal; -1 means not yet resolved, which Tick handles
		/// on its first call.
		/// </summary>
		private int nextFeedingTickIndex = -1;

		public AIBehaviourKitchenLoop() {
			AddPart(new Part_Loop());
		}

		public override BehaviourType Type {
			get { return BehaviourType.KitchenLoop; }
		}

		public override int ListingPriority => 1000;

		/// <summary>
		/// The behaviour's first actor is the kitchen building; its room supplies the consumption
		/// and morale modifiers.
		/// </summary>
		private ActorBuilding Building {
			get { return actors[0] as ActorBuilding; }
		}

		public void OnCallback(string marker) { }

		public CallbackParam Param { get; private set; }

		/// <summary>
		/// Each cell's first value is parsed as a float and truncated, so "8.5" becomes hour 8, and
		/// a failed parse leaves 0. After a load, the next meal is the first hour later than the
		/// current one, or slot 0 if there is none; otherwise the index stays -1 for Tick to
		/// resolve.
		/// </summary>
		protected override bool OnFire() {
			feedingTimeCounter = ObjectPool.GetFromGenericPool<List<int>>();
			feedingTimes = ObjectPool.GetFromGenericPool<List<int>>();
			var cells = GameData.Etc.feeding_times.GetCells();
			foreach (var cell in cells) {
				float.TryParse(cell.Value[0], NumberStyles.Any, GameData.FloatParseInfo, out var f);
				feedingTimes.Add((int)f);
				feedingTimeCounter.Add(0);
			}
			Events.Actors.States.OnOwnerChange.Subscribe(AssignNextActorTick);

			if (GameSave.LoadPending) {
				nextFeedingTickIndex = 0;
				for (int i = 0; i < feedingTimes.Count; i++) {
					if (feedingTimes[i] <= DayTimeController.Hour)
						continue;
					
					nextFeedingTickIndex = i;
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns both pooled lists and unsubscribes, so a disposed behaviour no longer receives
		/// owner changes.
		/// </summary>
		protected override void OnDispose() {
			ObjectPool.ReturnToGenericPool(feedingTimeCounter);
			ObjectPool.ReturnToGenericPool(feedingTimes);
			nextFeedingTickIndex = -1;
			Events.Actors.States.OnOwnerChange.Unsubscribe(AssignNextActorTick);
		}

		/// <summary>
		/// Acts only on actors now owned by player 0 that have no feeding time yet (param 0). It
		/// counts the player's actors at each feeding hour and gives the new actor the least
		/// crowded one; the strict less-than sends ties to the earliest slot. Example: hours 8, 14,
		/// 20 with counts 3, 2, 2 pick index 1, hour 14.
		/// </summary>
		private void AssignNextActorTick(Actor actor = null) {
			if (actor == null)
				return;
			
			if (actor.Owner != 0)
				return;
			
			if ((int) actor.GetParam("feedingTime") != 0)
				return;

			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			var actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			human.Actors.GetAllActorsWithJob("", ref actors);

			for (int i = 0; i < feedingTimeCounter.Count; i++) {
				feedingTimeCounter[i] = 0;
			}
			
			for (int i = 0; i < actors.Count; i++) {
				var time = (int)actors[i].GetParam("feedingTime");
				for (int j = 0; j < feedingTimes.Count; j++) {
					if (time == feedingTimes[j]) {
						feedingTimeCounter[j]++;
						break;
					}
				}
			}

			float min = float.PositiveInfinity;
			int minIndex = -1;
			for (int i = 0; i < feedingTimeCounter.Count; i++) {
				if (feedingTimeCounter[i] < min) {
					min = feedingTimeCounter[i];
					minIndex = i;
				}
			}
			
			actor.SetParamModifier("feedingTime", feedingTimes[minIndex]);
			feedingTimeCounter[minIndex]++;
			
			ObjectPool.ReturnToGenericPool(actors);
		}

		//Calculates the morale impact of the current hunger status
		public float EstimateMoraleChange() {
			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			
			var namnam = DebugConsole.GetCheat("namnam");
			var moraleImpact = 0f;
			
			var allActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			GetActorsForMeal(ref allActors);

			var food = human.Resources["food"];
			var alcohol = human.Resources["alcohol"];

			var rationType = TempData.GetString("rationType");
			var foodConsumption = GetConsumptionMod(rationType, Building.GetRoom());
			// A consumption mod of 0 gives 1, otherwise 1 + mod. For example, a room mod of 0.25
			// gives 1.25, and a ration food_consumption_mod of 0.8 then makes 1.0 per actor.
			var requiredFood = foodConsumption == 0 ? 1 : 1 + foodConsumption;
			var requiredAlcohol = foodConsumption == 0 ? 1 : 1 + foodConsumption;

			var foodMod = 1f;
			// Alcohol defaults to 0, so a ration type missing from the Food table needs no
			// alcohol.
			var alcoholMod = 0f;
			if (Food.HasKey(rationType)) {
				foodMod = Food[rationType].food_consumption_mod_float;
				alcoholMod = Food[rationType].alcohol_consumption_mod_float;
			}

			requiredFood *= foodMod;
			requiredAlcohol *= alcoholMod;
			
			foreach (var actor in allActors) {
				// Any nonzero cheat forces feeding; -2 instead sends every actor to the hunger
				// branch.
				if ((food >= requiredFood && alcohol >= requiredAlcohol) || namnam != 0) {
					if (namnam != -2) {
						moraleImpact += GetIndividualMoraleChange(actor, rationType);
						// A zero food_consumption param counts as 1. Civilians scale their cost by
						// the civilians_food morale modifier read as a percentage, so 80 gives
						// 0.8.
						float foodCost = actor.GetParam("food_consumption");
						if (Mathf.Approximately(foodCost, 0))
							foodCost = 1;
						float civilianFoodMod = actor.IsJob("civilian")
							? actor.GetMoraleModifier(Morale.civilians_food) / 100
							: 1f;
						food -= requiredFood * foodCost * civilianFoodMod;
						alcohol -= requiredAlcohol;
						continue;
					}
				}
				moraleImpact += GetHungerMoraleChange(actor);
			}
			
			ObjectPool.ReturnToGenericPool(allActors);
			return moraleImpact;
		}

		/// <summary>
		/// Removes cadavers, soldiers and, unless the cheat is active, actors not assigned to the
		/// current feeding hour; i-- keeps the loop from skipping the element that shifts into the
		/// removed position. Sorting with ActorComparer puts starving and hungry actors last, so
		/// they are the ones left out when food runs short.
		/// </summary>
		private void GetActorsForMeal(ref List<ActorHuman> allActors) {
			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			var namnam = DebugConsole.GetCheat("namnam");
			
			human.Actors.GetAllActorsWithJob("", ref allActors);

			for (int i = 0; i < allActors.Count; i++) {
				if (allActors[i].HasState("cadaver") || allActors[i].IsJob("soldier") ||
				    ((int) allActors[i].GetParam("feedingTime") != feedingTimes[nextFeedingTickIndex] &&
				     namnam == 0)) {
					allActors.RemoveAt(i--);
				}
			}
			
			var comparer = ObjectPool.GetFromGenericPool<ActorComparer>();
			allActors.Sort(comparer);
			ObjectPool.ReturnToGenericPool(comparer);
		}
		
		/// <summary>
		/// Only nutritious and half rations carry a morale effect, scaled by the actor's unit
		/// weight and by 1 plus the room's modifier for that ration; any other type returns 0.
		/// </summary>
		private float GetIndividualMoraleChange(ActorHuman actor, string rationType) {
			if (rationType == Food.nutritious_rations.id) {
				var baseMoraleHit = Food.nutritious_rations.food_morale_hit_float * Units[actor.Job].unit_weight_float;
				var moraleMod = 1f + Building.GetRoom().GetParamMod("nutritious_rations_morale_hit");
				return baseMoraleHit * moraleMod;
			} else if (rationType == Food.half_rations.id) {
				var baseMoraleHit = Food.half_rations.food_morale_hit_float * Units[actor.Job].unit_weight_float;
				float moraleMod = 1f + Building.GetRoom().GetParamMod("half_rations_morale_hit");
				return baseMoraleHit * moraleMod;
			}

			return 0f;
		}

		/// <summary>
		/// The cheat can override the ration type, and a missing type falls back to normal.
		/// Nutritious rations need alcohol: if there isn't enough, before or during the loop,
		/// rations revert to normal, the player is notified and the per-actor requirements are
		/// recomputed. Afterwards food and alcohol are written back, and the morale total is added
		/// to globalMorale.
		/// </summary>
		private void FeedPopulation() {
			var human = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			var namnam = DebugConsole.GetCheat("namnam");
			var allActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			GetActorsForMeal(ref allActors);

			var food = human.Resources["food"];
			var alcohol = human.Resources["alcohol"];

			var rationType = TempData.GetString("rationType");
			switch (namnam) {
				case -1:
					rationType = Food.half_rations.id;
					break;
				case 1:
					rationType = Food.normal_rations.id;
					break;
				case 2:
					rationType = Food.nutritious_rations.id;
					break;
			}

			if (rationType == null)
				rationType = Food.normal_rations.id;
			
			var foodConsumption = GetConsumptionMod(rationType, Building.GetRoom());
			var requiredFood = foodConsumption == 0 ? 1 : 1 + foodConsumption;
			var requiredAlcohol = foodConsumption == 0 ? 1 : 1 + foodConsumption;

			var foodMod = 1f;
			var alcoholMod = 0f;
			if (Food.HasKey(rationType)) {
				foodMod = Food[rationType].food_consumption_mod_float;
				alcoholMod = Food[rationType].alcohol_consumption_mod_float;
			}
			
			requiredFood *= foodMod;
			requiredAlcohol *= alcoholMod;
			
			if (rationType == Food.nutritious_rations.id) {
				if (requiredAlcohol > alcohol) {
					RestoreNormalRations();
					rationType = Food.normal_rations.id;
					foodConsumption = GetConsumptionMod(rationType, Building.GetRoom());
					requiredFood = (foodConsumption == 0 ? 1 : 1 + foodConsumption) * Food.normal_rations.food_consumption_mod_float;
					requiredAlcohol = (foodConsumption == 0 ? 1 : 1 + foodConsumption) * Food.normal_rations.alcohol_consumption_mod_float;
				}
			}
			
			var moraleChange = 0f;

			foreach (var actor in allActors) {
				if ((food >= requiredFood && alcohol >= requiredAlcohol) || namnam != 0) {
					if (namnam != -2) {
						moraleChange += GetIndividualMoraleChange(actor, rationType);
						
						if (actor.HasState("hunger"))
							actor.RemoveState("hunger");
						if (actor.HasState("starvation"))
							actor.RemoveState("starvation");

						Events.Actors.States.OnMeal.Invoke(actor);

						// Only a meal without the cheat consumes resources; cheat meals are free.
						if (namnam == 0) {
							float foodCost = actor.GetParam("food_consumption");
							if (Mathf.Approximately(foodCost, 0))
								foodCost = 1;
							float civilianFoodMod = actor.IsJob("civilian")
								? actor.GetMoraleModifier(Morale.civilians_food) / 100
								: 1f;
							food -= requiredFood * foodCost * civilianFoodMod;
							alcohol -= requiredAlcohol;

							// Checked after each deduction, so the remaining actors get normal
							// rations once alcohol can no longer cover another nutritious portion.
							if (rationType == Food.nutritious_rations.id) {
								if (requiredAlcohol > alcohol) {
									RestoreNormalRations();
									rationType = Food.normal_rations.id;
									foodConsumption = GetConsumptionMod(rationType, Building.GetRoom());
									requiredFood = (foodConsumption == 0 ? 1 : 1 + foodConsumption) * Food.normal_rations.food_consumption_mod_float;
									requiredAlcohol = (foodConsumption == 0 ? 1 : 1 + foodConsumption) * Food.normal_rations.alcohol_consumption_mod_float;
								}
							}
						}
						
						continue;
					}
				}
				
				// Unfed actors escalate when the hour at which they first went hungry comes round
				// again: hunger sets lastFeedingTime, one full cycle of missed meals turns hunger
				// into starvation, and another cycle kills. Example with hours 8, 14, 20: hungry
				// at 8, missed at 14 and 20, starving at the next 8, dead at the 8 after that.
				if (actor.HasState("starvation")) {
					if ((int) actor.GetParam("lastFeedingTime") == feedingTimes[nextFeedingTickIndex]) {
						actor.KillActor(false);
					}
				} else if (actor.HasState("hunger")) {
					if ((int) actor.GetParam("lastFeedingTime") == feedingTimes[nextFeedingTickIndex]) {
						actor.RemoveState("hunger");
						actor.AddState("starvation");
					}
				} else {
					actor.AddState("hunger");
					actor.SetParamModifier("lastFeedingTime", feedingTimes[nextFeedingTickIndex]);
				}

				// Moves the unfed actor to the following slot, wrapping after the last, so it is
				// tried again at the next meal.
				int nextIndex = (nextFeedingTickIndex + 1) % feedingTimes.Count;
				actor.SetParamModifier("feedingTime", feedingTimes[nextIndex]);

				moraleChange += GetHungerMoraleChange(actor);
			}

			human.Resources["food"] = food;
			human.Resources["alcohol"] = alcohol;
			// Scaling by 10 before rounding keeps fractional morale from vanishing; for example,
			// 0.37 adds 4.
			human.Metadata["globalMorale"] += Mathf.RoundToInt(moraleChange * 10);
			
			ObjectPool.ReturnToGenericPool(allActors);
		}

		/// <summary>
		/// Any ration id other than half or normal, including null, reads the nutritious modifier.
		/// </summary>
		private float GetConsumptionMod(string rationType, BuildingRoom room) {
			float consumptionMod;
			if (rationType == Food.half_rations.id) {
				consumptionMod = room.GetParamMod("half_rations_consumption_mod");
			} else if (rationType == Food.normal_rations.id) {
				consumptionMod = room.GetParamMod("normal_rations_consumption_mod");
			} else {
				consumptionMod = room.GetParamMod("nutritious_rations_consumption_mod");
			}

			return consumptionMod;
		}

		/// <summary>
		/// Stores the downgrade in TempData, so later meals and estimates that read rationType see
		/// normal rations. Param is set before OnIssue is raised with this behaviour as the source.
		/// </summary>
		private void RestoreNormalRations() {
			TempData.SetString("rationType", Food.normal_rations.id);
			Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.RationsChanged).Create();
			Base.Events.Generic.Communicate.OnIssue.Invoke(this);
		}
		
		/// <summary>
		/// Sums the hunger and starvation penalties over every owned actor, with no filtering by
		/// slot, job or cadaver state.
		/// </summary>
		public float GetCurrentMoraleImpact() {
			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			var allActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			human.Actors.GetAllActorsWithJob("", ref allActors);

			var moraleChange = 0f;
			
			foreach (var actor in allActors) {
				moraleChange += GetHungerMoraleChange(actor);
			}
			
			ObjectPool.ReturnToGenericPool(allActors);
			return moraleChange;
		}

		/// <summary>
		/// Hunger is checked first, so an actor with both states counts as hungry; the penalty is
		/// scaled by unit weight.
		/// </summary>
		private float GetHungerMoraleChange(ActorHuman actor) {
			float moraleChange = 0f;
			if (actor.HasState("hunger")) {
				moraleChange += GameData.Etc.hunger_data.morale_impact_float;
			} else if (actor.HasState("starvation")) {
				moraleChange += GameData.Etc.starvation_data.morale_impact_float;
			}
			
			return moraleChange * Units[actor.Job].unit_weight_float;
		}

		/// <summary>
		/// The first call only resolves the slot: the first hour later than now, returning without
		/// feeding, or slot 0 if every hour has passed, which goes on to the checks below. Cheat
		/// values other than 0 and 1 feed at once and then reset the cheat.
		/// </summary>
		private void Tick() {
			if (nextFeedingTickIndex < 0) {
				for (int i = 0; i < feedingTimes.Count; i++) {
					if (feedingTimes[i] <= DayTimeController.Hour)
						continue;
					
					nextFeedingTickIndex = i;
					return;
				}
				
				nextFeedingTickIndex = 0;
			}

			var namnam = DebugConsole.GetCheat("namnam");
			
			if (namnam != 0 && namnam != 1) {
				FeedPopulation();
				DebugConsole.SetCheat("namnam", 0);
				return;
			}

			// After the meal the index advances, wrapping to 0 after the last hour.
			if (DayTimeController.Hour == feedingTimes[nextFeedingTickIndex]) {
				FeedPopulation();
				nextFeedingTickIndex = (nextFeedingTickIndex + 1) % feedingTimes.Count;
			}
		}

		public float GetCurrentResourceConsumption(bool isFood, bool onlyNextMeal = false) {
			var rationType = TempData.GetString("rationType");
			return GetResourceConsumption(rationType, isFood, onlyNextMeal);
		}

		/// <summary>
		/// Estimates the food or alcohol a ration type would use, either for all living non-soldier
		/// actors or only for those in the next slot; the latter returns 0 until the slot is
		/// resolved. Food sums the per-actor costs (a zero cost counts as 1), while alcohol is one
		/// portion per actor. Example: 4 actors at cost 1, room mod 0.5 and ration mod 1 give 4 ×
		/// 1.5 = 6.
		/// </summary>
		public float GetResourceConsumption(string rationType, bool isFood, bool onlyNextMeal = false) {
			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			
			if (onlyNextMeal && nextFeedingTickIndex < 0) {
				return 0f;
			}
			
			var allActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			human.Actors.GetAllActorsWithJob("", ref allActors);

			for (int i = allActors.Count - 1; i >= 0; i--) {
				if (allActors[i].HasState("cadaver") || allActors[i].IsJob("soldier") ||
					(onlyNextMeal && (int) allActors[i].GetParam("feedingTime") != feedingTimes[nextFeedingTickIndex])
				) {
					allActors.RemoveAt(i);
				}
			}
			
			var foodConsumption = GetConsumptionMod(rationType, Building.GetRoom());
			var requiredResource = foodConsumption == 0 ? 1 : 1 + foodConsumption;

			float totalResource = 0;
			if (isFood) {
				foreach (var actor in allActors) {
					float foodCost = actor.GetParam("food_consumption");
					if (Mathf.Approximately(foodCost, 0))
						foodCost = 1;
					totalResource += requiredResource * foodCost;
				}
			} else {
				totalResource = allActors.Count * requiredResource;
			}
			
			var resourceMod = 0f;
			// A null or empty type uses the normal ration's Food entry; a type absent from Food
			// yields 0.
			if (string.IsNullOrEmpty(rationType)) {
				rationType = Food.normal_rations.id;
			}

			if (Food.HasKey(rationType)) {
				resourceMod = isFood
					? Food[rationType].food_consumption_mod_float
					: Food[rationType].alcohol_consumption_mod_float;
			}

			totalResource *= resourceMod;

			ObjectPool.ReturnToGenericPool(allActors);
			return totalResource;
		}
		
		/// <summary>
		/// Always limited to the actors of the next meal.
		/// </summary>
		public float GetCurrentAlcoholConsumption() {
			return GetCurrentResourceConsumption(false, true);
		}

		public float GetCurrentFoodConsumption(bool onlyNextMeal = false) {
			return GetCurrentResourceConsumption(true, onlyNextMeal);
		}
	}
}
