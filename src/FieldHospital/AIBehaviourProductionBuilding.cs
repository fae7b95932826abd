/*
 * Runs resource production for a building. On fire it creates one CreationInstance for each item
 * whose "related_building" matches the building type, or rebuilds them from pending save data. A
 * loop part that never finishes then calls TickProduction on every update and ShiftRareUpdate on
 * rare updates. Each instance holds its assigned workers, their task slots and a progress value
 * that is -1 before a cycle is paid for, and it adds one unit when progress reaches 1.
 * ApplyCustomSerializationData only stores save data, so restored instances appear only if it runs
 * before OnFire.
 */
using System.Collections.Generic;
using Base;
using FMODUnity;
using UnityEngine;

namespace FieldHospital;

public class AIBehaviourProductionBuilding : AIBehaviour
{
	/// <summary>
	/// Keeps the behaviour running for good, because IsFinished is always false: Update drives
	/// production ticks and RareUpdate drives the waiting-energy drain.
	/// </summary>
	private class Part_CreationLoop : Part<AIBehaviourProductionBuilding>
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
			Behaviour.ShiftRareUpdate();
		}

		public override void Update()
		{
			Behaviour.TickProduction();
		}
	}

	private class CreationInstance : ICommunicateCallback
	{
		/// <summary>
		/// Working and Pending count as "working" for sound cues. GetCreationStateKey maps Idle,
		/// Pending and Resting to the idle HUD key.
		/// </summary>
		public enum WorkState
		{
			Idle,
			Working,
			Pending,
			NoWorker,
			WorkerOnTheWay,
			NoResources,
			WarhouseFull,
			Resting
		}

		/// <summary>
		/// Task target handed to worker task events. Owner is read through TargetRoom, so
		/// TargetRoom must be set before Owner is used.
		/// </summary>
		public class Slot : IWorkerTaskTarget
		{
			public BuildingRoom TargetRoom { get; set; }

			public int Owner => TargetRoom.Owner;

			public ActorHuman Worker { get; set; }
		}

		private BuildingRoom _room;

		private string productionStartSound = "event:/UI/Feedback/Resource_StartProduction";

		private string productionEndSound = "event:/UI/Feedback/Resource_FinishedProduction";

		private WorkState _state;

		public string Resource { get; private set; }


		public List<ActorHuman> Workers { get; }


		private List<Slot> _slots = new List<Slot>();

		/// <summary>
		/// Plays a start cue when moving from a non-working state into Working or Pending. Plays an
		/// end cue when moving from Working or Pending into Idle, NoResources or WarhouseFull.
		/// Pending→Working or Working→NoWorker play nothing.
		/// </summary>
		public WorkState State
		{
			get
			{
				return _state;
			}
			set
			{
				if (_state == value)
				{
					return;
				}
				WorkState previousState = _state;
				bool wasWorking = previousState == WorkState.Working || previousState == WorkState.Pending;
				_state = value;
				if (!wasWorking)
				{
					WorkState newState = value;
					if (newState == WorkState.Working || newState == WorkState.Pending)
					{
						RuntimeManager.PlayOneShot(productionStartSound);
					}
				}
				if (!wasWorking)
				{
					return;
				}
				switch (value)
				{
				case WorkState.Idle:
				case WorkState.NoResources:
				case WorkState.WarhouseFull:
					RuntimeManager.PlayOneShot(productionEndSound);
					break;
				}
			}
		}

		public int WorkersCount => Workers.Count;

		public float Progress { get; private set; }


		public BuildingRoom Room => _room;

		/// <summary>
		/// Looked up on each access from the building's current owner, not cached.
		/// </summary>
		private PlayerGameAgent Player => PlayersManager.GetPlayerAgent(_room.Building.Owner) as PlayerGameAgent;

		/// <summary>
		/// Filled just before Communicate.OnIssue is raised with this instance, so listeners can
		/// read the prompt data from it.
		/// </summary>
		public Base.CallbackParam Param { get; private set; }

		public CreationInstance(string resource, BuildingRoom room, float startProgress = -1f)
		{
			Resource = resource;
			_room = room;
			Workers = new List<ActorHuman>();
			// _state already defaults to Idle, the first enum value, so the setter returns early
			// and no sound plays here.
			State = WorkState.Idle;
			// -1 means no cycle is paid for yet, so the first productive Tick spends the cost.
			// Restored instances pass their saved progress instead.
			Progress = startProgress;
		}

		public void OnCallback(string marker)
		{
		}

		/// <summary>
		/// One production step. CheckWorkState first refreshes State, then the guards below pick
		/// what happens: not started → pay and start, started → advance, full → produce one unit.
		/// </summary>
		public void Tick()
		{
			CheckWorkState();
			if (WorkersCount == 0)
			{
				return;
			}
			WorkState state = State;
			if (state == WorkState.WarhouseFull || state == WorkState.NoResources)
			{
				return;
			}
			WorkState state2 = State;
			// Only Working, Idle and Pending may advance. WorkerOnTheWay and Resting wait here,
			// and NoWorker has already returned above.
			if (state2 != WorkState.Working && state2 != WorkState.Idle && state2 != WorkState.Pending)
			{
				return;
			}
			// Start of a cycle. The cost is spent here, once per unit. CheckWorkState has already
			// switched to NoResources and returned above when the player can't pay.
			if (Progress < 0f)
			{
				Player.Resources.Spend(GetTotalCostOfProduction());
				Progress = 0f;
				State = (CountWorkersOnShift() > 0 ? WorkState.Working : WorkState.WorkerOnTheWay);
				return;
			}
			Progress += GetProgressTick();
			Events.Gameplay.Workers.OnResourceCreationProgress.Invoke(Resource, Progress);
			if (Progress >= 1f)
			{
				Player.Resources[Resource]++;
				Events.Gameplay.Workers.OnResourceCreated.Invoke(Resource, 1);
				// Back to -1, so the next eligible tick pays for and starts the following unit.
				Progress = -1f;
			}
		}

		/// <summary>
		/// Grows the slot list on demand, so any non-negative index is valid. For example,
		/// GetSlot(2) on an empty list creates slots 0, 1 and 2.
		/// </summary>
		public Slot GetSlot(int index)
		{
			while (_slots.Count <= index)
			{
				Slot slot = new Slot
				{
					TargetRoom = _room
				};
				_slots.Add(slot);
			}
			return _slots[index];
		}

		public Slot FindWorkersSlot(ActorHuman worker)
		{
			for (int i = 0; i < _slots.Count; i++)
			{
				if (_slots[i].Worker == worker)
				{
					return _slots[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Checks in this order: no workers → NoWorker. Cap reached → keep the WarhouseFull state
		/// that GetRemainingToCraft just set. Nobody on shift → WorkerOnTheWay. Then it decides by
		/// whether a cycle has started.
		/// </summary>
		public void CheckWorkState()
		{
			if (Workers.Count == 0)
			{
				State = WorkState.NoWorker;
				return;
			}
			if (GetRemainingToCraft() <= 0)
			{
				return;
			}
			if (CountWorkersOnShift() == 0)
			{
				State = WorkState.WorkerOnTheWay;
				return;
			}
			if (Progress < 0f)
			{
				if (!PlayerHasSufficientResources())
				{
					// The communicate issue is raised only on the change into NoResources, not on
					// every tick while resources stay short.
					if (State == WorkState.NoResources)
					{
						return;
					}
					Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.NoRawMaterialsProduction, GameData.Lang[Resource], Resource).Create();
					Base.Events.Generic.Communicate.OnIssue.Invoke(this);
					State = WorkState.NoResources;
				}
				else
				{
					State = WorkState.Idle;
				}
			}
			else
			{
				State = ((Progress >= 0f) ? WorkState.Working : WorkState.Pending);
			}
		}

		/// <summary>
		/// Has a side effect: it sets WarhouseFull when the amount has reached the cap. The result
		/// is truncated; for example, cap 50 and amount 47.5 give 2.
		/// </summary>
		public int GetRemainingToCraft()
		{
			double currentCap = Player.Resources.GetCurrentCap(Resource);
			double currentAmount = Player.Resources[Resource];
			if (currentAmount >= currentCap)
			{
				State = WorkState.WarhouseFull;
			}
			return (int)(currentCap - currentAmount);
		}

		public bool IsUnlocked()
		{
			// Unlocked only when the player's metadata entry for the item's unlock upgrade is
			// exactly 1.
			return Player.Metadata[GameData.Items[Resource].unlock_upgrade] == 1;
		}

		/// <summary>
		/// Puts the worker into the first slot with no worker, creating a new slot if every
		/// existing one is taken.
		/// </summary>
		public void AddWorker(ActorHuman worker)
		{
			Workers.Add(worker);
			int slotIndex = 0;
			while (GetSlot(slotIndex).Worker != null)
			{
				slotIndex++;
			}
			GetSlot(slotIndex).Worker = worker;
		}

		/// <summary>
		/// Removes the first match only. The out slot can be null if no slot holds the worker. Its
		/// Worker is cleared so AddWorker can reuse it.
		/// </summary>
		public bool TryRemoveWorker(ActorHuman actor, out Slot slot)
		{
			for (int i = 0; i < Workers.Count; i++)
			{
				if (Workers[i] == actor)
				{
					Workers.RemoveAt(i);
					slot = FindWorkersSlot(actor);
					if (slot != null)
					{
						slot.Worker = null;
					}
					return true;
				}
			}
			slot = null;
			return false;
		}

		public bool IsWorkerPresent(ActorHuman worker)
		{
			for (int i = 0; i < Workers.Count; i++)
			{
				if (Workers[i] == worker)
				{
					return true;
				}
			}
			return false;
		}

		public void FetchWorkers(ref List<ActorHuman> workers)
		{
			workers.AddRange(Workers);
		}

		public ActorHuman GetWorker(int id)
		{
			return Workers[id];
		}

		/// <summary>
		/// Decodes the item's cost cell and scales it by the combined room and worker modifier.
		/// </summary>
		public Dictionary<string, double> GetTotalCostOfProduction()
		{
			float totalCostModifier = GetTotalCostModifier();
			return PlayerResourcesContainer.DecodeResourceCosts(GameData.Items[Resource].production_cost_cell, totalCostModifier);
		}

		private bool PlayerHasSufficientResources()
		{
			return Player.Resources.HasSufficient(GetTotalCostOfProduction());
		}

		/// <summary>
		/// Fraction of one unit gained this tick: modifier × time delta / (production_time × 60).
		/// With production_time 2 and modifier 1, a unit takes 120 units of TimeFlowDeltaTime. A
		/// debug console cheat multiplies this by 60.
		/// </summary>
		private float GetProgressTick()
		{
			float totalProductionModifier = GetTotalProductionModifier();
			totalProductionModifier *= DayTimeController.TimeFlowDeltaTime / (GameData.Items[Resource].production_time_float * 60f);
			if (DebugConsole.GetCheat("imadedis") > 0)
			{
				totalProductionModifier *= 60f;
			}
			return totalProductionModifier;
		}

		/// <summary>
		/// Multiplies each worker's production_cost_mod, treating 0 as 1, then scales by 1 + the
		/// room's production_cost mod. Example: worker mods 0.9 and 0 with room mod 0.1 give 1.1 ×
		/// 0.9 = 0.99.
		/// </summary>
		private float GetTotalCostModifier()
		{
			PlayersManager.GetPlayerAgent(0);
			float baseModifier = 1f;
			float workersModifier = 1f;
			foreach (ActorHuman worker in Workers)
			{
				float param = worker.GetParam("production_cost_mod");
				workersModifier *= (Mathf.Approximately(param, 0f) ? 1f : param);
			}
			return baseModifier * (1f + Room.GetParamMod("production_cost")) * workersModifier;
		}

		/// <summary>
		/// By default only workers inside the room count (onlyInside = true). With no one counted
		/// the result is 0, so progress stalls.
		/// </summary>
		private float GetTotalProductionModifier(bool countActorsOnTheWay = false)
		{
			int workersOnShift = CountWorkersOnShift(!countActorsOnTheWay);
			if (workersOnShift == 0)
			{
				return 0f;
			}
			float productionModifier = 0f;
			// Sums the speed over the first workersOnShift entries of Workers. A hungry worker
			// with engineer_prod_speed 2 adds 0.5 instead of 1.
			for (int i = 0; i < workersOnShift; i++)
			{
				float workerSpeed = 1f;
				if (Workers[i].HasState("hunger"))
				{
					workerSpeed /= GameData.Etc.hunger_data.engineer_prod_speed_float;
				}
				else if (Workers[i].HasState("starvation"))
				{
					workerSpeed /= GameData.Etc.starvation_data.engineer_prod_speed_float;
				}
				productionModifier += workerSpeed;
			}
			// A positive room production_speed mod lowers this value. Example: sum 1.5, room mod
			// 0.2 and morale 100 give 1.5 × 0.8 × 1 = 1.2.
			productionModifier *= 1f - Room.GetParamMod("production_speed");
			PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			productionModifier *= playerHuman.Metadata.GetMoraleModifier(GameData.Morale.engineers_producing) / 100f;
			return productionModifier;
		}

		public float GetProductionSpeed(bool countActorsOnTheWay = false)
		{
			float baseSpeed = 1f / GameData.Items[Resource].production_time_float;
			float totalProductionModifier = GetTotalProductionModifier(countActorsOnTheWay);
			return baseSpeed * totalProductionModifier;
		}

		/// <summary>
		/// -1 means dispose everyone and also reset progress, which drops the current cycle. Any
		/// other count disposes that many workers from the end of the list and keeps progress.
		/// </summary>
		public void DisposeWorkers(int count = -1)
		{
			if (WorkersCount == 0)
			{
				return;
			}
			if (count == -1)
			{
				Progress = -1f;
				count = WorkersCount;
			}
			int workersCount = WorkersCount;
			for (int workerIndex = workersCount - 1; workerIndex >= workersCount - count; workerIndex--)
			{
				Actor actor = Workers[workerIndex];
				// Clears repeatedly because a worker may have stacked behaviours. It stops only
				// when the actor reports idle.
				while (!actor.IsIdle)
				{
					actor.ClearAndDisposeBehaviour();
				}
			}
		}

		/// <summary>
		/// A worker with no ActorSideDataWorker never counts as on shift.
		/// </summary>
		private int CountWorkersOnShift(bool onlyInside = false)
		{
			int workersOnShift = 0;
			for (int i = 0; i < Workers.Count; i++)
			{
				if (onlyInside && !_room.IsActorInside(Workers[i]))
				{
					continue;
				}
				ActorSideDataWorker sideData = Workers[i].GetSideData<ActorSideDataWorker>();
				if (!(sideData == null) && sideData.IsOnShift())
				{
					workersOnShift++;
				}
			}
			return workersOnShift;
		}
	}

	/// <summary>
	/// JSON save form of the instances. workers stores actor Index values, which OnFire resolves
	/// back through FindActorByIndex.
	/// </summary>
	[System.Serializable]
	public struct CreationInstanceSerializationData
	{
		[System.Serializable]
		public struct Part
		{
			public string resource;

			public float progress;

			public int[] workers;

			public int count;
		}

		public CreationInstanceSerializationData.Part[] instances;
	}

	/// <summary>
	/// Shared by all instances. It is read from GameConsts on first construction and re-read while
	/// it is still 0.
	/// </summary>
	private static int _restartItemCreationTreshold;

	/// <summary>
	/// Default resource for AddWorker calls that pass no resource. It is set by AddWorkerToCreation
	/// and during restore, and otherwise falls back to the first instance.
	/// </summary>
	private string _resourceToCreate;

	/// <summary>
	/// Last value of IsAnyWorking. The room visual is changed only when this flips.
	/// </summary>
	private bool _workedLastFrame;
	private CreationInstance[] _createdResources;

	/// <summary>
	/// Filled by ApplyCustomSerializationData and used and cleared by OnFire.
	/// </summary>
	private CreationInstanceSerializationData _pendingSerializationData;

	private BuildingShiftType currentBuildingShiftType;
	public override BehaviourType Type => BehaviourType.ProductionBuilding;

	public override int ListingPriority => 2000;

	/// <summary>
	/// The building is the first actor of this behaviour, so actors must not be empty when this is
	/// read.
	/// </summary>
	public ActorBuilding Building => actors[0] as ActorBuilding;
	
	public BuildingShiftType CurrentBuildingShiftType
	{
		get
		{
			return this.currentBuildingShiftType;
		}
		// Gathers the actors assigned to each production resource and hands out shift slots by
		// position in that list. 12H alternates 0,1,0,1…, 8H cycles 0,1,2, and any other type uses
		// slot 0. Workers that already have a task assignment are skipped.
		set
		{
			this.currentBuildingShiftType = value;
			
			var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			List<Actor> assignedActors = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
			List<Actor> allAssignedActors = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
			player.Actors.GetAllActorsAssignedToBuilding(ref assignedActors, this.Building.TypeNoTier);
			CreationInstance[] createdResources = this._createdResources;
			for (int i = 0; i < (int)createdResources.Length; i++)
			{
				CreationInstance creationInstance = createdResources[i];
				player.Actors.GetAllActorsAssignedToBuilding(ref assignedActors, creationInstance.Resource);
				allAssignedActors.AddRange(assignedActors);
			}
			for (int j = 0; j < allAssignedActors.Count; j++)
			{
				ActorSideDataWorker shiftType = allAssignedActors[j].GetSideData<ActorSideDataWorker>();
				if (!(shiftType == null) && !shiftType.HasTaskAssignment)
				{
					int shiftSlotIndex = 0;
					ActorSideDataWorker workerSideData = shiftType;
					
					BuildingShiftType assignedShiftType = this.currentBuildingShiftType;
					BuildingShiftType buildingShiftType = this.currentBuildingShiftType;
					if (buildingShiftType == BuildingShiftType.Shift12H)
					{
						shiftSlotIndex = j % 2;
					}
					else if (buildingShiftType == BuildingShiftType.Shift8H)
					{
						shiftSlotIndex = j % 3;
					}
					workerSideData.AssignBuildingShift(assignedShiftType, shiftSlotIndex);
					
					// A medic partner gets the same shift type and slot as the worker, keeping the
					// pair on one shift.
					ActorSideDataMedicTeam medicTeam = allAssignedActors[j].GetSideData<ActorSideDataMedicTeam>();
					if ((medicTeam != null) && medicTeam.Partner != null)
					{
						ActorSideDataWorker partnerSideData = medicTeam.Partner.GetSideData<ActorSideDataWorker>();
						
						assignedShiftType = this.currentBuildingShiftType;
						buildingShiftType =  this.currentBuildingShiftType;
						if (buildingShiftType == BuildingShiftType.Shift12H)
						{
							shiftSlotIndex = j % 2;
						}
						else if (buildingShiftType == BuildingShiftType.Shift8H)
						{
							shiftSlotIndex = j % 3;
						}
						partnerSideData.AssignBuildingShift(assignedShiftType, shiftSlotIndex);
					}
				}
			}
			// Both pooled lists go back to the pool here, so they must not be kept past this
			// setter.
			Base.ObjectPool.ReturnToGenericPool<List<Actor>>(assignedActors);
			Base.ObjectPool.ReturnToGenericPool<List<Actor>>(allAssignedActors);
		}
	}

	public AIBehaviourProductionBuilding()
	{
		if (_restartItemCreationTreshold == 0)
		{
			_restartItemCreationTreshold = GameConsts.Int("restart_item_creation_treshold");
		}
		AddPart(new Part_CreationLoop());
	}

	/// <summary>
	/// The array size comes from the matching items. Restored instances fill it in save order, and
	/// workers are added only after every instance exists, because AddWorker looks instances up by
	/// resource.
	/// </summary>
	protected override bool OnFire()
	{
		List<string> resourceIds = Base.ObjectPool.GetFromGenericPool<List<string>>();
		GameData.Items.GetMatches("related_building", Building.TypeNoTier, ref resourceIds);
		_createdResources = new CreationInstance[resourceIds.Count];
		if (_pendingSerializationData.instances != null && _pendingSerializationData.instances.Length != 0)
		{
			for (int i = 0; i < _pendingSerializationData.instances.Length; i++)
			{
				CreationInstanceSerializationData.Part part = _pendingSerializationData.instances[i];
				_createdResources[i] = new CreationInstance(part.resource, Building.GetRoom(), part.progress);
			}
			PlayerHuman playerAgent = Base.PlayersManager.GetPlayerAgent(Building.Owner) as PlayerHuman;
			for (int j = 0; j < _pendingSerializationData.instances.Length; j++)
			{
				CreationInstanceSerializationData.Part part = _pendingSerializationData.instances[j];
				_resourceToCreate = part.resource;
				for (int k = 0; k < part.workers.Length; k++)
				{
					// Saved indices that no longer resolve to an ActorHuman are dropped without
					// notice.
					if (playerAgent.Actors.FindActorByIndex(part.workers[k]) is ActorHuman worker)
					{
						// fromSerialization skips AddTarget but still routes the worker into a
						// holder slot.
						AddWorker(worker, _resourceToCreate, fromSerialization: true);
					}
				}
			}
		}
		else
		{
			for (int l = 0; l < resourceIds.Count; l++)
			{
				_createdResources[l] = new CreationInstance(resourceIds[l], Building.GetRoom(), -1f);
			}
		}
		_pendingSerializationData = default(CreationInstanceSerializationData);
		Base.ObjectPool.ReturnToGenericPool<List<string>>(resourceIds);
		return true;
	}

	protected override void OnDispose()
	{
	}

	/// <summary>
	/// Registers the worker with the instance, picks a holder slot and orders a LeaveEnterHolder
	/// behaviour to move the worker into the building.
	/// </summary>
	public void AddWorker(ActorHuman worker, string resource = "", bool fromSerialization = false)
	{
		PlayerGameAgent playerGameAgent = Base.PlayersManager.GetPlayerAgent(Building.Owner) as PlayerGameAgent;
		if (string.IsNullOrEmpty(resource))
		{
			resource = _resourceToCreate;
		}
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (!fromSerialization)
		{
			AddTarget(worker);
		}
		creationInstance.AddWorker(worker);
		HolderSlot holderSlot = null;
		if (Building.Holder.IsActorInside(worker))
		{
			holderSlot = Building.Holder.GetActorsSlot(worker);
		}
		else
		{
			holderSlot = Building.Holder.GetActorsReservedSlot(worker);
		}
		// A reserved or occupied slot of a non-worker type is released, and the best empty worker
		// slot is used instead, which may be null.
		if (holderSlot != null && holderSlot.Type != SlotType.Worker)
		{
			holderSlot.Unreserve(worker);
			holderSlot = Building.Holder.FindBestEmptySlot(worker, SlotType.Worker);
		}
		playerGameAgent.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, worker, null, Building, holderSlot);
		if (string.IsNullOrEmpty(_resourceToCreate))
		{
			_resourceToCreate = _createdResources[0].Resource;
		}
	}

	/// <summary>
	/// Removes the worker from the first instance that holds it and reports the freed slot as a
	/// completed "create" task. The room effect is cleared once nothing is working or upgrading.
	/// </summary>
	protected override void OnRemoveTarget(Actor target)
	{
		base.OnRemoveTarget(target);
		// With no actors left there is no Building to update.
		if (actors.Count == 0)
		{
			return;
		}
		if (target is ActorHuman worker)
		{
			for (int i = 0; i < _createdResources.Length; i++)
			{
				if (!_createdResources[i].TryRemoveWorker(worker, out var slot))
				{
					continue;
				}
				if (slot != null)
				{
					Events.Gameplay.Workers.OnTaskCompleted.Invoke(slot, "create", null);
				}
				break;
			}
		}
		if (!IsAnyWorking() && !IsAnyUpgrading())
		{
			Building.SetRoomVisualState(-1, BuildingEffectState.None);
		}
	}

	/// <summary>
	/// Ticks every instance, then updates the room effect only when the any-working flag changes.
	/// While a room upgrade is pending the effect is left alone.
	/// </summary>
	private void TickProduction()
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			_createdResources[i].Tick();
		}
		bool isWorking = IsAnyWorking();
		bool isUpgrading = IsAnyUpgrading();
		if (_workedLastFrame != isWorking)
		{
			_workedLastFrame = isWorking;
			if (!isUpgrading)
			{
				Building.SetRoomVisualState(-1, isWorking ? BuildingEffectState.Working : BuildingEffectState.None);
			}
		}
	}

	/// <summary>
	/// For each instance not in Working, its workers whose current behaviour is this one lose stat
	/// 1. For example, a job_waiting loss of 0.5 with STAT_RESOLUTION 100 removes 50 per rare
	/// update.
	/// </summary>
	private void ShiftRareUpdate()
	{
		CreationInstance[] createdResources = _createdResources;
		foreach (CreationInstance creationInstance in createdResources)
		{
			if (creationInstance.State == CreationInstance.WorkState.Working)
			{
				continue;
			}
			foreach (ActorHuman worker in creationInstance.Workers)
			{
				if (worker.CurrentBehaviour == this)
				{
					worker.ChangeStat(1, -(int)(GameData.Shifts.job_waiting.enegy_loss_float * (float)Actor.STAT_RESOLUTION));
				}
			}
		}
	}

	private bool IsAnyWorking()
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			if (_createdResources[i].State == CreationInstance.WorkState.Working)
			{
				return true;
			}
		}
		return false;
	}

	private bool IsAnyUpgrading()
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			if (_createdResources[i].Room.ConstructionPending)
			{
				return true;
			}
		}
		return false;
	}

	private CreationInstance FindCreationInstance(string resource)
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			if (_createdResources[i].Resource == resource)
			{
				return _createdResources[i];
			}
		}
		return null;
	}

	private CreationInstance FindCreationInstance(ActorHuman worker)
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			if (_createdResources[i].IsWorkerPresent(worker))
			{
				return _createdResources[i];
			}
		}
		return null;
	}

	public float GetCreationProgress(string resource)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance != null)
		{
			return creationInstance.Progress;
		}
		return -1f;
	}

	public int GetCreationWorkersCount(string resource)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance != null)
		{
			return creationInstance.WorkersCount;
		}
		return 0;
	}

	/// <summary>
	/// Capacity is the building parameter named by the resource's slot_name. Resources sharing that
	/// slot name share the capacity: capacity 4 with 1 and 2 workers on two such resources leaves
	/// 1.
	/// </summary>
	public int GetBuildingAvailableSlotsCount(string resource, bool subtractAssigned = true)
	{
		string slot_name = GameData.Items[resource].slot_name;
		int availableSlots = (int)Building.GetParamWithRoomAdditive(slot_name);
		if (subtractAssigned)
		{
			for (int i = 0; i < _createdResources.Length; i++)
			{
				if (GameData.Items[_createdResources[i].Resource].slot_name == slot_name)
				{
					availableSlots -= _createdResources[i].WorkersCount;
				}
			}
		}
		return availableSlots;
	}

	public void FetchWorkersForResource(string resource, ref List<ActorHuman> workers)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance != null)
		{
			creationInstance.FetchWorkers(ref workers);
		}
	}

	/// <summary>
	/// Working maps to "working" rather than a HUD key. A missing instance maps to the idle key.
	/// </summary>
	public string GetCreationStateKey(string resource)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance == null)
		{
			return "HUD_Production_Progress_Idle";
		}
		return creationInstance.State switch
		{
			CreationInstance.WorkState.Working => "working", 
			CreationInstance.WorkState.NoWorker => "HUD_Production_Progress_NoWorker", 
			CreationInstance.WorkState.WorkerOnTheWay => "HUD_Production_Progress_OnTheWay", 
			CreationInstance.WorkState.NoResources => "HUD_Production_Progress_InsufficientResources", 
			CreationInstance.WorkState.WarhouseFull => "HUD_Production_Progress_Cap", 
			_ => "HUD_Production_Progress_Idle", 
		};
	}

	public Dictionary<string, double> GetCreationUsage(string resource)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance != null)
		{
			return creationInstance.GetTotalCostOfProduction();
		}
		return null;
	}

	public float GetCreationSpeed(string resource, bool countActorsOnTheWay = false)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		if (creationInstance != null)
		{
			return creationInstance.GetProductionSpeed(countActorsOnTheWay);
		}
		return 0f;
	}

	/// <summary>
	/// Disposes only the last worker's behaviour. Progress stays because the count is not -1.
	/// </summary>
	public void RemoveWorkerFromCreation(string resource)
	{
		FindCreationInstance(resource).DisposeWorkers(1);
	}

	/// <summary>
	/// Adds no worker directly: it raises OnTaskCreated for the first free slot and remembers the
	/// resource, so a later AddWorker without a resource joins it.
	/// </summary>
	public void AddWorkerToCreation(string resource)
	{
		CreationInstance creationInstance = FindCreationInstance(resource);
		_resourceToCreate = resource;
		int slotIndex = 0;
		while (creationInstance.GetSlot(slotIndex).Worker != null)
		{
			slotIndex++;
		}
		Events.Gameplay.Workers.OnTaskCreated.Invoke(creationInstance.GetSlot(slotIndex), "create", null);
	}

	public string GetResourceBeingCreated(ActorHuman worker)
	{
		CreationInstance creationInstance = FindCreationInstance(worker);
		if (creationInstance != null)
		{
			return creationInstance.Resource;
		}
		return null;
	}

	public bool IsUnlockedForCreation(string resource)
	{
		for (int i = 0; i < _createdResources.Length; i++)
		{
			if (_createdResources[i].Resource == resource)
			{
				return _createdResources[i].IsUnlocked();
			}
		}
		return false;
	}

	/// <summary>
	/// Stores each instance's resource, progress and worker actor indices as JSON, plus the shift
	/// type as its integer value.
	/// </summary>
	protected override void GetCustomSerializationData(Dictionary<string, string> container)
	{
		base.GetCustomSerializationData(container);
		CreationInstanceSerializationData.Part[] parts = new CreationInstanceSerializationData.Part[_createdResources.Length];
		for (int i = 0; i < parts.Length; i++)
		{
			CreationInstanceSerializationData.Part part = default(CreationInstanceSerializationData.Part);
			part.resource = _createdResources[i].Resource;
			part.progress = _createdResources[i].Progress;
			part.workers = new int[_createdResources[i].WorkersCount];
			for (int j = 0; j < part.workers.Length; j++)
			{
				part.workers[j] = _createdResources[i].GetWorker(j).Index;
			}
			parts[i] = part;
		}
		CreationInstanceSerializationData creationInstanceSerializationData = default(CreationInstanceSerializationData);
		creationInstanceSerializationData.instances = parts;
		CreationInstanceSerializationData serializationData = creationInstanceSerializationData;
		container["SerializationData"] = JsonUtility.ToJson(serializationData);
		container["currentShift"] = ((int)CurrentBuildingShiftType).ToString();
	}

	protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
	{
		base.ApplyCustomSerializationData(container);
		// Only stored here. Instances are rebuilt from it in OnFire.
		_pendingSerializationData = (CreationInstanceSerializationData)JsonUtility.FromJson(container["SerializationData"], typeof(CreationInstanceSerializationData));
		if (container.TryGetValue("currentShift", out var shiftText) && int.TryParse(shiftText, out var shiftIndex))
		{
			// Writes the field directly, so the setter's shift reassignment of workers does not
			// run on load.
			currentBuildingShiftType = (BuildingShiftType)shiftIndex;
		}
	}
}
