/*
 * Base behaviour for buildings that hold workers. It tracks which humans are inside the building's
 * holder and keeps a per-worker idle countdown. When a countdown expires, it moves the worker
 * between idle and work slots by ordering a LeaveEnterHolder behaviour. It records pairs of
 * workers inside whose traits conflict, so subclasses can scale energy loss through
 * ShiftTraitConflictModifier. When a shift type is set, it hands out shift indices to the assigned
 * medics or nurses. Subclasses supply Building and IdleTime and drive the countdown by calling
 * IdleWorkersRareUpdate.
 */
using System.Collections.Generic;
using Base;
using FMODUnity;
using UnityEngine;

namespace FieldHospital {
	public abstract class AIBehaviourWorkerBuildingBase : AIBehaviour {
		/// <summary>
		/// Humans inside Building.Holder that pass IsConsideredWorker. Duplicates are blocked on
		/// enter. On a pending load, the list is filled straight from the holder instead.
		/// </summary>
		protected List<ActorHuman> _workersInside = new List<ActorHuman>();
		/// <summary>
		/// Each worker paired with the number of remaining IdleWorkersRareUpdate ticks. GetWorkerID
		/// finds entries by linear search, and RefreshIdleWorker overwrites an existing entry
		/// instead of adding a second one.
		/// </summary>
		private List<KeyValuePair<ActorHuman, int>> _idleWorkers = new List<KeyValuePair<ActorHuman, int>>();
		/// <summary>
		/// Ordered pairs (a, b) recorded when a has a trait conflict with b; the two directions are
		/// stored as separate entries.
		/// </summary>
		private List<KeyValuePair<ActorHuman, ActorHuman>> _conflictingActors = new List<KeyValuePair<ActorHuman, ActorHuman>>();

		protected abstract int IdleTime { get; }
		protected abstract ActorBuilding Building { get; }

		private BuildingShiftType currentBuildingMedicsShiftType;
		private BuildingShiftType currentBuildingNursesShiftType;

		public BuildingShiftType CurrentBuildingMedicsShiftType {
			get => currentBuildingMedicsShiftType;
			// Setting the property, even to the same value, reassigns shift indices for every
			// medic assigned through SetShiftType.
			set => SetShiftType(Building, ref currentBuildingMedicsShiftType, value, "medic");
		}

		public BuildingShiftType CurrentBuildingNursesShiftType {
			get => currentBuildingNursesShiftType;
			set => SetShiftType(Building, ref currentBuildingNursesShiftType, value, "nurse");
		}

		protected abstract void ShiftRareUpdate();

		/**
		 * Indicates if the worker is already assigned to work in this building
		 * (e.g. 'worker_medic' with 'medic' behaviour); false by default
		 */
		protected virtual bool WorkerWithBehaviourCompatible => false;

		/**
		 * Indicates if the worker should be considered idling on holder change;
		 * false by default
		 */
		protected virtual bool ShouldRecalculateIdlingOnHolderChange => false;

		/**
		 * Indicates if the given actor should be considered a worker of this building;
		 * true by default
		 */
		protected virtual bool IsConsideredWorker(ActorHuman human) => true;

		/**
		 * Indicates if the given worker should be idling; true by default
		 */
		protected virtual bool ShouldBeIdling(ActorHuman human) => true;

		/**
		 * Returns the target slot type of the worker, which should be taken into
		 * consideration after IdleTime has passed for particular worker; 
		 * SlotType.Worker by default
		 */
		protected virtual SlotType GetTargetSlotType(ActorHuman human) => SlotType.Worker;

		public int CountWorkers(string job) {
			int result = 0;
			foreach (var worker in _workersInside) {
				if (worker.IsJob(job)) {
					++result;
				}
			}

			return result;
		}

		/// <summary>
		/// Starts at 1 and lets each contributing worker adjust it through ApplyActorsMoraleBonus.
		/// A baseBonus of 1 is kept as is; any other value is flipped, so 0.2 becomes 0.8. Only
		/// workers of the job who are healthy, out of rehab, not on break and on shift contribute.
		/// </summary>
		public float CalculateMoraleBonus(string job, string actorBonus, float baseBonus) {
			float ret = 1;

			if (!Mathf.Approximately(baseBonus, 1f)) {
				baseBonus = 1f - baseBonus;
			}

			foreach (var worker in _workersInside) {
				if (!worker.IsJob(job)
				    || worker.UnhealthyOrInRehab
				    || worker.IsOnBreak) {
					continue;
				}

				var data = worker.GetSideData<ActorSideDataWorker>();
				if (data == null || !data.IsOnShift()) {
					continue;
				}

				PlayerActorsContainer.ApplyActorsMoraleBonus(worker, actorBonus, baseBonus, ref ret);
			}

			return ret;
		}

