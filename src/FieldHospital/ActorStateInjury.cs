/*
 * Models one injury on an actor. When the state fires, its ID selects an Injuries row that
 * supplies HP depletion, operation time, cost, energy cost and rehab time, each divided by a
 * handicap ratio. Each rare update drains a sixtieth of HPDepletion from health, and once
 * ResetDeteriorationTime arms the timer, the injury can switch to a higher-tier ID and reload its
 * stats. The estimate and chance helpers reduce these stats, plus doctor and emergency modifiers,
 * to small integer buckets. The GetStatus and GetOperation methods then map those buckets to
 * localisation keys and to colours from GetColorById. On disposal the state records how a dead
 * patient died, or marks a survivor of some diseases as recovered.
 */
using System;
using System.Collections.Generic;
using Base;
using EPOOutline;
using UnityEngine;
using static Base.GameData;

namespace FieldHospital
{
	public class ActorStateInjury : ActorStateEffect
	{
		public override string Type => "injury";

		/// <summary>
		/// Stored already multiplied by Actor.STAT_RESOLUTION. OnRareUpdate removes HPDepletion /
		/// 60 health per call, so 600 drains 10 each time.
		/// </summary>
		public int HPDepletion { get; private set; }

		public float OperationTime { get; private set; }

		public int OperationCost { get; private set; }

		public int EnergyCost { get; private set; }

		public float RehabTime { get; private set; }

		/// <summary>
		/// Key into Injuries for the current injury. It starts as the state's ID and is replaced
		/// when the injury deteriorates, while the disease_1 check in OnRareUpdate reads StateID
		/// instead.
		/// </summary>
		private string _injuryID;

		/// <summary>
		/// Countdown to the injury getting worse; a value at or below zero means it is not running.
		/// OnFire sets -1, ResetDeteriorationTime sets 1, and each rare update subtracts count ×
		/// TimeFlow / 60.
		/// </summary>
		private float _deteriorationTime;

		private const string PATIENT_DIED = "actor_medical_history_dead";

		/// <summary>
		/// Reloads all five stats from the row for _injuryID, so any values set earlier by
		/// OverrideInjuryStats are replaced. Depletion and the two times use the -1 handicap ratio
		/// and the costs use the +1 ratio. Because the integer stats use integer division they lose
		/// any remainder, e.g. 7 / 2 gives 3.
		/// </summary>
		private void InitializeInjury()
		{
			HPDepletion = Injuries[_injuryID].hp_depletion_int * Actor.STAT_RESOLUTION;
			OperationTime = Injuries[_injuryID].op_time_float;
			OperationCost = Injuries[_injuryID].op_cost_int;
			EnergyCost = Injuries[_injuryID].op_energy_cost_int;
			RehabTime = Injuries[_injuryID].rehab_time_float;
			HPDepletion /= GameManager.GetHandicapRatio(-1);
			OperationTime /= GameManager.GetHandicapRatio(-1);
			OperationCost /= GameManager.GetHandicapRatio(1);
			EnergyCost /= GameManager.GetHandicapRatio(1);
			RehabTime /= GameManager.GetHandicapRatio(-1);
		}

		/// <summary>
		/// Health at or below zero means the patient died with this injury. The medical-history
		/// check means a death entry is written at most once per actor.
		/// </summary>
		protected override void OnDispose()
		{
			if (Actor.Health <= 0)
			{
				if (Actor is ActorHuman actorHuman && !actorHuman.HasHistoryWithAdditionalEntry("actor_medical_history_dead"))
				{
					// Inside the admission tent the assigned_box param selects the cause: 1 means
					// waiting, -1 means denied, and any other value means admission. Anywhere else
					// the death is recorded as transporting.
					if (actorHuman.ActorContaining is ActorBuilding actorBuilding && actorBuilding.TypeNoTier == "admission_tent")
					{
						if (actorHuman.GetParam("assigned_box") == 1f)
						{
							Actor.AddHistoryEntry("actor_medical_history_dead_type_waiting", "actor_medical_history_dead");
						}
						else if (actorHuman.GetParam("assigned_box") == -1f)
						{
							Actor.AddHistoryEntry("actor_medical_history_dead_type_denied", "actor_medical_history_dead");
						}
						else
						{
							Actor.AddHistoryEntry("actor_medical_history_dead_type_admission", "actor_medical_history_dead");
						}
					}
					else
					{
						Actor.AddHistoryEntry("actor_medical_history_dead_type_transporting", "actor_medical_history_dead");
					}
				}
			}
			else
			{
				// A survivor of disease_1 or disease_2 who has no rehab state goes straight to the
				// recovered state.
				string stateID = _injuryID;
				if ((stateID == "disease_1" || stateID == "disease_2") && !Actor.HasState("rehab"))
				{
					Actor.AddState("recovered");
				}
			}
		}

