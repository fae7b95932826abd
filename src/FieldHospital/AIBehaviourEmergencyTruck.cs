/*
 * Drives one emergency truck through four parts that run in order. First it drives in along a
 * spawn spline, then it loads up to ten soldiers from the emergency waiting place. Next it takes
 * one of two randomly chosen splines to the trenches. Last it unloads the soldiers, follows the
 * return spline that pairs with the outgoing route, and kills the truck. travelingCombatPower
 * totals the passengers' combat power the same way the waiting behaviour does, and TravelTime
 * reports progress for the current part.
 */
using Base;
using UnityEngine;
using System.Collections.Generic;
namespace FieldHospital
{
	public class AIBehaviourEmergencyTruck : AIBehaviour
	{
		private class MoveToRehab : Part<AIBehaviourEmergencyTruck>
		{
			public override void Fire()
			{
				BezierSpline bezierSpline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Behaviour.splineIn, mustBeFound: false);
				float totalLength = bezierSpline.GetTotalLength();
				Behaviour.Truck.MoveBySpline(bezierSpline, 0.1f, totalLength);
				base.Fire();
			}

			public override bool IsFinished()
			{
				// The spline movement ends the part; it does not measure distance itself.
				return !Behaviour.Truck.MovingBySpline;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}

		private class WaitForPassengers : Part<AIBehaviourEmergencyTruck>
		{
			public override void Fire()
			{
				base.Fire();
				// The pooled list goes back to the pool after use. Only actors inside the waiting
				// place holding the soldier job are fetched.
				List<ActorHuman> soldiers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
				Behaviour.WaitingPlace.Holder.FetchActorsInsideWithJob("soldier", ref soldiers);
				// Takes at most 10; with 14 soldiers inside, only the first 10 board.
				int passengerCount = ((soldiers.Count <= 10) ? soldiers.Count : 10);
				for (int i = 0; i < passengerCount; i++)
				{
					// Disposes behaviours one at a time until the soldier is idle, so every queued
					// order is dropped before boarding.
					while (!soldiers[i].IsIdle)
					{
						soldiers[i].ClearAndDisposeBehaviour();
					}
					// Adding the soldier as a target before boarding makes OnAddTarget count its
					// combat power.
					Behaviour.AddTarget(soldiers[i]);
					Behaviour.Player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldiers[i], null, Behaviour.Truck);
				}
				ObjectPool.ReturnToGenericPool(soldiers);
				Behaviour.Truck.AddState("emergencyTravel");
			}

			public override bool IsFinished()
			{
				// Loading ends once every passenger target is inside the truck holder.
				return Behaviour.TargetsCount == Behaviour.Truck.Holder.CountActorsInside("soldier");
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}

		private class MoveToDestination : Part<AIBehaviourEmergencyTruck>
		{
			public override void Fire()
			{
				// A roll above 0.5 picks route 1, otherwise route 2; MoveToDespawn reads the same
				// value to choose the matching return spline.
				Behaviour.choosenSpline = ((UnityEngine.Random.Range(0f, 1f) > 0.5f) ? 1 : 2);
				BezierSpline bezierSpline = null;
				switch (Behaviour.choosenSpline)
				{
				case 1:
					bezierSpline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Behaviour.splineOut1, mustBeFound: false);
					break;
				case 2:
					bezierSpline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Behaviour.splineOut2, mustBeFound: false);
					break;
				}
				// The route starts from wherever the truck currently stands.
				Behaviour.Truck.MoveBySpline(bezierSpline, 0.1f, 0f, Behaviour.Truck.transform.position);
				base.Fire();
			}

			public override bool IsFinished()
			{
				return !Behaviour.Truck.MovingBySpline;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}