		protected override bool OnFire() {
			Events.ActorsHolder.OnEnter.Subscribe(Building.Holder, OnActorEnterHolder);
			Events.ActorsHolder.OnLeave.Subscribe(Building.Holder, OnActorLeaveHolder);
			Events.Actors.States.OnAddToBehaviour += OnActorAddToBehaviour;
			Events.Actors.States.OnBecomeIdle += OnActorBecomeIdle;
			Events.Actors.States.OnTraitAdded += OnActorTraitAdded;
			Events.Actors.States.OnTraitRemoved += OnActorTraitRemoved;

			if (WorkerWithBehaviourCompatible) {
				Events.Actors.States.OnBackToBehaviour.Subscribe(this, OnActorBackToBehaviour);
			}

			// During a pending load the holder's current occupants are fetched directly, and each
			// one is given an idle entry and checked for trait conflicts.
			if (GameSave.LoadPending) {
				Building.Holder.FetchAllActorsInside(ref _workersInside);
				for (int i = 0; i < _workersInside.Count; ++i) {
					var worker = _workersInside[i];
					RefreshIdleWorker(worker);
					UpdateEnergyModifiersActorEnter(worker);
				}
			}
			
			return true;
		}

		protected override void OnDispose() {
			Events.ActorsHolder.OnEnter.Unsubscribe(Building.Holder, OnActorEnterHolder);
			Events.ActorsHolder.OnLeave.Unsubscribe(Building.Holder, OnActorLeaveHolder);
			Events.Actors.States.OnAddToBehaviour -= OnActorAddToBehaviour;
			Events.Actors.States.OnBecomeIdle -= OnActorBecomeIdle;
			Events.Actors.States.OnTraitAdded -= OnActorTraitAdded;
			Events.Actors.States.OnTraitRemoved -= OnActorTraitRemoved;

			if (WorkerWithBehaviourCompatible) {
				Events.Actors.States.OnBackToBehaviour.Unsubscribe(this, OnActorBackToBehaviour);
			}
		}

		private void OnActorEnterHolder(ActorHolder holder, ActorHuman human) {
			if (!IsConsideredWorker(human)) {
				return;
			}

			if (_workersInside.Contains(human)) {
				return;
			}

			_workersInside.Add(human);

			// A newly entered worker is queued only if it is idle or, for compatible buildings, is
			// already running this behaviour.
			if (human.IsIdle
			    || (WorkerWithBehaviourCompatible && human.CurrentBehaviour == this)) {
				TryRefreshWorker(human);
			}

			if (ShouldRecalculateIdlingOnHolderChange) {
				TryRefreshAllWorkers();
			}

			UpdateEnergyModifiersActorEnter(human);
		}

		private void OnActorLeaveHolder(ActorHolder holder, ActorHuman human) {
			// A worker leaving this holder as part of a LeaveEnterHolder move back into the same
			// holder is only changing slots, so its idle entry and conflict pairs are kept.
			if (holder == Building.Holder) {
				var lastBehaviour = human.GetCurrentBehaviour<AIBehaviourLeaveEnterHolder>(false);
				if (lastBehaviour != null && lastBehaviour.Holder == holder) {
					return;
				}
			}

			RemoveIdleWorker(human);
			_workersInside.Remove(human);

			if (ShouldRecalculateIdlingOnHolderChange) {
				TryRefreshAllWorkers();
			}

			UpdateEnergyModifiersActorLeave(human);
		}

		private void OnActorTraitAdded(string traitID, Actor actor) {
			if (!(actor is ActorHuman human)) {
				return;
			}

			if (!_workersInside.Contains(human)) {
				return;
			}

			UpdateEnergyModifiersActorEnter(human);
		}

		private void OnActorTraitRemoved(string traitID, Actor actor) {
			if (!(actor is ActorHuman human)) {
				return;
			}

			if (!_workersInside.Contains(human)) {
				return;
			}

			UpdateEnergyModifiersActorLeave(human);
		}

		private void OnActorAddToBehaviour(Actor actor) {
			var human = actor as ActorHuman;
			if (!human) {
				return;
			}

			if (!_workersInside.Contains(human)) {
				return;
			}

			// Ignores LeaveEnterHolder, which is the slot-move order RefreshIdleWorker itself
			// issues, so these moves do not cancel the worker's idle entry.
			if (actor.IsCurrentBehaviour(BehaviourType.LeaveEnterHolder)) {
				return;
			}

			// When the new behaviour is this building's own behaviour, the worker is queued for
			// slot evaluation; any other task removes its idle entry.
			if (WorkerWithBehaviourCompatible && actor.CurrentBehaviour == this) {
				TryRefreshWorker(human);
			} else {
				TryRemoveIdleWorker(human);
			}
		}

