/*
 * Tracks soldiers who enter this bunker's holder and gives each one a resting countdown from
 * TrenchIdleSoldiersManager. About once per second of game time, RareUpdate lowers every
 * countdown. Once a countdown is used up and no attack is in progress, it asks the manager to send
 * that soldier to a slot. A soldier leaves the list only when that send succeeds.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class ActorSideDataBunker : ActorSideData
	{
		/// <summary>
		/// Pairs of a soldier and the seconds of rest left before a send is attempted.
		/// </summary>
		private List<KeyValuePair<ActorHuman, float>> _idleSoldiersInside;

		private float _rareUpdateTimer;

		private bool isAttackInProgress;

		public ActorBuilding Bunker => actor as ActorBuilding;

		protected override void Awake()
		{
			base.Awake();
			_idleSoldiersInside = new List<KeyValuePair<ActorHuman, float>>();
			Events.ActorsHolder.Slot.OnEnter += OnActorEnter;
			Events.Gameplay.Combat.OnAttack += AttackStarted;
			Events.Gameplay.Combat.OnDefenseComplete += AttackFinished;
		}

		private void AttackStarted()
		{
			isAttackInProgress = true;
		}

		private void AttackFinished()
		{
			isAttackInProgress = false;
		}

		public void OnActorEnter(ActorHolder holder, ActorHuman soldier)
		{
			// OnEnter fires for every holder, so only entries into this bunker's own holder are
			// tracked.
			if (holder != Bunker.Holder)
			{
				return;
			}
			_idleSoldiersInside.Add(new KeyValuePair<ActorHuman, float>(soldier, MonoSingleton<TrenchIdleSoldiersManager>.Instance.GetRestingTime()));
		}

		private void Update()
		{
			_rareUpdateTimer += DayTimeController.TimeFlowDeltaTime;
			// Passes the whole seconds that have built up and keeps the fraction; for example, 2.3
			// calls RareUpdate(2) and leaves 0.3.
			if (!(_rareUpdateTimer < 1f))
			{
				RareUpdate((int)_rareUpdateTimer);
				while (_rareUpdateTimer >= 1f)
				{
					_rareUpdateTimer -= 1f;
				}
			}
		}

		private void RareUpdate(int count)
		{
			if (_idleSoldiersInside.Count <= 0)
			{
				return;
			}
			for (int i = 0; i < _idleSoldiersInside.Count; i++)
			{
				ActorHuman key = _idleSoldiersInside[i].Key;
				float value = _idleSoldiersInside[i].Value;
				value -= (float)count;
				_idleSoldiersInside[i] = new KeyValuePair<ActorHuman, float>(key, value);
				// A failed send, or one blocked by an attack, leaves the soldier listed with a
				// negative countdown, so the send is retried on each later tick.
				if (!isAttackInProgress && value <= 0f && MonoSingleton<TrenchIdleSoldiersManager>.Instance.TrySendSoldierToSlot(key, false))
				{
					// Decrementing i keeps the loop from skipping the entry that shifts into the
					// removed position.
					_idleSoldiersInside.RemoveAt(i--);
				}
			}
		}

		private void OnDestroy()
		{
			Events.ActorsHolder.Slot.OnEnter -= OnActorEnter;
			Events.Gameplay.Combat.OnAttack -= AttackStarted;
			Events.Gameplay.Combat.OnDefenseComplete -= AttackFinished;
		}

		public override void OnActorOwnerAssigned()
		{
		}
	}
}