			public float GetEstimatedDistance()
			{
				return Behaviour.Truck.SplineProgress;
			}
		}

		private class MoveToDespawn : Part<AIBehaviourEmergencyTruck>
		{
			public override void Fire()
			{
				Behaviour.Truck.RemoveState("emergencyTravel");
				// Walks targets from the end so the indexes stay valid if unloading shrinks the
				// list.
				for (int targetIndex = Behaviour.targets.Count - 1; targetIndex >= 0; targetIndex--)
				{
					Behaviour.Truck.Holder.ActorLeave(Behaviour.targets[targetIndex] as ActorHuman, true);
					Behaviour.targets[targetIndex].ClearAndDisposeBehaviour();
				}
				BezierSpline bezierSpline = null;
				switch (Behaviour.choosenSpline)
				{
				case 1:
					bezierSpline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Behaviour.splineDespawn1, mustBeFound: false);
					break;
				case 2:
					bezierSpline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Behaviour.splineDespawn2, mustBeFound: false);
					break;
				}
				Behaviour.Truck.MoveBySpline(bezierSpline, 0.1f, 0f, Behaviour.Truck.transform.position);
				base.Fire();
			}

			public override bool IsFinished()
			{
				// The truck is killed here, in the finish check, as soon as it stops moving.
				if (!Behaviour.Truck.MovingBySpline)
				{
					Behaviour.Truck.KillActor();
					return true;
				}
				return false;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}

		/// <summary>
		/// Scene object names for the splines, looked up through the BezierSpline collection.
		/// </summary>
		private string splineIn = "Trucks_spawn_rehab";

		private string splineOut1 = "Trucks_rehab_trenches_A";

		private string splineOut2 = "Trucks_rehab_trenches_B";

		private string splineDespawn1 = "Trucks_trenches_A_spawn";

		private string splineDespawn2 = "Trucks_trenches_B_spawn";

		private int choosenSpline;

		private float travelingCombatPower;

		public override BehaviourType Type => BehaviourType.EmergencyTruck;

		private PlayerHuman Player => PlayersManager.GetPlayerAgent(0) as PlayerHuman;

		public ActorVehicle Truck => actors[0] as ActorVehicle;

		public float TravelingCombatPower => travelingCombatPower;

		private ActorBuilding WaitingPlace => Player.Actors.FindBuilding("emergency_waiting_place");

		/// <summary>
		/// Parts 0 and 1 report 1. Part 3, or a missing truck, reports 0. During part 2 the truck's
		/// spline lerp is returned.
		/// </summary>
		public float TravelTime
		{
			get
			{
				if (CurrentPart == 0)
				{
					return 1f;
				}
				if (CurrentPart == 1)
				{
					return 1f;
				}
				if (CurrentPart == 3 || Truck == null)
				{
					return 0f;
				}
				return Truck.SplineLerp;
			}
		}

		public AIBehaviourEmergencyTruck()
		{
			AddPart(new MoveToRehab());
			AddPart(new WaitForPassengers());
			AddPart(new MoveToDestination());
			AddPart(new MoveToDespawn());
		}

		protected override void OnDispose()
		{
			Events.Player.State.OnMetaParamChange -= RecalculateCombatPower;
		}

		protected override bool OnFire()
		{
			Events.Player.State.OnMetaParamChange += RecalculateCombatPower;
			return true;
		}

		protected override void OnAddTarget(Actor target)
		{
			base.OnAddTarget(target);
			// Skipped during load, because the saved total is restored by
			// ApplyCustomSerializationData.
			if (!GameSave.LoadPending && target is ActorHuman actorHuman)
			{
				PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				travelingCombatPower += actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
			}
		}

		protected override void OnRemoveTarget(Actor target)
		{
			base.OnRemoveTarget(target);
			if (!GameSave.LoadPending && target is ActorHuman actorHuman)
			{
				PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				travelingCombatPower -= actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
			}
		}

		private void RecalculateCombatPower(string param)
		{
			if (param == "combatPowerModifier")
			{
				PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				travelingCombatPower = 0f;
				foreach (Actor target in targets)
				{
					if (target is ActorHuman actorHuman)
					{
						travelingCombatPower += actorHuman.GetParam("CombatPower") * playerHuman.Metadata["combatPowerModifier"] / (float)Actor.STAT_RESOLUTION;
					}
				}
			}
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["travelingCombatPower"] = global::Base.SerializationHelper.SerializeFloat(travelingCombatPower);
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			travelingCombatPower = global::Base.SerializationHelper.DeserializeFloat(container["travelingCombatPower"]);
		}
	}
}