		private void OnActorBecomeIdle(Actor actor) {
			TryRefreshWorker(actor as ActorHuman);
		}

		private void OnActorBackToBehaviour(AIBehaviour behaviour, Actor actor) {
			TryRefreshWorker(actor as ActorHuman);
		}

		private void TryRefreshWorker(ActorHuman worker) {
			if (worker == null) {
				return;
			}

			if (!_workersInside.Contains(worker)) {
				return;
			}

			// A worker that already has an entry keeps its running countdown; only workers without
			// one get a fresh entry.
			if (GetWorkerID(worker) > -1) {
				return;
			}

			RefreshIdleWorker(worker);
		}

		private void TryRemoveIdleWorker(ActorHuman worker) {
			if (worker == null) {
				return;
			}

			if (!_workersInside.Contains(worker)) {
				return;
			}

			RemoveIdleWorker(worker);
		}

		/// <summary>
		/// Writes the worker's idle entry, then moves the worker if its slot does not match. The
		/// countdown is IdleTime while the worker should idle; otherwise it is 1, so the next rare
		/// update re-evaluates it. Engineers and workers already holding a LeaveEnterHolder
		/// behaviour are left untouched.
		/// </summary>
		protected void RefreshIdleWorker(ActorHuman worker) {
			if (worker.IsJob("engineer")) {
				return;
			}

			if (worker.HasBehaviourOfType(BehaviourType.LeaveEnterHolder)) {
				return;
			}

			bool shouldBeIdling = ShouldBeIdling(worker);
			var idle = new KeyValuePair<ActorHuman, int>(worker, shouldBeIdling ? IdleTime : 1);
			int id = GetWorkerID(worker);
			if (id == -1) {
				_idleWorkers.Add(idle);
			} else {
				_idleWorkers[id] = idle;
			}

			var player = PlayersManager.GetPlayerAgent(worker.Owner) as PlayerGameAgent;
			var currentSlot = Building.Holder.GetActorsSlot(worker);
			var slotType = shouldBeIdling ? SlotType.Idle : GetTargetSlotType(worker);
			// Slot types are bit flags: a slot matches when it has every bit of the wanted type,
			// even if it also has other bits.
			if (currentSlot && ((currentSlot.Type & slotType) == slotType)) {
				// worker is in correct slot, proceed without leaving / entering holder
				return;
			}

			HolderSlot emptySlot = Building.Holder.FindEmptySlot(
				worker, slotType);
			// With no free slot, or with a room that is not ready, no move is ordered. The entry
			// stays and is retried when its countdown expires again.
			if (emptySlot == null || emptySlot.Room == null || !emptySlot.Room.RoomInitialized) {
				return;
			}

			player.Orders.CreateBehaviour(
				BehaviourType.LeaveEnterHolder,
				worker,
				null,
				Building,
				emptySlot);

			// reserve current slot after orders are created
			if (currentSlot && (currentSlot.Type == GetTargetSlotType(worker))) {
				currentSlot.Reserve(worker);
			}
		}

		protected void RemoveIdleWorker(ActorHuman worker) {
			int id = GetWorkerID(worker);
			if (id > -1) {
				_idleWorkers.RemoveAt(id);
			}
		}

		/// <summary>
		/// Only workers that already have an idle entry are re-evaluated.
		/// </summary>
		protected void TryRefreshAllWorkers() {
			for (int i = 0; i < _workersInside.Count; ++i) {
				if (GetWorkerID(_workersInside[i]) != -1) {
					RefreshIdleWorker(_workersInside[i]);
				}
			}
		}

		/// <summary>
		/// Each tick decrements every countdown. With IdleTime 3 the stored value goes 3, 2, 1, and
		/// on the third tick it reaches 0 and RefreshIdleWorker rewrites the entry in place. A
		/// worker that should no longer idle is refreshed immediately. If RefreshIdleWorker returns
		/// before rewriting the entry, the stored value stays unchanged and is tried again on the
		/// next tick.
		/// </summary>
		protected void IdleWorkersRareUpdate() {
			for (int i = 0; i < _idleWorkers.Count; ++i) {
				int newValue = _idleWorkers[i].Value;

				--newValue;
				if (!ShouldBeIdling(_idleWorkers[i].Key)) {
					// definitely new situation
					newValue = 0;
				}

				if (newValue <= 0) {
					RefreshIdleWorker(_idleWorkers[i].Key);
				} else {
					_idleWorkers[i] = new KeyValuePair<ActorHuman, int>(
						_idleWorkers[i].Key,
						newValue);
				}
			}
		}