		protected override void OnRareUpdate(int count)
		{
			// Deterioration only runs while the timer is positive. With a timer of 1, count 1 and
			// TimeFlow 30, it takes two updates to reach zero.
			if (_deteriorationTime > 0f)
			{
				_deteriorationTime -= (float)count * (float)DayTimeController.TimeFlow / 60f;
				if (_deteriorationTime <= 0f)
				{
					// Tier 1 worsens to tier 2, and every other tier targets tier 3. If no injury
					// matches, the ID is kept, and since the timer is now non-positive no further
					// attempt is made.
					string nextTier = ((Injuries[_injuryID].tier_int + 1 != 2) ? "3" : "2");
					string match = Injuries.GetMatch("tier", nextTier);
					if (!string.IsNullOrEmpty(match))
					{
						_injuryID = match;
						// Stopping the timer means a worsened injury does not escalate again
						// unless ResetDeteriorationTime is called.
						_deteriorationTime = -1f;
						InitializeInjury();
					}
				}
			}
			// The loss per call ignores count and the resistance params, so HPDepletion 600 always
			// removes 10.
			int hpLoss = HPDepletion / 60;
			// A disease_1 state never takes health to zero. When the next loss would reach zero,
			// stat 0 is instead changed by HealthMax and the state is flagged for disposal.
			if (Actor.Health - hpLoss <= 0 && StateID == "disease_1")
			{
				Actor.ChangeStat(0, Actor.HealthMax, true, false);
				ShouldBeDisposed = true;
			}
			else
			{
				Actor.ChangeStat(0, -hpLoss);
			}
		}

		protected override void OnFire(List<string> parameters)
		{
			// After the stats are loaded the timer is set to -1, so a freshly fired injury does
			// not deteriorate until ResetDeteriorationTime is called.
			_injuryID = State.StateID;
			InitializeInjury();
			_deteriorationTime = -1f;
		}

		/// <summary>
		/// Arms deterioration: the injury worsens once the per-update amounts of count × TimeFlow /
		/// 60 add up past 1.
		/// </summary>
		public void ResetDeteriorationTime()
		{
			_deteriorationTime = 1f;
		}

		/// <summary>
		/// Divides current health by a loss rate, which is HPDepletion / 60 divided again by the -1
		/// handicap ratio (on top of the division in InitializeInjury) and then scaled by
		/// resistance. For example, 600 gives 10, resistance 50 makes it 5, and health 1000 yields
		/// 200. A resistance of 100 or more, or a rate that truncates to zero, returns
		/// int.MaxValue.
		/// </summary>
		public int EstimateTimeTillDeath(bool ignoreResistance = false)
		{
			int hpLossRate = HPDepletion / 60;
			hpLossRate /= GameManager.GetHandicapRatio(-1);
			int health = Actor.Health;
			if (!ignoreResistance)
			{
				int resistance = (int)Actor.GetParam("hp_depletion_resistance");
				if (resistance >= 100)
				{
					return int.MaxValue;
				}
				hpLossRate = hpLossRate * (100 - resistance) / 100;
			}
			if (hpLossRate <= 0)
			{
				return int.MaxValue;
			}
			return health / hpLossRate;
		}

