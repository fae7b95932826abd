/*
 * A defensive nest room with an owner, melee slots on each side and a line-of-sight cone. Awake
 * builds the sight object and looks up the POI data from its parents. Entering and leaving the
 * room update sight range and take colour and priority from the guessed owner. The query methods
 * find the closest slot or healthy actor, test whether any occupant belongs to another player,
 * count used slots and score strength.
 */
using Base;
using System;
using UnityEngine;

namespace FieldHospital
{
	public class POINest : BuildingRoom, ILineOfSight
	{
		private enum NestType
		{
			Standalone,
			PartialOrReinforced
		}

		private enum NestState
		{
			Partial,
			Tier_1,
			Tier_2,
			Tier_3
		}

		[Header("Nest")]
		[SerializeField]
		[PlayerOwner]
		private int owner;
		[SerializeField]
		private NestType type;

		[SerializeField]
		private NestState initialState;

		[SerializeField]
		private BuildingDamageState initialDamage;

		[SerializeField]
		private HolderSlot leftMeleePosition;

		[SerializeField]
		private HolderSlot rightMeleePosition;

		[SerializeField]
		private Transform losRoot;

		[SerializeField]
		private float losAngle = 180.0f;

		public PlayerAgentBase Owner
		{
			get
			{
				if (owner <= 0)
				{
					return null;
				}

				return global::Base.PlayersManager.GetPlayerAgent(owner - 1);
			}
		}

		public int OwnerID => owner;

		public ActorSideDataPOI POIData
		{
			get;
			private set;
		}

		public HolderSlot LeftMeleePosition => leftMeleePosition;

		public HolderSlot RightMeleePosition => rightMeleePosition;

		/// <summary>
		/// The neighbour nest is found through the slot linked to the melee position.
		/// </summary>
		public POINest NestOnTheLeft
		{
			get
			{
				if (!leftMeleePosition)
				{
					return null;
				}

				return POIData.GetSlotNest(leftMeleePosition.LinkedSlot, false);
			}
		}

		public POINest NestOnTheRight
		{
			get
			{
				if (!rightMeleePosition)
				{
					return null;
				}

				return POIData.GetSlotNest(rightMeleePosition.LinkedSlot, false);
			}
		}

		/// <summary>
		/// Falls back to this object's transform when no root is assigned.
		/// </summary>
		public Transform LOSRoot => losRoot == null ? transform : losRoot;

		public LineOfSight LineOfSight
		{
			get;
			private set;
		}


		protected override void Awake()
		{
			base.Awake();

			POIData = GetComponentInParent<ActorSideDataPOI>();
			// DRAW_RANGE is just under 180 degrees, so the check keeps it and the cone is 179.99
			// degrees.
			const float DRAW_RANGE = 180f - 0.01f;
			float angle = DRAW_RANGE < 1f ? 180f : DRAW_RANGE;
			LineOfSight = new LineOfSight(LOSRoot, angle, 0f);
		}

		private void OnDestroy()
		{
			if (LineOfSight == null)
			{
				return;
			}

			LineOfSight.DisableRenderer();
		}

		/// <summary>
		/// With isFree set, slots that are not free or not reservable are skipped; with linkedSlot
		/// set, the linked slot is tested instead. Distance is always measured to the outer slot.
		/// Returns null when nothing qualifies.
		/// </summary>
		public HolderSlot GetClosestSlot(Vector3 position, bool isFree = false, bool linkedSlot = false)
		{
			int cIndex = -1;
			float closestDistance = float.MaxValue;

			for (int i = 0; i < Slots.Count; i++)
			{
				if (isFree)
				{
					if (linkedSlot)
					{
						if (!Slots[i].LinkedSlot.IsFree || !Slots[i].LinkedSlot.CanReserve())
						{
							continue;
						}
					}
					else
					{
						if (!Slots[i].IsFree || !Slots[i].CanReserve())
						{
							continue;
						}
					}
				}

				Vector3 slotPos = Slots[i].transform.position;
				float distance = Vector3.Distance(position, slotPos);
				if (distance < closestDistance)
				{
					closestDistance = distance;
					cIndex = i;
				}
			}

			if (cIndex > -1)
			{
				return linkedSlot ? Slots[cIndex].LinkedSlot : Slots[cIndex];
			}

			return null;
		}

