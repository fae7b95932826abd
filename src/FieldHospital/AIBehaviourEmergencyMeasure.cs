/*
 * Gathers soldiers at an emergency waiting building and orders enough engineer trucks to carry
 * them, ten per truck. A part that never finishes compares the trucks needed with those already
 * ordered on each rare update. After placing an order it waits out a short cooldown before
 * ordering again. The behaviour also keeps a running total of the waiting soldiers' combat power;
 * it is updated on add and remove, and rebuilt when the player's combatPowerModifier meta param
 * changes.
 */
using Base;
using UnityEngine;
using System.Collections.Generic;
namespace FieldHospital
{
	public class AIBehaviourEmergencyMeasure : AIBehaviourWorkerBuildingBase
	{
		private class EmergencyWaitingPlace : Part<AIBehaviourEmergencyMeasure>
		{
			public override void Fire()
			{
				base.Fire();
			}

			public override bool IsFinished()
			{
				return false;
			}

			public override void RareUpdate()
			{
				if (Behaviour.possibleTruckOrder)
				{
					if (Behaviour.TargetsCount > 0)
					{
						// With 23 waiting soldiers and a cap of 10, Ceil(2.3) = 3 trucks are
						// needed; if 1 was ordered, 2 more are created. If fewer are needed than
						// were ordered, the count is negative, no truck is made, and orderedTrucks
						// simply drops.
						float neededTrucks = Mathf.Ceil((float)Behaviour.TargetsCount / (float)Behaviour.truckCap);
						if (neededTrucks != (float)Behaviour.orderedTrucks)
						{
							Behaviour.possibleTruckOrder = false;
							int trucksToOrder = (int)neededTrucks - Behaviour.orderedTrucks;
							OrderTrucks(trucksToOrder);
							Behaviour.orderedTrucks = (int)neededTrucks;
						}
					}
					else
					{
						// Resetting the count when nobody waits lets later soldiers get fresh
						// trucks.
						Behaviour.orderedTrucks = 0;
					}
				}
				else
				{
					// Counts rare updates; with a delay of 5, ordering resumes on the fifth rare
					// update after an order.
					Behaviour.currentDelay += 1f;
					if (Behaviour.currentDelay >= Behaviour.delayTruckOrder)
					{
						Behaviour.currentDelay = 0f;
						Behaviour.possibleTruckOrder = true;
					}
				}
			}

			private void OrderTrucks(int count)
			{
				for (int i = 0; i < count; i++)
				{
					ActorVehicle actor = Behaviour.Player.Actors.CreateVehicle("truck", "engineer", false);
					Behaviour.Player.Orders.CreateBehaviour(BehaviourType.EmergencyTruck, actor);
				}
			}

			public override void Update()
			{
			}
		}

		/// <summary>
		/// Passengers per truck, used to work out how many trucks are needed.
		/// </summary>
		private int truckCap = 10;

		private int orderedTrucks;

		private bool possibleTruckOrder = true;

		private float currentDelay;

		private float delayTruckOrder = 5f;

		private float waitingCombatPower;

		public override BehaviourType Type => BehaviourType.EmergencyMeasure;

		private PlayerHuman Player => PlayersManager.GetPlayerAgent(0) as PlayerHuman;

		protected override ActorBuilding Building => actors[0] as ActorBuilding;

		/// <summary>
		/// Random integer from 30 to 59; the upper bound is excluded.
		/// </summary>
		protected override int IdleTime => UnityEngine.Random.Range(30, 60);

		public float WaitingCombatPower => waitingCombatPower;

		public AIBehaviourEmergencyMeasure()
		{
			AddPart(new EmergencyWaitingPlace());
		}

		protected override void OnDispose()
		{
			Events.Player.State.OnMetaParamChange -= RecalculateCombatPower;
		}

		protected override void ShiftRareUpdate()
		{
		}

		protected override bool OnFire()
		{
			Events.Player.State.OnMetaParamChange += RecalculateCombatPower;
			return true;
		}

		protected override void OnAddTarget(Actor target)
		{
			base.OnAddTarget(target);
			// Skipped while loading; the saved total and the soldiers' state are restored
			// separately.
			if (!GameSave.LoadPending)
			{
				ActorHuman actorHuman = target as ActorHuman;
				if (actorHuman != null)
				{
					PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
					playerHuman.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actorHuman, null, Building);
					// Each soldier adds CombatPower × combatPowerModifier / STAT_RESOLUTION, and
					// OnRemoveTarget subtracts the same term.
					waitingCombatPower += actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
					actorHuman.SetParamModifier("emergencySoldier", 1f);
				}
			}
		}

		protected override void OnRemoveTarget(Actor target)
		{
			base.OnRemoveTarget(target);
			if (!GameSave.LoadPending)
			{
				// Once the last soldier leaves, the building loses its emergency state.
				if (TargetsCount <= 0)
				{
					Building.RemoveState("emergency");
				}
				ActorHuman actorHuman = target as ActorHuman;
				if (actorHuman != null)
				{
					PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
					waitingCombatPower -= actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
				}
			}
		}

		/// <summary>
		/// Rebuilt from scratch because each stored term used the old modifier, so subtracting old
		/// terms would give a wrong total.
		/// </summary>
		private void RecalculateCombatPower(string param)
		{
			if (param == "combatPowerModifier")
			{
				PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				waitingCombatPower = 0f;
				foreach (Actor target in targets)
				{
					if (target is ActorHuman actorHuman)
					{
						waitingCombatPower += actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
					}
				}
			}
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["waitingCombatPower"] = global::Base.SerializationHelper.SerializeFloat(waitingCombatPower);
			container["orderedTrucks"] = orderedTrucks.ToString();
		}

		/// <summary>
		/// Both keys must be present in the save data; the indexer throws when one is absent.
		/// </summary>
		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			waitingCombatPower = global::Base.SerializationHelper.DeserializeFloat(container["waitingCombatPower"]);
			orderedTrucks = int.Parse(container["orderedTrucks"]);
		}
	}
}