		/// <summary>
		/// A zero argument (or one approximately zero for the floats) keeps the current value.
		/// HPDepletion takes any non-zero value, including a negative one, while the two costs
		/// change only when positive. A later InitializeInjury, e.g. on deterioration, discards
		/// these overrides.
		/// </summary>
		public void OverrideInjuryStats(int hpDepletion, float operationTime, int operationCost, int energyCost, float rehabTime)
		{
			if (hpDepletion != 0)
			{
				HPDepletion = hpDepletion;
			}
			if (!Mathf.Approximately(operationTime, 0f))
			{
				OperationTime = operationTime;
			}
			if (operationCost > 0)
			{
				OperationCost = operationCost;
			}
			if (energyCost > 0)
			{
				EnergyCost = energyCost;
			}
			if (!Mathf.Approximately(rehabTime, 0f))
			{
				RehabTime = rehabTime;
			}
		}

		/// <summary>
		/// Buckets the time till death as follows: above 1440 gives 4, above 720 gives 3, above 360
		/// gives 2, above 180 gives 1, and anything else gives 0. The estimate of 200 from the
		/// EstimateTimeTillDeath example lands in bucket 1.
		/// </summary>
		public int GetStatusDataRaw(bool ignoreResistance = false)
		{
			int timeTillDeath = EstimateTimeTillDeath(ignoreResistance);
			int result;
			if (timeTillDeath > 1440)
			{
				result = 4;
			}
			else if (timeTillDeath > 720)
			{
				result = 3;
			}
			else if (timeTillDeath > 360)
			{
				result = 2;
			}
			else if (timeTillDeath > 180)
			{
				result = 1;
			}
			else
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Produces the current and the emergency-adjusted success buckets from the fail chance of
		/// operating on this patient. The doctor is the one assigned at the admission table,
		/// replaced by the DoctorToOperate doctor only when that param is 2 or more;
		/// excludeModifiers drops both. With onlyFailChance each bucket is mirrored as 6 minus its
		/// value.
		/// </summary>
		public void GetSuccessChanceRaw(out int currentChance, out int newChance, Emergency emergency = null, int choice = 0, bool excludeModifiers = false, bool onlyFailChance = false)
		{
			int maxChance = 6;
			int minChance = 0;
			ActorHuman actor = Actor as ActorHuman;
			ActorHuman actorHuman = (excludeModifiers ? null : MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(actor));
			if (!excludeModifiers)
			{
				PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				int doctorIndex = (int)actor.GetParam("DoctorToOperate") - 1;
				if (doctorIndex > 0)
				{
					actorHuman = playerGameAgent.Actors.FindActorByIndex(doctorIndex) as ActorHuman;
				}
			}
			// The fail chance is scaled to a percentage before bucketing, so 0.35 becomes 35,
			// which GetFailChanceValue turns into 3.
			float failChance = AIBehaviourOperate.GetFailChance(this, actor, actorHuman, null, null, -1, excludeModifiers) * 100f;
			currentChance = GetFailChanceValue(failChance);
			if (onlyFailChance)
			{
				currentChance = maxChance - currentChance;
			}
			float newFailChance = failChance;
			if (emergency != null)
			{
				// An emergency modifier of 25 multiplies the fail chance by 1.25, so 30 becomes
				// 37.5.
				float failChanceMultiplier = 1f + 0.01f * (float)emergency.GetFailChanceModifier(choice);
				newFailChance *= failChanceMultiplier;
			}
			newChance = GetFailChanceValue(newFailChance);
			if (onlyFailChance)
			{
				newChance = maxChance - newChance;
			}
			if (newChance > maxChance)
			{
				newChance = maxChance;
			}
			if (newChance < minChance)
			{
				newChance = minChance;
			}
			// If the emergency changed the fail chance but not the bucket, the new bucket is moved
			// one step in the direction of the change so the difference still shows. For example,
			// 30 and 37.5 both give 3, so newChance becomes 2. If that step leaves the range 0–6,
			// the new bucket is clamped and currentChance moves the opposite way instead.
			if (emergency != null && currentChance == newChance && failChance != newFailChance)
			{
				int adjustedChance = newChance;
				adjustedChance = ((!(failChance > newFailChance)) ? (newChance + (onlyFailChance ? 1 : (-1))) : (newChance + (onlyFailChance ? (-1) : 1)));
				if (adjustedChance < minChance)
				{
					adjustedChance = minChance;
					currentChance++;
				}
				if (adjustedChance > maxChance)
				{
					adjustedChance = maxChance;
					currentChance--;
				}
				newChance = adjustedChance;
			}
		}

		/// <summary>
		/// Maps a fail percentage to a success bucket: 0 or less gives 5, each 20-point band below
		/// 100 steps down by one, and 100 or more gives -1.
		/// </summary>
		private int GetFailChanceValue(float chance)
		{
			int result = 0;
			if (chance <= 0f)
			{
				result = 5;
			}
			else if (chance < 20f)
			{
				result = 4;
			}
			else if (chance < 40f)
			{
				result = 3;
			}
			else if (chance < 60f)
			{
				result = 2;
			}
			else if (chance < 80f)
			{
				result = 1;
			}
			else if (chance < 100f)
			{
				result = 0;
			}
			else
			{
				result = -1;
			}
			return result;
		}

		public void GetStatusData(out string statusKey, out Color statusColor, bool ignoreResistance = false)
		{
			int stateID = GetStatusDataRaw(ignoreResistance);
			GetStatusDataFromdID(stateID, out statusKey, out statusColor);
		}

		/// <summary>
		/// Bucket 4 is good, 3 stable, 2 serious and 1 critical; any other ID, including 0 and
		/// negatives, is shown as terminal.
		/// </summary>
		public static void GetStatusDataFromdID(int stateID, out string statusKey, out Color statusColor)
		{
			statusKey = stateID switch
			{
				4 => "injury_state_good", 
				3 => "injury_state_stable", 
				2 => "injury_state_serious", 
				1 => "injury_state_critical", 
				_ => "injury_state_terminal", 
			};
			statusColor = GetColorById(stateID);
		}

		/// <summary>
		/// Converts the emergency-adjusted difficulty into an ID: 1 or less gives 4, 2 gives 3, 3
		/// gives 2, 4 gives 1, and anything higher gives 0. That ID selects the label, the short or
		/// long description and the colour; descKey is empty when no description is requested.
		/// </summary>
		public void GetOperationDifficultyData(out string statusKey, out string descKey, out Color statusColor, bool fullDescription, bool descriptionShort, Emergency emergency = null, int choice = 0)
		{
			GetOperationDifficulty(out var _, out var newDifficulty, emergency, choice);
			int stateID = ((newDifficulty <= 1) ? 4 : ((newDifficulty == 2) ? 3 : ((newDifficulty == 3) ? 2 : ((newDifficulty != 4) ? 0 : 1))));
			statusKey = stateID switch
			{
				4 => "injury_operation_simple", 
				3 => "injury_operation_uncomplicated", 
				2 => "injury_operation_demanding", 
				1 => "injury_operation_tiresome", 
				_ => "injury_operation_exhausting", 
			};
			if (fullDescription)
			{
				if (descriptionShort)
				{
					descKey = stateID switch
					{
						4 => "injury_operation_simple_desc_short", 
						3 => "injury_operation_uncomplicated_desc_short", 
						2 => "injury_operation_demanding_desc_short", 
						1 => "injury_operation_tiresome_desc_short", 
						_ => "injury_operation_exhausting_desc_short", 
					};
				}
				else
				{
					descKey = stateID switch
					{
						4 => "injury_operation_simple_desc", 
						3 => "injury_operation_uncomplicated_desc", 
						2 => "injury_operation_demanding_desc", 
						1 => "injury_operation_tiresome_desc", 
						_ => "injury_operation_exhausting_desc", 
					};
				}
			}
			else
			{
				descKey = "";
			}
			statusColor = GetColorById(stateID);
		}

		/// <summary>
		/// Difficulty is the energy cost to heal this patient with the DoctorToOperate doctor,
		/// capped at 6. An emergency adds its doctor energy-spend modifier, subtracts its regain
		/// modifier, and the result is clamped to 0–6.
		/// </summary>
		public void GetOperationDifficulty(out int currentDifficulty, out int newDifficulty, Emergency emergency = null, int choice = 0)
		{
			ActorHuman actorHuman = Actor as ActorHuman;
			ActorHuman doctor = null;
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			int doctorIndex = (int)actorHuman.GetParam("DoctorToOperate") - 1;
			if (doctorIndex > 0)
			{
				doctor = playerGameAgent.Actors.FindActorByIndex(doctorIndex) as ActorHuman;
			}
			currentDifficulty = AIBehaviourOperate.CalculateEnergyCostToHeal(actorHuman, doctor);
			if (currentDifficulty > 6)
			{
				currentDifficulty = 6;
			}
			newDifficulty = currentDifficulty;
			if (emergency != null)
			{
				bool regainsEnergy = false;
				int energyModifier = 0;
				energyModifier += emergency.GetModifier("ev_doctor_energy_spend", choice);
				energyModifier -= emergency.GetModifier("ev_doctor_energy_regain", choice);
				if (energyModifier < 0)
				{
					regainsEnergy = true;
				}
				newDifficulty += energyModifier;
				if (newDifficulty > 6)
				{
					newDifficulty = 6;
				}
				if (newDifficulty < 0)
				{
					newDifficulty = 0;
				}
				int modifierMagnitude = Mathf.Abs(energyModifier);
				// When clamping at a boundary hides the change, the value away from that boundary
				// is shifted by the modifier's size. For example, current 6 with +2 spend becomes
				// current 4 and new 6; current 0 with 2 regain becomes current 2 and new 0.
				if (currentDifficulty == newDifficulty)
				{
					if (currentDifficulty == 6)
					{
						newDifficulty += (regainsEnergy ? (-modifierMagnitude) : 0);
						currentDifficulty += (regainsEnergy ? 0 : (-modifierMagnitude));
					}
					if (currentDifficulty == 0)
					{
						newDifficulty += (regainsEnergy ? 0 : modifierMagnitude);
						currentDifficulty += (regainsEnergy ? modifierMagnitude : 0);
					}
				}
			}
		}

		/// <summary>
		/// Labels the emergency-adjusted bucket from GetSuccessChanceRaw and returns it as rawID.
		/// Buckets 4 and 5 share the high label and the same colour.
		/// </summary>
		public void GetOperationChance(out int rawID, out string statusKey, out string descKey, out Color statusColor, bool fullDescription, Emergency emergency = null, int choice = 0, bool excludeModifiers = false)
		{
			GetSuccessChanceRaw(out var _, out var newChance, emergency, choice, excludeModifiers);
			rawID = newChance;
			statusKey = newChance switch
			{
				5 => "injury_op_chance_high", 
				4 => "injury_op_chance_high", 
				3 => "injury_chance_convincing", 
				2 => "injury_chance_high", 
				1 => "injury_chance_uncertain", 
				0 => "injury_chance_hopeless", 
				-1 => "injury_chance_none", 
			};
			if (fullDescription)
			{
				descKey = newChance switch
				{
					5 => "injury_chance_none_desc", 
					4 => "injury_chance_low_desc", 
					3 => "injury_chance_uncertain_desc", 
					2 => "injury_chance_high_desc", 
					1 => "injury_chance_high_desc", 
					0 => "injury_chance_certain_desc", 
					-1 => "injury_chance_certain_desc", 
				};
			}
			else
			{
				descKey = "";
			}
			statusColor = GetColorById(newChance);
		}

		/// <summary>
		/// Buckets the probability of an operation emergency of the isNegative kind for this
		/// patient and the DoctorToOperate doctor. It counts up rather than down: 0 or less gives
		/// 0, each 20-point band below 100 adds one, and 100 or more gives -1.
		/// </summary>
		public void GetOperationEventChance(out int stateID, out string statusKey, out string descKey, out Color statusColor, bool fullDescription, bool isNegative, bool excludeModifiers = false)
		{
			ActorHuman actorHuman = Actor as ActorHuman;
			ActorHuman doctor = null;
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			int doctorIndex = (int)actorHuman.GetParam("DoctorToOperate") - 1;
			if (doctorIndex > 0)
			{
				doctor = playerGameAgent.Actors.FindActorByIndex(doctorIndex) as ActorHuman;
			}
			float eventProbability = AIBehaviourOperate.CalculateEmergencyProbability(isNegative, this, actorHuman, doctor, excludeModifiers) * 100f;
			stateID = ((eventProbability <= 0f) ? 0 : ((eventProbability < 20f) ? 1 : ((eventProbability < 40f) ? 2 : ((eventProbability < 60f) ? 3 : ((eventProbability < 80f) ? 4 : ((!(eventProbability < 100f)) ? (-1) : 5))))));
			statusKey = stateID switch
			{
				5 => "injury_chance_certain", 
				4 => "injury_chance_severe", 
				3 => "injury_chance_high", 
				2 => "injury_chance_uncertain", 
				1 => "injury_chance_feeble", 
				0 => "injury_chance_hopeless", 
				-1 => "injury_chance_none", 
			};
			if (fullDescription)
			{
				descKey = stateID switch
				{
					5 => "injury_chance_certain_desc", 
					4 => "injury_chance_high_desc", 
					3 => "injury_chance_high_desc", 
					2 => "injury_chance_uncertain_desc", 
					1 => "injury_chance_low_desc", 
					0 => "injury_chance_none_desc", 
					-1 => "injury_chance_certain_desc", 
				};
			}
			else
			{
				descKey = "";
			}
			statusColor = GetColorById(stateID);
		}

		/// <summary>
		/// Saves the deterioration timer and the operation stats; floats go through
		/// SerializationHelper and integers are written as plain strings.
		/// </summary>
		public override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["deteriorationTime"] = SerializationHelper.SerializeFloat(_deteriorationTime);
			container["OperationTime"] = SerializationHelper.SerializeFloat(OperationTime);
			container["OperationCost"] = OperationCost.ToString();
			container["EnergyCost"] = EnergyCost.ToString();
			container["RehabTime"] = SerializationHelper.SerializeFloat(RehabTime);
		}

