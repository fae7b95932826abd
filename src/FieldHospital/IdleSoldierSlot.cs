/*
 * Watches its HolderSlot for a soldier entering it. It then counts animation changes on that slot,
 * and once the manager's activity count plus one changes have happened, it sends the soldier to
 * rest in the bunker. The global OnEnter handler is removed while a soldier is tracked. It is
 * added back when the soldier leaves or is sent away, so only one soldier is tracked at a time.
 */
using UnityEngine;

namespace FieldHospital
{
	[RequireComponent(typeof(HolderSlot))]
	public class IdleSoldierSlot : MonoBehaviour
	{
		private ActorHuman _soldier;
		private int _animationsToBePlayed;

		public HolderSlot Slot { get; private set; }

		private void Awake()
		{
			Slot = GetComponent<HolderSlot>();
			Events.ActorsHolder.Slot.OnEnter += OnActorEnter;
		}

		public void OnActorEnter(ActorHolder holder, ActorHuman soldier)
		{
			// OnEnter is a global event, so entries into other holders, or into other slots of
			// this holder, are ignored.
			if (holder != Slot.Holder || holder.GetActorsSlot(soldier) != Slot)
				return;

			_soldier = soldier;
			// For example, 3 activities give 4 animation changes before the soldier is sent to the
			// bunker.
			_animationsToBePlayed = Base.MonoSingleton<TrenchIdleSoldiersManager>.Instance.GetNumberOfActivities() + 1;
			Events.ActorsHolder.Slot.OnEnter -= OnActorEnter;
			Events.ActorsHolder.Slot.OnLeave.Subscribe(Slot.Holder, OnActorLeave);
			Events.ActorsHolder.Slot.OnAnimationChange.Subscribe(Slot, OnAnimationChange);
		}
		
		public void OnAnimationChange(HolderSlot slot)
		{
			_animationsToBePlayed--;
			if (_animationsToBePlayed <= 0)
			{
				Base.MonoSingleton<TrenchIdleSoldiersManager>.Instance.SendSoldierToRestInBunker(_soldier);
				Events.ActorsHolder.Slot.OnAnimationChange.Unsubscribe(Slot, OnAnimationChange);
				Events.ActorsHolder.Slot.OnLeave.Unsubscribe(Slot.Holder, OnActorLeave);
				Events.ActorsHolder.Slot.OnEnter += OnActorEnter;
			}
		}

		public void OnActorLeave(ActorHolder holder, ActorHuman soldier)
		{
			if (soldier != _soldier)
				return;

			Events.ActorsHolder.Slot.OnAnimationChange.Unsubscribe(Slot, OnAnimationChange);
			Events.ActorsHolder.Slot.OnLeave.Unsubscribe(Slot.Holder, OnActorLeave);
			Events.ActorsHolder.Slot.OnEnter += OnActorEnter;
		}
		
		private void OnDestroy()
		{
			Events.ActorsHolder.Slot.OnEnter -= OnActorEnter;
			Events.ActorsHolder.Slot.OnLeave.Unsubscribe(Slot.Holder, OnActorLeave);
			Events.ActorsHolder.Slot.OnAnimationChange.Unsubscribe(Slot, OnAnimationChange);
		}
	}
}
