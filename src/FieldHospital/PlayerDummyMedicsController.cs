/*
 * Runs a scripted crowd of medics for a PlayerMenuDummy. InitializeMedics looks up buildings by
 * name and places new medics at random medic spawns. After that, each Tick gives one idle medic a
 * task chosen by weighted random. The medic and a partner either carry a soldier from a medic
 * spawn to the surgical ward, or carry a newly created soldier from a wounded point to a medic
 * spawn. Otherwise the medic walks to a meeting spot and waits, or just waits. Every Tick first
 * removes soldiers in the ward and cadavers at medic spawns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
	public class PlayerDummyMedicsController : PlayerController<PlayerMenuDummy>
	{
		/// <summary>
		/// Wait bounds in minutes; Random.Range on ints excludes the maximum, so waits run from 10
		/// to 29.
		/// </summary>
		private const int WAIT_MIN = 10;
		private const int WAIT_MAX = 30;

		/// <summary>
		/// Relative odds out of a total of 250, turned into thresholds in ProcessIdleMedic.
		/// </summary>
		private const int MOVE_TO_IDLE_WEIGHT = 200;
		private const int MOVE_TO_WOUNDED_WEIGHT = 20;
		private const int MOVE_TO_HOSPITAL_WEIGHT = 30;

		private List<ActorBuilding> _medicPoints = new List<ActorBuilding>();
		private List<ActorBuilding> _woundedPoints = new List<ActorBuilding>();
		private List<ActorBuilding> _idlePoints = new List<ActorBuilding>();
		private List<ActorHuman> _medics = new List<ActorHuman>();

		public PlayerDummyMedicsController(PlayerMenuDummy player) : base(player)
		{
		}

		public override void Initialize()
		{
		}

		public void InitializeMedics(int count)
		{
			// With zero medics, no buildings are looked up and the lists stay empty.
			if(count == 0)
				return;
			
			Player.Actors.GetAllBuildings(ref _medicPoints, "medic_spawn");
			Player.Actors.GetAllBuildings(ref _woundedPoints, "medic_wounded_spawn");
			Player.Actors.GetAllBuildings(ref _idlePoints, "meeting_spot");

			for(int i = 0; i < count; i++)
			{
				ActorHuman medic = this.Player.Actors.CreateRandomActor("medic_t1", false);
				_medics.Add(medic);

				GetRandomBuildingWithEmptySlot(_medicPoints).Holder.ActorEnter(medic, SlotType.Worker);
			}
		}

		private ActorBuilding GetRandomBuildingWithEmptySlot(List<ActorBuilding> list)
		{
			var _candidates = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			for(int i = 0; i < list.Count; i++)
			{
				ActorBuilding building = list[i];
				// Availability is always checked for the medic job, whichever list is passed in.
				if(building.Holder.GetAvailableSlotsCount("medic", true) > 0)
					_candidates.Add(building);
			}
			// Null when no building in the list has a free slot.
			ActorBuilding result = _candidates.Count > 0 ? _candidates[UnityEngine.Random.Range(0, _candidates.Count)] : null;
			ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(_candidates);
			return result;
		}

		public override void OnEnable()
		{
		}

		public override void OnDisable()
		{
		}

		public override void Dispose()
		{
		}

		public void Tick()
		{
			DespawnNotNeededActors();

			foreach(var medic in _medics)
			{
				// Only the first idle medic in list order is handled per Tick; the others wait for
				// later calls.
				if(medic.IsIdle == true)
				{
					ProcessIdleMedic(medic);
					return;
				}
			}
		}

		private ActorHuman FindPartnerFor(ActorHuman medic)
		{
			foreach(var partner in _medics)
			{
				if(partner == medic)
					continue;
				if(partner.IsIdle == true)
					return partner;
				// A partner that is only waiting is taken over: its behaviours are purged, even if
				// the caller later returns false.
				if(partner.HasBehaviourOfType(BehaviourType.WaitForTime, true) == true)
				{
					partner.PurgeBehaviours();
					return partner;
				}
			}
			return null;
		}

		private void ProcessIdleMedic(ActorHuman medic)
		{
			// With random between 0 and 249, values 0 to 30 try the hospital first, 31 to 50 try
			// the wounded task first, and the rest go straight to idle. For example, 40 becomes 10
			// and then -10, so the wounded task is tried. A failed branch falls through to the
			// next one, and the idle test is always reached because the full total ends up
			// subtracted.
			int weight = MOVE_TO_IDLE_WEIGHT + MOVE_TO_HOSPITAL_WEIGHT + MOVE_TO_WOUNDED_WEIGHT;
			int random = UnityEngine.Random.Range(0, weight);

			if((random -= MOVE_TO_HOSPITAL_WEIGHT) <= 0)
			{
				if(TryMoveToHospital(medic))
					return;
			}
			if((random -= MOVE_TO_WOUNDED_WEIGHT) <= 0)
			{
				if(TryMoveWounded(medic))
					return;
			};
			if((random -= MOVE_TO_IDLE_WEIGHT) <= 0)
			{
				if(TryMoveToIdle(medic) == false)
					ProcessWait(medic);
			};
		}

		private bool TryMoveToHospital(ActorHuman medic)
		{
			ActorHuman partner = FindPartnerFor(medic);
			if(partner == null)
				return false;

			ActorBuilding surgicalRoom = this.Player.Actors.FindBuilding("hospital_surgical_ward");
			// The carry only starts when the ward has a free Patient slot.
			if(surgicalRoom.Holder.GetAvailableSlotsCount(null, true, SlotType.Patient) == 0)
				return false;

			var candidates = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			ActorHuman candidate = null;
			foreach(ActorBuilding spawn in _medicPoints)
			{
				// The list is cleared for each spawn, so the random pick comes from one spawn's
				// soldiers only; the first spawn that has any soldier wins.
				candidates.Clear();
				spawn.Holder.FetchActorsInsideWithJob("soldier", ref candidates, SlotType.Patient);
				if(candidates.Count > 0)
				{
					candidate = candidates[UnityEngine.Random.Range(0, candidates.Count)];
					break;
				}
			}
			ObjectPool.ReturnToGenericPool<List<ActorHuman>>(candidates);

			if(candidate == null)
				return false;

			var actors = ObjectPool.GetFromGenericPool<List<Actor>>();
			actors.Add(medic);
			actors.Add(partner);

			this.Player.Orders.CreateBehaviour(BehaviourType.Carry, actors, candidate, surgicalRoom);
			ObjectPool.ReturnToGenericPool<List<Actor>>(actors);

			return true;
		}

		private bool TryMoveWounded(ActorHuman medic)
		{
			ActorHuman partner = FindPartnerFor(medic);
			if(partner == null)
				return false;

			ActorBuilding wounded = GetRandomBuildingWithEmptySlot(_woundedPoints);
			if(wounded == null)
				return false;
			ActorBuilding medicSpawn = GetRandomBuildingWithEmptySlot(_medicPoints);

			ActorHuman corpse = this.Player.Actors.CreateRandomActor("soldier_t1", true);
			wounded.Holder.ActorEnter(corpse, SlotType.Patient);

			// KillActor(false) is called on one in three of these soldiers, since Range(0, 3)
			// yields 0, 1 or 2.
			if(UnityEngine.Random.Range(0, 3) == 0)
			{
				corpse.KillActor(false);
			}

			var actors = ObjectPool.GetFromGenericPool<List<Actor>>();
			actors.Add(medic);
			actors.Add(partner);

			this.Player.Orders.CreateBehaviour(BehaviourType.Carry, actors, corpse, medicSpawn);
			ObjectPool.ReturnToGenericPool<List<Actor>>(actors);

			return true;
		}

		private bool TryMoveToIdle(ActorHuman medic)
		{
			ActorBuilding idlePoint = GetRandomBuildingWithEmptySlot(_idlePoints);
			if(idlePoint == null)
				return false;

			AIBehaviourWaitForTime behaviour = this.Player.Orders.CreateBehaviour(BehaviourType.WaitForTime, medic) as AIBehaviourWaitForTime;
			behaviour.WaitTimeInMinutes = UnityEngine.Random.Range(WAIT_MIN, WAIT_MAX);

			this.Player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, medic, null, idlePoint);

			return true;
		}

		private void ProcessWait(ActorHuman medic)
		{
			AIBehaviourWaitForTime behaviour = this.Player.Orders.CreateBehaviour(BehaviourType.WaitForTime, medic) as AIBehaviourWaitForTime;
			behaviour.WaitTimeInMinutes = UnityEngine.Random.Range(WAIT_MIN, WAIT_MAX);
		}

		private void DespawnNotNeededActors()
		{
			var lookup = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

			ActorBuilding surgicalRoom = this.Player.Actors.FindBuilding("hospital_surgical_ward");
			// Every soldier in the ward is removed on each Tick, whether alive or not.
			surgicalRoom.Holder.FetchActorsInsideWithJob("soldier", ref lookup, SlotType.Patient);
			foreach(var actor in lookup)
				actor.KillActor(true);
			lookup.Clear();

			foreach(var point in this._medicPoints)
			{
				point.Holder.FetchActorsInsideWithJob("soldier", ref lookup, SlotType.Patient);
                foreach(var actor in lookup)
                {
                    // At medic spawns, only soldiers marked as cadaver are removed; the others
                    // stay as carry candidates for TryMoveToHospital.
                    if(actor.GetParam("cadaver") > 0)
                        actor.KillActor(true);
                }
                lookup.Clear();
			}

			ObjectPool.ReturnToGenericPool<List<ActorHuman>>(lookup);
		}
	}
}
