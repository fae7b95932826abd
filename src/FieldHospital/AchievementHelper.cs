/*
 * Watches gameplay events and unlocks numbered achievements when their conditions hold. Start
 * subscribes five handlers and OnDestroy removes the same five. All handlers are static except the
 * meta check. Each upgrade finish triggers a full rescan of every upgrade against the player's
 * metadata, to decide whether each building group has no reachable upgrade left unowned. The meta
 * check runs once at start and again after each unlock.
 */
using Base;
using System.Linq;
using UnityEngine;
using static FSM.TempData;

namespace FieldHospital
{
	public class AchievementHelper : MonoSingleton<AchievementHelper>
	{
		/// <summary>
		/// Building id groups. An upgrade counts toward a group when any of its related buildings
		/// appears in that group's array.
		/// </summary>
		static string[] productionBuildings = { "engineering_depot", "pharmacy", "warehouse", "field_kitchen" };
		static string[] healingBuildings = { "hospital_surgical_ward", "hospital_chemical_ward", "hospital_psychological_ward", "admission_tent", "casualty_clearing_station", "rehab_tent" };
		static string[] housingBuildings = { "staff_lodging" };
		static string[] scoutingBuildings = { "scout_tent" };

		void Start()
		{
			Events.Building.Upgrade.OnFinish += OnUpgradeFinish;
			Events.Actors.States.OnDeath += OnActorDeath;
			Events.Gameplay.Operation.OnFinish += OnOperationFinish;
			Events.Actors.States.OnTraitAdded += OnTraitAdded;
			Base.Events.Generic.OnAchievementUnlocked += RefreshMetaAchievement;

			// Runs once at startup so the meta check also covers achievements unlocked before this
			// component existed; RefreshMetaAchievement ignores its argument.
			RefreshMetaAchievement("");
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			Events.Building.Upgrade.OnFinish -= OnUpgradeFinish;
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.Gameplay.Operation.OnFinish -= OnOperationFinish;
			Events.Actors.States.OnTraitAdded -= OnTraitAdded;
			Base.Events.Generic.OnAchievementUnlocked -= RefreshMetaAchievement;
		}

		/// <summary>
		/// Ignores its arguments and rebuilds the result from scratch. Each group flag starts true
		/// and is cleared by any upgrade that is not owned, is not excluded by its prerequisites,
		/// and relates to a building of that group. Example: an unowned pharmacy upgrade with no
		/// blocking prerequisite clears allProdBuild, so achievement_4 stays locked.
		/// </summary>
		private static void OnUpgradeFinish(IWorkerTaskTarget workerTaskTarget, string type)
		{
			var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			bool allProdBuild = true;
			bool allHospitalBuild = true;
			bool allHousingBuild = true;
			bool allScoutingBuild = true;

			foreach (var upgradeId in GameData.Upgrades.Keys)
			{
				var upgrade = GameData.Upgrades[upgradeId];
			
				// A metadata value of 1 marks an owned upgrade; any other value counts as not
				// owned.
				if (player.Metadata[upgradeId] != 1)
				{
					bool prerequisitesNotMet = false;
					// Only entries prefixed with "-" are read here. "-X" excludes this upgrade
					// once X is owned: for "-abc" with Metadata["abc"] == 1 the upgrade no longer
					// blocks any group. Prerequisites without the prefix are ignored by this loop.
					foreach (string prerequisite in upgrade.prerequisites_cell)
					{
						if (prerequisite.StartsWith("-"))
						{
							string prerequisiteId = prerequisite.Substring(1);
							if (player.Metadata[prerequisiteId] == 1)
							{
								prerequisitesNotMet = true;
								break;
							}
						}
					}

					// Once a flag is false, the scan for that group is skipped for later upgrades,
					// because nothing sets it back to true.
					if (!prerequisitesNotMet && allProdBuild) {
						foreach (var building in upgrade.related_buildings_cell)
						{
							if (productionBuildings.Contains(building))
							{
								allProdBuild = false;
								break;
							}
						}
					}

					if (!prerequisitesNotMet && allHospitalBuild) {
						foreach (var building in upgrade.related_buildings_cell)
						{
							if (healingBuildings.Contains(building))
							{
								allHospitalBuild = false;
								break;
							}
						}
					}

					if (!prerequisitesNotMet && allHousingBuild) {
						foreach (var building in upgrade.related_buildings_cell)
						{
							if (housingBuildings.Contains(building))
							{
								allHousingBuild = false;
								break;
							}
						}
					}

					if (!prerequisitesNotMet && allScoutingBuild) {
						foreach (var building in upgrade.related_buildings_cell)
						{
							if (scoutingBuildings.Contains(building))
							{
								allScoutingBuild = false;
								break;
							}
						}
					}
				}
				else
				{
					// Owned upgrades are matched against three specific ids. Because the whole
					// list is rescanned, these unlocks are requested again on every later upgrade
					// finish.
					if (upgradeId == GameData.Upgrades.RWH_U3.id)
					{
						AchievementManager.UnlockAchievement("achievement_25");
					}
					else if (upgradeId == GameData.Upgrades.GWH_U3.id)
					{
						AchievementManager.UnlockAchievement("achievement_26");
					}
					else if(upgradeId == GameData.Upgrades.BWH_U3.id)
					{
						AchievementManager.UnlockAchievement("achievement_27");
					}
				}
			}

			// A group with no qualifying unowned upgrade keeps its flag true. For example, if no
			// upgrade relates to staff_lodging at all, achievement_9 unlocks on the first upgrade
			// finish.
			if (allProdBuild)
			{
				AchievementManager.UnlockAchievement("achievement_4");
			}

			if (allHospitalBuild)
			{
				AchievementManager.UnlockAchievement("achievement_5");
			}

			if (allHousingBuild)
			{
				AchievementManager.UnlockAchievement("achievement_9");
			}

			if (allScoutingBuild)
			{
				AchievementManager.UnlockAchievement("achievement_28");
			}
		}