		/// <summary>
		/// Only healthy actors count. An actor in the given human's sight replaces the current pick
		/// whatever its distance, while other actors replace it only when nearer. Returns null if
		/// none are healthy.
		/// </summary>
		public ActorHuman GetClosestActor(ActorHuman human)
		{
			int cIndex = -1;
			float closestDistance = float.MaxValue;

			for (int i = 0; i < _actorsInside.Count; i++)
			{
				if (!_actorsInside[i].IsHealthy()) continue;
				Vector3 slotPos = _actorsInside[i].transform.position;
				float distance = Vector3.Distance(human.transform.position, slotPos);
				if (distance < closestDistance || human.LineOfSight.IsInSight(slotPos))
				{
					closestDistance = distance;
					cIndex = i;
				}
			}

			if (cIndex > -1)
			{
				return _actorsInside[cIndex];
			}

			return null;
		}

		/// <summary>
		/// OwnerID - 1 turns the 1-based owner into an agent index. For an unowned nest this gives
		/// -1, so any occupant whose Owner is not -1 makes the nest contested.
		/// </summary>
		public bool IsContested()
		{
			for (int i = 0; i < Slots.Count; ++i)
			{
				ActorHuman actorOutside = Slots[i].GetActorInside();
				ActorHuman actorInside = Slots[i].LinkedSlot.GetActorInside();
				if (actorOutside && actorOutside.Owner != OwnerID - 1 ||
				    actorInside && actorInside.Owner != OwnerID  - 1)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Counts slots that are occupied or cannot be reserved.
		/// </summary>
		public int CountSoldiersInSlotOrReserving()
		{
			int counter = 0;
			for (int i = 0; i < Slots.Count; ++i)
			{
				ActorHuman actorInside = Slots[i].GetActorInside();
				if (actorInside != null ||
				    !Slots[i].CanReserve())
				{
					++counter;
				}
			}

			return counter;
		}

		public int GetCapacity()
		{
			return Slots.Count;
		}

		/// <summary>
		/// Example: upgrade tier 1 with 2 healthy actors gives (2 × 50) × (1 + 2 × 0.25) = 150.
		/// </summary>
		public float GetStrength()
		{
			float tierStrength = (UpgradeTier + 1) * 50f;
			float baseHealthStrength = 0f;
			var symmetry = 1f;
			for (int i = 0; i < Building.Holder.HealthyActorsInsideCount; i++)
			{
				float soldierBonus = 0.25f;
				symmetry += soldierBonus;
			}

			return (tierStrength + baseHealthStrength) * symmetry;
		}

		/// <summary>
		/// This local POIData comes from Building and not from the property set in Awake. Range is
		/// the machine gun's when one is present, otherwise the unit's main weapon, plus the
		/// defender bonus; it is only ever raised here.
		/// </summary>
		protected override void OnEnterRoom(ActorHuman actor)
		{
			base.OnEnterRoom(actor);

			RefreshLOSOwnerData();
			var POIData = Building.GetSideData<ActorSideDataPOI>();
			var job = POIData && POIData.HasMachineGun() ? "machine_gun" : GameData.Units[actor.Job].main_weapon;
			int range = GameData.Weapons[job].range_int;
			LineOfSight.Range = Mathf.Max(range + GameData.Etc.combat_rules.defender_sight_bonus_float, LineOfSight.Range);
			LineOfSight.DisableRenderer();
		}

		/// <summary>
		/// Sight range goes back to 0 only when the last actor leaves.
		/// </summary>
		protected override void OnLeaveRoom(ActorHuman actor)
		{
			base.OnLeaveRoom(actor);

			RefreshLOSOwnerData();
			if (ActorsInsideCount == 0)
			{
				LineOfSight.DisableRenderer();
				LineOfSight.Range = 0f;
			}
		}

		/// <summary>
		/// If no owner is guessed, colour and priority keep their previous values.
		/// </summary>
		private void RefreshLOSOwnerData()
		{
			var ownerData = GuessOwner();
			if (ownerData != null)
			{
				LineOfSight.Color = ownerData.Color;
				LineOfSight.Priority = ownerData.Index;
			}
		}
	}
}