		/// <summary>
		/// Checks the worker against every human inside in both directions, adding one pair for
		/// each direction that conflicts.
		/// </summary>
		private void UpdateEnergyModifiersActorEnter(ActorHuman worker) {
			foreach (var h in _workersInside) {
				if (h.HasTraitConflict(worker)) {
					_conflictingActors.Add(new KeyValuePair<ActorHuman, ActorHuman>(
						h, worker));
				}

				if (worker.HasTraitConflict(h)) {
					_conflictingActors.Add(new KeyValuePair<ActorHuman, ActorHuman>(
						worker, h));
				}
			}
		}

		private void UpdateEnergyModifiersActorLeave(ActorHuman actor) {
			// Iterates backwards so RemoveAt does not shift unvisited entries; it drops every pair
			// that has the actor on either side.
			for (int i = _conflictingActors.Count - 1; i >= 0; --i) {
				if (_conflictingActors[i].Key != actor
				    && _conflictingActors[i].Value != actor) {
					continue;
				}

				_conflictingActors.RemoveAt(i);
			}
		}

		/// <summary>
		/// True when the actor is the first member of a pair whose second member is currently on
		/// shift. The second member's worker side data is read without a null check.
		/// </summary>
		private bool IsTraitConflict(ActorHuman actor) {
			foreach (var p in this._conflictingActors) {
				var d = p.Value.GetSideData<ActorSideDataWorker>();
				if (p.Key == actor && d.IsOnShift()) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the configured energy-loss multiplier while a conflicting partner is on shift,
		/// and 1 otherwise.
		/// </summary>
		protected float ShiftTraitConflictModifier(ActorHuman actor) {
			if (IsTraitConflict(actor)) {
				return GameData.Shifts.opposing_traits_mod.enegy_loss_float;
			}

			return 1f;
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container) {
			base.GetCustomSerializationData(container);

			// Shift types are stored as their integer enum values.
			container["CurrentBuildingMedicsShiftType"] = ((int)currentBuildingMedicsShiftType).ToString();
			container["CurrentBuildingNursesShiftType"] = ((int) currentBuildingNursesShiftType).ToString();
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container) {
			base.ApplyCustomSerializationData(container);

			// Missing keys leave the current shift types unchanged.
			if (container.TryGetValue("CurrentBuildingMedicsShiftType", out var medicShiftType)) {
				currentBuildingMedicsShiftType = (BuildingShiftType)int.Parse(medicShiftType);
			}
			if (container.TryGetValue("CurrentBuildingNursesShiftType", out var nurseShiftType)) {
				currentBuildingNursesShiftType = (BuildingShiftType)int.Parse(nurseShiftType);
			}
		}

		private int GetWorkerID(ActorHuman worker) {
			for (int i = 0; i < _idleWorkers.Count; ++i) {
				if (_idleWorkers[i].Key == worker) {
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Stores the new type first, then assigns every actor with worker side data a shift index
		/// based on its position i in the fetched list. The pooled list is returned at the end.
		/// </summary>
		private void SetShiftType(ActorBuilding building, ref BuildingShiftType type, BuildingShiftType value, string job) {
			var player0 = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			var assignedActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

			type = value;
			player0.Actors.GetAllActorsAssignedToBuilding(ref assignedActors, building.Type, job, false);

			for (int i = 0; i < assignedActors.Count; ++i) {
				var actor = assignedActors[i];
				var sideData = actor.GetSideData<ActorSideDataWorker>();
				if (sideData == null) {
					continue;
				}

				var partnerData = actor.GetSideData<ActorSideDataMedicTeam>();
				if (partnerData != null && partnerData.Partner) {
					int shift;
					switch (value) {
						// Partnered actors are numbered by pairs (i / 2), so consecutive entries
						// share a shift. For 12H, i = 0, 1 gives shift 0, i = 2, 3 gives shift 1,
						// and i = 4, 5 gives shift 0 again; for 8H the pairs cycle through shifts
						// 0, 1 and 2. The partner also receives the same shift.
						case BuildingShiftType.Shift12H: shift = ((i / 2) % 2); break;
						case BuildingShiftType.Shift8H: shift = ((i / 2) % 3); break;
						default: shift = 0; break;
					}
					sideData.AssignBuildingShift(type, shift);
					partnerData.Partner.GetSideData<ActorSideDataWorker>().AssignBuildingShift(type, shift);
				} else {
					int shift;
					switch (value) {
						// Unpartnered actors alternate by position: for 12H, i = 0, 1, 2 gives
						// shifts 0, 1, 0; for 8H, i = 0, 1, 2, 3 gives shifts 0, 1, 2, 0. Any
						// other type puts everyone on shift 0.
						case BuildingShiftType.Shift12H: shift = (i % 2); break;
						case BuildingShiftType.Shift8H: shift = (i % 3); break;
						default: shift = 0; break;
					}

					sideData.AssignBuildingShift(type, shift);
				}
			}

			ObjectPool.ReturnToGenericPool(assignedActors);
		}
	}
}