		/// <summary>
		/// Only compares the sum_deaths counter against 100; this handler never changes that
		/// counter.
		/// </summary>
		private static void OnActorDeath(Actor actor, bool dispose)
		{
			if (FSM.TempData.GetNumber("sum_deaths") >= 100)
			{
				AchievementManager.UnlockAchievement("achievement_16");
			}
		}

		/// <summary>
		/// Only patients with to_be_disabled above zero count toward the first two achievements.
		/// The head doctor's energy check runs for every finished operation.
		/// </summary>
		private static void OnOperationFinish(AIBehaviourOperate operation)
		{
			if (operation.Patient.GetParam("to_be_disabled") > 0)
			{
				string injuryID = operation.Injury.StateID;
				if (injuryID == GameData.Injuries.chemical_3.id)
				{
					AchievementManager.UnlockAchievement("achievement_17");
				}
				else if (GameData.Injuries[injuryID].type == "physical")
				{
					// ChangeNumber and GetNumber come from the static import of FSM.TempData, the
					// same store that holds sum_deaths. The counter reaching 50 unlocks
					// achievement_18.
					ChangeNumber("sum_amputations", 1f);
					if (GetNumber("sum_amputations") >= 50)
					{
						AchievementManager.UnlockAchievement("achievement_18");
					}
				}
			}

			if (operation.HeadDoctor.Energy <= GameData.Etc.rest_data.close_to_collapse_threshold_float)
			{
				AchievementManager.UnlockAchievement("achievement_19");
			}
		}

		private static void OnTraitAdded(string traitAdded, Actor actor)
		{
			var human = actor as ActorHuman;

			if (!human.IsJob("doctor"))
				return;

			// Counts traits tied to the doctor job; a third such trait unlocks achievement_20.
			int doctorTraits = 0;
			foreach (var trait in human.Traits)
			{
				if(trait.Jobs.Contains("doctor"))
					doctorTraits++;
			}

			if (doctorTraits >= 3)
			{
				AchievementManager.UnlockAchievement("achievement_20");
			}
		}

		/// <summary>
		/// Unlocks achievement_1 when exactly one achievement is still locked. Example: 30 total
		/// and 29 unlocked gives 1. If that unlock raises OnAchievementUnlocked again, the
		/// difference is then 0 and nothing more happens.
		/// </summary>
		private void RefreshMetaAchievement(string newAchievement)
		{
			int unlocked = AchievementManager.CountUnlockedAchievements();
			if (AchievementManager.GetTotalAchievementsCount() - unlocked == 1)
			{
				AchievementManager.UnlockAchievement("achievement_1");
			}
		}
	}
}