		/// <summary>
		/// Every key is read with the dictionary indexer, so each one written above must be
		/// present. A cost that fails to parse keeps its current value.
		/// </summary>
		public override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			_deteriorationTime = SerializationHelper.DeserializeFloat(container["deteriorationTime"]);
			OperationTime = SerializationHelper.DeserializeFloat(container["OperationTime"]);
			if (int.TryParse(container["OperationCost"], out var operationCost))
			{
				OperationCost = operationCost;
			}
			if (int.TryParse(container["EnergyCost"], out var energyCost))
			{
				EnergyCost = energyCost;
			}
			RehabTime = SerializationHelper.DeserializeFloat(container["RehabTime"]);
		}

		/// <summary>
		/// IDs 4 and 5 share a colour; every other ID, including 0 and -1, gets the last colour.
		/// </summary>
		public static Color GetColorById(int id)
		{
			return id switch
			{
				5 => new Color(0f, 0.29f, 0.44f), 
				4 => new Color(0f, 0.29f, 0.44f), 
				3 => new Color(0.14f, 0.24f, 0f), 
				2 => new Color(0.42f, 0.22f, 0f), 
				1 => new Color(0.28f, 0f, 0.15f), 
				_ => new Color(0.54f, 0f, 0f), 
			};
		}

		/// <summary>
		/// Returns 1000 for hp_depletion_resistance, well above the 100 that EstimateTimeTillDeath
		/// treats as full resistance, in three cases: the actor is being operated on, it has
		/// vip_pre_ccs_death_ward above 0.1, or a soldier is its main carrier. Otherwise it returns
		/// the sum of the medic and nurse resistances; the nurse part is set by ActorStateNurse.
		/// </summary>
		public override float GetParam(string param)
		{
			if (param == "hp_depletion_resistance")
			{
				if (Actor.HasBehaviourOfType(BehaviourType.Operate, true))
				{
					return 1000f;
				}
				if (Actor.GetParam("vip_pre_ccs_death_ward") > 0.1f)
				{
					return 1000f;
				}
				if (Actor.GetCurrentBehaviour<AIBehaviourCarry>(false)?.MainCarrier.IsJob("soldier") == true)
				{
					return 1000f;
				}
				float medicResistance = Actor.GetParam("medic_hp_depletion_resistance");
				float nurseResistance = Actor.GetParam("nurse_hp_depletion_resistance");
				return medicResistance + nurseResistance;
			}
			return base.GetParam(param);
		}
	}
}
