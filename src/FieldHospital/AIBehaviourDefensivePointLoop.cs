/*
 * Runs a defensive point, the building in actors[0], whose assigned soldiers (targets) man it and
 * shoot at attackers that have been detected. A single part that never finishes polls on rare
 * updates. When some soldier has this behaviour as its current one, the part rebuilds two pools of
 * visible attackers and orders each such soldier to defend against a random one from them. Outside
 * combat and gas attacks, the same part orders soldiers who are not inside the building back into
 * it. Fight start and end arrive through combat events, which OnFire subscribes and OnDispose
 * removes. The end only sets a flag; the next Update resolves it by clearing battle blockers and
 * sending carriers for the wounded collected in parameters.
 */
using Base;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FieldHospital
{
	public class AIBehaviourDefensivePointLoop : AIBehaviour, ICommunicateCallback
	{
		/// <summary>
		/// Never reports finished, so the loop lasts as long as the behaviour itself.
		/// </summary>
		private class PartLoop : Part<AIBehaviourDefensivePointLoop>
		{
			public override bool IsFinished()
			{
				return false;
			}

			public override void RareUpdate()
			{
				// A soldier whose current behaviour is still this one has no DefendPosition order,
				// so searching is skipped while every soldier is already engaged.
				if (base.Behaviour.NeedSeekTargets())
				{
					base.Behaviour.SeekTargets();
					base.Behaviour.AssignTargets();
				}
				if (!Behaviour._combatInProgress && !GasAttackController.IsAttackInProgress)
				{
					for (int i = 0; i < base.Behaviour.targets.Count; i++)
					{
						ActorHuman actorHuman = base.Behaviour.targets[i] as ActorHuman;
						// Only soldiers with no other order and standing outside the POI are sent
						// back in; soldiers busy defending are left alone.
						if (actorHuman.CurrentBehaviour == base.Behaviour && actorHuman.ActorContaining != base.Behaviour.POI)
						{
							base.Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, actorHuman, null, base.Behaviour.POI);
						}
					}
				}
			}

			public override void Update()
			{
				// Wounded are moved into parameters before the fight-end check runs, so a soldier
				// marked in the same frame is carried along with the rest.
				base.Behaviour.ProcessWounded();
				// Set by OnFightEnd, which may run inside an event or a removal; the heavier
				// resolution is done here, once, on the next Update.
				if (base.Behaviour._waitingForFightEndResolve)
				{
					base.Behaviour._waitingForFightEndResolve = false;
					base.Behaviour.CheckSoldiersOutOfBattle();
				}
			}
		}

		/// <summary>
		/// Set by OnFightStart and cleared by OnFightEnd; it is saved so that a loaded game resumes
		/// mid-fight.
		/// </summary>
		private bool _combatInProgress;

		/// <summary>
		/// Becomes true while a gas attack runs and goes back to false only once both the gas
		/// attack and the combat are over.
		/// </summary>
		private bool _gasAttackHappening;

		/// <summary>
		/// Refilled on each SeekTargets call from attackers whose DummyAttacker param is 0 or less.
		/// </summary>
		private List<ActorHuman> _rangedTargets = new List<ActorHuman>();

		/// <summary>
		/// Attackers whose DummyAttacker param is above 0; AssignTargets uses them when real
		/// targets are absent or cannot be struck soon.
		/// </summary>
		private List<ActorHuman> _dummyRangedTargets = new List<ActorHuman>();

		/// <summary>
		/// Queue filled by MarkWoundedToCarry and drained by ProcessWounded on the next Update.
		/// </summary>
		private List<ActorHuman> _wounded = new List<ActorHuman>();

		private bool _waitingForFightEndResolve;

		private const string COMBAT_MUSIC = "AttackMusic";

		public override BehaviourType Type => BehaviourType.DefensivePointLoop;

		public override int ListingPriority => 9600;

		protected override OnTargetDeath OnTargetDeathEffect => OnTargetDeath.Remove;

		public ActorBuilding POI => actors[0] as ActorBuilding;

		private PlayerGameAgent Dummy => PlayersManager.GetPlayerAgent(2) as PlayerGameAgent;

		public ActorSideDataPOI POIData { get; private set; }

		/// <summary>
		/// The first nest's line of sight decides which attackers can be targeted.
		/// </summary>
		private POINest Nest => POIData.Nests[0];

		public AIBehaviourDefensivePointLoop()
		{
			AddPart(new PartLoop());
		}

		public void OnCallback(string marker)
		{
		}

		public CallbackParam Param { get; private set; }

		protected override bool OnFire()
		{
			// POIData is cached only here, so Nest and CarryWoundedToAggregationPoint depend on
			// OnFire having run.
			POIData = POI.GetSideData<ActorSideDataPOI>();
			Events.Gameplay.Combat.OnAttack += OnFightStart;
			Events.Gameplay.Combat.OnDefenseComplete += OnFightEnd;
			// After a load the flag comes back from save data, but the music and the battle
			// blockers do not, so the fight start is replayed.
			if (GameSave.LoadPending && _combatInProgress)
			{
				OnFightStart();
			}
			return true;
		}

		protected override void OnDispose()
		{
			Events.Gameplay.Combat.OnAttack -= OnFightStart;
			Events.Gameplay.Combat.OnDefenseComplete -= OnFightEnd;
		}

		/// <summary>
		/// Prepares a newly assigned soldier: it refreshes the timeline counter, puts the weapon in
		/// the standing holder, adds 360 to its reappear time and sets the battle blocker during
		/// combat, then sends the soldier into the POI.
		/// </summary>
		protected override void OnAddTarget(Actor target)
		{
			base.OnAddTarget(target);
			Events.UI.Timeline.OnForceRefreshCounter.Invoke();
			ActorHuman actorHuman = target as ActorHuman;
			Events.Actors.Equipment.OnWeaponEquip.Invoke(actorHuman, ActorSideDataWeapon.standingHolder);
			actorHuman.AddTimeToReapears(360);
			if (_combatInProgress)
			{
				Events.Actors.States.OnChangedBlocker.Invoke(target, "battle", true);
			}
			// Returns early when the soldier is already inside the POI; there is then no slot to
			// reserve and no move to order.
			if (!(actorHuman.ActorContaining != POI))
			{
				return;
			}
			// Slot preference is a free machine-gun reloader slot, then a gunner slot, then any
			// worker slot tagged reloader. Soldiers who already hold a reservation keep it.
			if (POI.Holder.GetActorsReservedSlot(actorHuman) == null)
			{
				ActorSideDataPOI sideData = POI.GetSideData<ActorSideDataPOI>();
				HolderSlot holderSlot = null;
				if (sideData.HasFreeMachineGunSlot(reloader: true))
				{
					holderSlot = POI.GetRoom(0).FindSlotForActor(actorHuman, SlotType.Worker, true, "reloader");
				}
				if (holderSlot == null && sideData.HasFreeMachineGunSlot(reloader: false))
				{
					holderSlot = POI.GetRoom(0).FindSlotForActor(actorHuman, SlotType.Worker, true, "gunner");
				}
				if (holderSlot == null)
				{
					holderSlot = POI.GetRoom(0).FindSlotForActor(actorHuman, SlotType.Worker, true, "reloader", false);
				}
				if (holderSlot != null)
				{
					holderSlot.Reserve(actorHuman);
				}
			}
			OrderActor(BehaviourType.LeaveEnterHolder, actorHuman, null, POI);
		}

		protected override void OnRemoveTarget(Actor target)
		{
			base.OnRemoveTarget(target);
			Events.UI.Timeline.OnForceRefreshCounter.Invoke();
			// Unhealthy soldiers are remembered in parameters so that CheckSoldiersOutOfBattle
			// sends them a carrier after the fight.
			if (!(target as ActorHuman).IsHealthy())
			{
				parameters.Add(target);
			}
			// Skipped when the behaviour no longer holds its building, because POI reads
			// actors[0].
			if (actors.Count != 0)
			{
				ProcessActorRemoval(target as ActorHuman);
				if (target.Health <= 0)
				{
					SceneAudioManager.Play2DSound("FB_Att_Death");
				}
				else if (target.HasNegativeStates())
				{
					SceneAudioManager.Play2DSound("FB_Att_Wound");
				}
				// Ends the fight early when no gas attack runs and no defenders remain. For
				// example, removing the last of three soldiers mid-combat calls OnFightEnd without
				// any defense-complete event.
				if (!GasAttackController.IsAttackInProgress && (targets.Count == 0 || !_combatInProgress))
				{
					OnFightEnd();
				}
			}
		}

		public void MarkWoundedToCarry(ActorHuman wounded)
		{
			_wounded.Add(wounded);
		}

		/// <summary>
		/// Releases the soldier's reserved slot. An unhealthy soldier is also made to leave the
		/// slot it occupies, through that slot's own holder.
		/// </summary>
		private void ProcessActorRemoval(ActorHuman human)
		{
			HolderSlot actorsReservedSlot = POI.Holder.GetActorsReservedSlot(human);
			if ((bool)actorsReservedSlot)
			{
				actorsReservedSlot.Unreserve(human);
			}
			if (!human.IsHealthy())
			{
				actorsReservedSlot = POI.Holder.GetActorsSlot(human);
				if ((bool)actorsReservedSlot)
				{
					actorsReservedSlot.Holder.ActorLeave(human, false);
				}
			}
		}

		private void OnFightStart()
		{
			_combatInProgress = true;
			SceneAudioManager.PlayPriorityMusic("AttackMusic");
			// Blocks every current soldier with the battle state; soldiers added later get the
			// same blocker in OnAddTarget.
			foreach (Actor target in targets)
			{
				Events.Actors.States.OnChangedBlocker.Invoke(target, "battle", true);
			}
		}

		private void OnFightEnd()
		{
			SceneAudioManager.StopPriorityMusic("AttackMusic");
			_waitingForFightEndResolve = true;
			_combatInProgress = false;
		}

		/// <summary>
		/// Walks the soldiers from last to first and lifts their battle blocker. A healthy soldier
		/// with reappear_trauma gets the trauma event when Random.Range(0, 100) returns 50–99, a
		/// 50% chance. Then every remembered soldier who is still unhealthy is carried away, and
		/// the list is emptied.
		/// </summary>
		private void CheckSoldiersOutOfBattle()
		{
			for (int targetIndex = targets.Count - 1; targetIndex >= 0; targetIndex--)
			{
				ActorHuman actorHuman = (ActorHuman)targets[targetIndex];
				Events.Actors.States.OnChangedBlocker.Invoke(actorHuman, "battle", false);
				if (actorHuman.HasState("reappear_trauma") && actorHuman.IsHealthy() && UnityEngine.Random.Range(0, 100) >= 50)
				{
					Events.Actors.States.OnReappearTrauma.Invoke(actorHuman);
				}
			}
			foreach (ActorHuman parameter in parameters)
			{
				if (!parameter.IsHealthy())
				{
					CarryWoundedToAggregationPoint(parameter);
				}
			}
			parameters.Clear();
		}

		/// <summary>
		/// Spawns a temporary soldier for player agent 2, flags it CarrierDummy and places it at
		/// the wounded aggregation point. It then receives two orders: move there and be disposed,
		/// and carry the wounded one to that building.
		/// </summary>
		private void CarryWoundedToAggregationPoint(ActorHuman wounded)
		{
			ActorHolder woundedAggregationPoint = POIData.WoundedAggregationPoint;
			ActorHuman actorHuman = Dummy.Actors.CreateRandomActor("soldier", false, "", null, true, true);
			actorHuman.SetParamModifier("CarrierDummy", 1f);
			woundedAggregationPoint.ActorEnter(actorHuman, SlotType.Patient);
			Dummy.Orders.CreateBehaviour(BehaviourType.MoveAndDispose, actorHuman, null, null, null, woundedAggregationPoint.transform.position);
			// A wounded soldier at 0 health or below, or one in the cadaver state, goes to an
			// Aftermath slot; any other goes to a Patient slot.
			bool isDead = wounded.Health <= 0 || wounded.HasState("cadaver");
			Dummy.Orders.CreateBehaviour(BehaviourType.Carry, actorHuman, wounded, woundedAggregationPoint.Building, woundedAggregationPoint.FindEmptySlot(wounded, isDead ? SlotType.Aftermath : SlotType.Patient));
		}

		/// <summary>
		/// Moves queued wounded into parameters without duplicates and frees their slots, so they
		/// are carried when the fight-end check runs.
		/// </summary>
		private void ProcessWounded()
		{
			if (_wounded.Count == 0)
				return;

			foreach (var wounded in _wounded)
			{
				if (!parameters.Contains(wounded))
				{
					parameters.Add(wounded);
				}

				ProcessActorRemoval(wounded);
			}
			_wounded.Clear();
		}

		private bool NeedSeekTargets()
		{
			for (int i = 0; i < targets.Count; i++)
			{
				if (targets[i].CurrentBehaviour == this)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Keeps only attackers that are detected, in the nest's sight, healthy, not retreating,
		/// not in melee and not in a trench, and sorts them into the real or the dummy pool.
		/// </summary>
		private void SeekTargets()
		{
			_rangedTargets.Clear();
			_dummyRangedTargets.Clear();
			POINest nest = Nest;
			List<ActorHuman> attackers = (PlayersManager.GetPlayerAgent(1) as PlayerEnemy).EnemyController.Attackers;
			for (int attackerIndex = 0; attackerIndex < attackers.Count; attackerIndex++)
			{
				ActorHuman actorHuman = attackers[attackerIndex];
				if (actorHuman.IsDetected && nest.LineOfSight.IsInSight(actorHuman.transform.position) && actorHuman.IsHealthy() && !actorHuman.GetParamFlag("IsRetreating") && !actorHuman.IsCurrentBehaviour(BehaviourType.AttackTargetMelee) && !actorHuman.GetParamFlag("InTrench"))
				{
					if ((int)actorHuman.GetParam("DummyAttacker") > 0)
					{
						_dummyRangedTargets.Add(actorHuman);
					}
					else
					{
						_rangedTargets.Add(actorHuman);
					}
				}
			}
			// The gas flag is cleared only after both the gas attack and the combat have stopped.
			if (GasAttackController.IsAttackInProgress)
			{
				_gasAttackHappening = true;
			}
			else if (!_combatInProgress && !GasAttackController.IsAttackInProgress && _gasAttackHappening)
			{
				_gasAttackHappening = false;
			}
		}

		private void AssignTargets()
		{
			// Returning when both pools are empty ensures the pool chosen below always has at
			// least one entry.
			if (_rangedTargets.Count == 0 && _dummyRangedTargets.Count == 0)
			{
				return;
			}
			PlayerEnemyController enemyController = (PlayersManager.GetPlayerAgent(1) as PlayerEnemy).EnemyController;
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(POI.Owner) as PlayerGameAgent;
			for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
			{
				ActorHuman actorHuman = targets[targetIndex] as ActorHuman;
				if (!(actorHuman.CurrentBehaviour != this))
				{
					List<ActorHuman> targetPool = _rangedTargets;
					// With 0 real and 3 dummy targets, the dummy pool is used. With 2 real and 3
					// dummy, the dummy pool is used only if CanStrikeEnemySoon is false. With 2
					// real and 0 dummy, the real pool is always used.
					if ((_rangedTargets.Count == 0 || !enemyController.CanStrikeEnemySoon()) && _dummyRangedTargets.Count > 0)
					{
						targetPool = _dummyRangedTargets;
					}
					// The integer Range excludes its upper bound, so the index runs from 0 to
					// Count − 1.
					ActorHuman attacker = targetPool[UnityEngine.Random.Range(0, targetPool.Count)];
					playerGameAgent.Orders.CreateBehaviour(BehaviourType.DefendPosition, actorHuman, null, attacker);
				}
			}
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["combatInProgress"] = (_combatInProgress ? "1" : "0");
			container["gasAttackHappening"] = (_gasAttackHappening ? "1" : "0");
		}

		/// <summary>
		/// A key missing from the save leaves its flag at its current value.
		/// </summary>
		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			if (container.TryGetValue("combatInProgress", out var combatValue))
			{
				_combatInProgress = int.Parse(combatValue) == 1;
			}
			if (container.TryGetValue("gasAttackHappening", out var gasAttackValue))
			{
				_gasAttackHappening = int.Parse(gasAttackValue) == 1;
			}
		}
	}
}
