/*
 * A machine gun weapon crewed through a gunner slot and a reloader slot on one holder. Actors
 * entering those slots are recorded, equipped with this weapon and given the shooting or reloading
 * animation flag, and they are released when they leave. Each Reload uses up one of the reloads a
 * crate holds. When none remain, ammoNeeded is set, and Update starts a supply run as soon as the
 * supply slot can run.
 */
using UnityEngine;
using static Base.GameData;

namespace FieldHospital
{
	public class MachineGunStation : ActorWeaponInstance
	{
		private static int _shootingMachineGunHash = Animator.StringToHash("ShootingMachineGun");
		private static int _reloadingMachineGunHash = Animator.StringToHash("ReloadingMachineGun");

		[SerializeField] private HolderSlot gunnerSlot;
		[SerializeField] private HolderSlot reloaderSlot;

		[SerializeField] private TrenchSupplySlot supplySlot;
		public TrenchSupplySlot SupplySlot => supplySlot;

		public ActorHuman Gunner { get; private set; }
		public ActorHuman Reloader { get; private set; }

		private int reloadsRemaining;
		/// <summary>
		/// Crate size divided by magazine size, rounded, so a crate of 250 and a magazine of 50
		/// give 5 reloads.
		/// </summary>
		private int reloadsInCrate => Mathf.RoundToInt(Weapons.machine_gun.crate_size_float / Weapons.machine_gun.mag_size_float);

		private bool ammoNeeded;

		public override void Awake()
		{
			base.Awake();

			Events.ActorsHolder.Slot.OnEnter += OnSlotEnter;
			Events.ActorsHolder.Slot.OnLeave += OnSlotLeave;
			reloadsRemaining = reloadsInCrate;
		}

		void Update()
		{
			if (!ammoNeeded)
				return;

			if (!supplySlot.CanRun)
				return;

			supplySlot.StartSupplyRun();
			// The count is refilled when the supply run starts, not when the crate arrives.
			reloadsRemaining = reloadsInCrate;
			ammoNeeded = false;
		}

		public void OnSlotEnter(ActorHolder holder, ActorHuman actor)
		{
			// Slot events are global, so only events from the holder that owns gunnerSlot are
			// handled. The reloader slot is matched against that same holder.
			if (holder != gunnerSlot.Holder)
				return;

			HolderSlot slot = holder.GetActorsSlot(actor);
			if (slot == gunnerSlot)
			{
				Gunner = actor;
				Events.Actors.Equipment.OnSlotWeaponEquip.Invoke(actor, ActorSideDataWeapon.shootingHolder, this);

				actor.Animator.SetBool(_shootingMachineGunHash, true);
			}
			else if (slot == reloaderSlot)
			{
				Reloader = actor;
				Events.Actors.Equipment.OnSlotWeaponEquip.Invoke(actor, ActorSideDataWeapon.shootingHolder, this);

				actor.Animator.SetBool(_reloadingMachineGunHash, true);
			}
		}

		public void OnSlotLeave(ActorHolder holder, ActorHuman actor)
		{
			if (holder != gunnerSlot.Holder)
				return;

			if (actor == Gunner)
			{
				Gunner = null;
				actor.Animator.SetBool(_shootingMachineGunHash, false);
				Events.Actors.Equipment.OnWeaponUnequip.Invoke(actor);
			}
			else if (actor == Reloader)
			{
				Reloader = null;
				// Only the gunner raises the unequip event; the reloader just has its animation
				// flag cleared.
				actor.Animator.SetBool(_reloadingMachineGunHash, false);
			}
		}

		public override void Reload()
		{
			base.Reload();

			// Without a supply slot the count never goes down. While ammo is already needed,
			// further reloads do not lower it either.
			if (supplySlot == null || ammoNeeded)
				return;

			reloadsRemaining--;
			if(reloadsRemaining > 0)
				return;

			ammoNeeded = true;
		}

		private void OnDestroy()
		{
			Events.ActorsHolder.Slot.OnEnter -= OnSlotEnter;
			Events.ActorsHolder.Slot.OnLeave -= OnSlotLeave;
		}
	}
}
