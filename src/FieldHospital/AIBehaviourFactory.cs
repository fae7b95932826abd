/*
 * Hands out AIBehaviour instances by BehaviourType, reusing ones handed back through
 * ReturnBehaviour before it creates new ones. Each type has its own stack in a dictionary that is
 * built lazily, so a returned instance only comes back out for a request that maps to the same
 * stack. GetBehaviour must run at least once before ReturnBehaviour, because the pool is only
 * created inside GetBehaviour. Instances leave and re-enter the pool unchanged; this class does
 * not reset them, while AIBehaviourGlobalMapMove, for one, clears its own counters in OnDispose.
 */
using System;
using System.Collections.Generic;
using FieldHospital;

namespace FieldHospital
{
	public static class AIBehaviourFactory
	{
		/// <summary>
		/// Maps the int value of a BehaviourType to a stack of idle instances; it stays null until
		/// the first GetBehaviour call.
		/// </summary>
		static Dictionary<int, Stack<AIBehaviour>> _behavioursPool;

		public static AIBehaviour	GetBehaviour(BehaviourType type)
		{
			// Keys are the positions 0..N-1 in the enum's value list, while the lookup below casts
			// the type to int, so every BehaviourType's underlying value must be one of those
			// positions or the lookup throws KeyNotFoundException.
			if (_behavioursPool == null)
			{
				BehaviourType[] values	= Enum.GetValues(typeof(BehaviourType)) as BehaviourType[];
				_behavioursPool = new Dictionary<int, Stack<AIBehaviour>>(values.Length);
				for (int i = 0; i < values.Length; i++)
				{
					// 100 is only the starting capacity; the stack grows past it if more instances
					// are returned.
					_behavioursPool[i] = new Stack<AIBehaviour>(100);
				}
			}
			Stack<AIBehaviour> pool = _behavioursPool[(int)type];

			// A pooled instance is reused when one is waiting; construction below is only reached
			// when this type's stack is empty.
			if (pool.Count > 0)
			{
				return pool.Pop();
			}

			// Most cases build the class with the matching name, but AttackPlayer, MoveAndDispose
			// and AttackerCover build AIBehaviourAttackWave, AiBehaviourMoveToTargetAndDispose and
			// AIBehaviourAttackerCoverHolder.
			switch (type)
			{
				case BehaviourType.LeaveEnterHolder:					return new AIBehaviourLeaveEnterHolder();
				case BehaviourType.Carry:								return new AIBehaviourCarry();
				case BehaviourType.Operate:								return new AIBehaviourOperate();
				case BehaviourType.Rehab:								return new AIBehaviourRehab();
				case BehaviourType.AdmissionTentLoop:					return new AIBehaviourAdmissionTentLoop();
				case BehaviourType.DefendPosition:						return new AIBehaviourDefendPosition();
				case BehaviourType.AttackPlayer:                        return new AIBehaviourAttackWave();
				case BehaviourType.ClaimSlotInHolder:					return new AIBehaviourClaimSlotInHolder();
				case BehaviourType.Scout:								return new AIBehaviourScout();
				case BehaviourType.ProductionBuilding:					return new AIBehaviourProductionBuilding();
				case BehaviourType.AwaitingOrders:						return new AIBehaviourAwaitingOrders();
				case BehaviourType.HospitalLoop:						return new AIBehaviourHospitalLoop();
				case BehaviourType.GraveyardLoop:						return new AIBehaviourGraveyardLoop();
				case BehaviourType.Ambulance:							return new AIBehaviourAmbulance();
				case BehaviourType.UpgradeSlot:							return new AIBehaviourUpgradeSlot();
				case BehaviourType.BarracksLoop:						return new AIBehaviourBarracksLoop();
				case BehaviourType.WaitUntillEmpty:						return new AIBehaviourWaitUntillEmpty();
				case BehaviourType.MoveTo:								return new AIBehaviourMoveTo();
				case BehaviourType.AttackTarget:						return new AIBehaviourAttackTarget();
				case BehaviourType.ScoutingLoop:						return new AIBehaviourScoutingLoop();
				case BehaviourType.IdentifyWounded:						return new AIBehaviourIdentifyWounded();
				case BehaviourType.RestingPlaceLoop:					return new AIBehaviourRestingPlaceLoop();
				case BehaviourType.WaitForTime:							return new AIBehaviourWaitForTime();
				case BehaviourType.MoveBySpline:						return new AIBehaviourMoveBySpline();
				case BehaviourType.Repair:								return new AIBehaviourRepair();
				case BehaviourType.ConstructRoom:						return new AIBehaviourConstructRoom();
				case BehaviourType.UpgradeRoom:							return new AIBehaviourUpgradeRoom();
				case BehaviourType.AttackTargetMelee:					return new AIBehaviourAttackTargetMelee();
				case BehaviourType.DefensivePointLoop:					return new AIBehaviourDefensivePointLoop();
				case BehaviourType.GlobalMapMove:						return new AIBehaviourGlobalMapMove();
				case BehaviourType.LeaveEnterHolderSplines:				return new AIBehaviourLeaveEnterHolderSplines();
				case BehaviourType.KitchenLoop:							return new AIBehaviourKitchenLoop();
				case BehaviourType.EnemyFlee:							return new AIBehaviourEnemyFlee();
				case BehaviourType.GlobalMapDepot:						return new AIBehaviourGlobalMapDepot();
				case BehaviourType.MoveAndDispose:						return new AiBehaviourMoveToTargetAndDispose();
				case BehaviourType.Warehouse:                           return new AIBehaviourWarehouse();
                case BehaviourType.WaitUntilNotEmpty:					return new AIBehaviourWaitUntilNotEmpty();
                case BehaviourType.TrainStation:                        return new AIBehaviourTrainStation();
				case BehaviourType.LerpTo:								return new AIBehaviourLerpTo();
				case BehaviourType.CarryDummy:							return new AIBehaviourCarryDummy();
				case BehaviourType.EmergencyMeasure:					return new AIBehaviourEmergencyMeasure();
				case BehaviourType.EmergencyTruck:						return new AIBehaviourEmergencyTruck();
				case BehaviourType.CasualtyClearingStation:				return new AIBehaviourCasualtyClearingStation();
				case BehaviourType.AttackerCover:						return new AIBehaviourAttackerCoverHolder();
				case BehaviourType.LeaveEnterHolderSplinesWithLerp:		return new AIBehaviourLeaveEnterHolderSplinesWithLerp();
				case BehaviourType.DespawnByTrain:						return new AIBehaviourDespawnByTrain();
				case BehaviourType.ScoutingLocation:					return new AIBehaviourScoutingLocation();
			}
			// A type with no case logs an error and yields null, so callers get no behaviour
			// rather than an exception.
			UnityEngine.Debug.LogError("No behaviour found with type " + type);
			return null;
		}

		public static void	ReturnBehaviour(AIBehaviour behaviour)
		{
			// The stack is picked from the instance's own Type property, not from the type it was
			// requested with; for the two behaviours in this document these are the same.
			// Returning one instance twice pushes it twice, so it can then be handed out twice.
			_behavioursPool[(int)behaviour.Type].Push(behaviour);
		}
	}
}
