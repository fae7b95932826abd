/*
 * Manages a human player's workers: it keeps per-job lists of idle actors, and on a refresh it
 * routes them into rest, carrying casualties, building tasks or their home buildings. Event
 * handlers subscribed in the constructor only add actors to or remove them from the idle lists and
 * set refreshQueued. Tick does the real work, once per frame while the game is not paused and a
 * refresh is pending, in a fixed order: ambulances, medics, doctors, engineers, nurses, then
 * soldiers. Worker tasks are created when task events arrive, kept sorted by priority, and handed
 * one worker at a time to compatible idle actors. A looping state machine drives the casualty
 * clearing station ambulances, and its state is mirrored into actor params so it can be rebuilt
 * after a load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Base;
using static Base.GameData;

namespace FieldHospital
{
    /// <summary>
    /// Built once per human player. Dispose must be called to unhook it from the static Events
    /// delegates, which otherwise keep calling its handlers. The ICommunicateCallback hook is
    /// implemented as a no-op.
    /// </summary>
    public class WorkerActorsManager : ICommunicateCallback
    {
        /// <summary>
        /// Owner of every actor handled here. Each event handler first compares actor.Owner with
        /// _player.Index and ignores actors of other players.
        /// </summary>
        private PlayerHuman _player;
        /// <summary>
        /// Idle actors grouped by base job key. Handlers match through
        /// ActorMovable.IsJobCompatible, so tiered jobs land in their base list. ProcessRest,
        /// ProcessWait and the medic steps index these lists directly, so the keys created in the
        /// constructor are required.
        /// </summary>
        private Dictionary<string, List<ActorHuman>> _idleWorkers;
        /// <summary>
        /// Dirty flag raised by most handlers and by every passing game minute. Tick consumes it
        /// and runs the whole processing pass at most once per frame.
        /// </summary>
        private bool refreshQueued;
        /// <summary>
        /// Set during a medic pass when the admission tent has no free patient slot. Reset at the
        /// start of ProcessIdleMedics and reported through one event at the end of that pass.
        /// </summary>
        private bool _admissionOverflow;
        /// <summary>
        /// Same per-pass pattern as _admissionOverflow, but set by CanCarryWoundedToRehab when the
        /// rehab tent has no free patient slot.
        /// </summary>
        private bool _rehabOverflow;

        public CallbackParam Param { get; private set; }
        /// <summary>
        /// Static, so it is shared by every manager instance. RequestSalvoOfHonor sets it, and the
        /// first instance to Tick while unpaused clears it and fires the salvo.
        /// </summary>
        private static bool _queuedSalvo;

        public void OnCallback(string marker)
        {
        }

        /// <summary>
        /// Spatial index of paired idle medics assigned to the admission tent. ProcessCache
        /// rebuilds it each medic pass, and ProcessWoundedByAssignment runs nearest-neighbour
        /// queries on it.
        /// </summary>
        private readonly KDTreeCache<ActorHuman> _idleMedicsAdmission = new KDTreeCache<ActorHuman>(false);
        /// <summary>
        /// Paired idle medics assigned to the casualty clearing station. They serve the trench and
        /// CCS priority range.
        /// </summary>
        private readonly KDTreeCache<ActorHuman> _idleMedicsCCS = new KDTreeCache<ActorHuman>(false);
        /// <summary>
        /// Paired idle medics assigned to the cemetery. They serve the body priorities from the
        /// hospital value onwards.
        /// </summary>
        private readonly KDTreeCache<ActorHuman> _idleMedicsGraveyard = new KDTreeCache<ActorHuman>(false);
        /// <summary>
        /// Enum.GetValues returns the values sorted by their numeric value. Iterating this array
        /// therefore walks the priorities in declaration order, and ProcessWoundedAttentionList
        /// relies on that order.
        /// </summary>
        private readonly MedicPriority[] _medicPriorities = (MedicPriority[])Enum.GetValues(typeof(MedicPriority));
        /// <summary>
        /// Scratch copy of the idle medic list. ProcessCache removes from it every medic whose
        /// partner is not idle too, so only complete pairs reach the trees.
        /// </summary>
        private readonly List<ActorHuman> _woundedTendingMedic = new List<ActorHuman>();
        /// <summary>
        /// Reused result buffer for KD-tree queries. It is cleared before each query and at the end
        /// of the attention pass.
        /// </summary>
        private List<ActorHuman> _queryResult = new List<ActorHuman>(100);
        /// <summary>
        /// Medics already dispatched in the current pass, both partners of each pair. Later
        /// priorities skip them, and the list is cleared when the attention pass ends.
        /// </summary>
        private List<ActorHuman> _activatedMedics = new List<ActorHuman>(100);
        /// <summary>
        /// Doctor indices that already have a patient queued in this pass. IsFirstInOperationLine
        /// uses it to let only one waiting patient per doctor be carried.
        /// </summary>
        private List<int> _alreadyCheckedDoctorsForPatinets = new List<int>(20);

        /// <summary>
        /// Stat index passed to ChangeStat when medics pay the energy cost of a carry.
        /// </summary>
        private const int STAT_ENERGY = 1;

        #region AmbulanceFields
        /// <summary>
        /// Live state of each CCS ambulance. Several transitions also write the numeric state into
        /// the vehicle's "ccs_state" param, and InitAmbulances reads that param back.
        /// </summary>
        private Dictionary<ActorVehicle, AmbulanceState> ambulanceStates;
        /// <summary>
        /// Ambulances in spawn or restore order. CanCarryWoundedToCcsAmbulance returns indices into
        /// this list. It stays null until InitAmbulances runs lazily.
        /// </summary>
        private List<Actor> ccsAmbulances;
        /// <summary>
        /// Entry path towards the station. It is looked up once by name from the Etc config. Its
        /// start must be free before a waiting ambulance advances.
        /// </summary>
        private BezierSpline4PointWide ccsAmbulanceSplineIn;
        private BezierSpline4PointWide ccsAmbulanceSplineOut;

        private ActorBuilding _hospital;

        /// <summary>
        /// The numeric values matter because they are stored as floats in "ccs_state". The shown
        /// transitions write 2 (WaitUntilNotEmpty), 3 (WaitForTime), 4 (MovingThroughEntrySpline)
        /// and back to 2. InitAmbulances skips any vehicle whose stored value is 0 or below.
        /// </summary>
        private enum AmbulanceState
        {
            NoAmbulance,
            WaitUntilHaveSpace,
            WaitUntilNotEmpty,
            WaitForTime,
            MovingThroughEntrySpline,
            WaitingTillEmpty,
            MovingThroughExitSpline
        }
        #endregion

        #region WoundedFields
        /// <summary>
        /// One list per MedicPriority, keyed by the enum's int value. GetWoundedPrioritised fills
        /// the lists, ProcessWoundedAttentionList consumes them, and DisposeAttentionList empties
        /// them on every pass.
        /// </summary>
        private Dictionary<int, List<ActorHuman>> _attentionLists;
        /// <summary>
        /// Declaration order is load-bearing. ProcessWoundedAttentionList sends values up to
        /// MEDIC_PATIENTS_ADMISSION to admission medics, MEDIC_PATIENTS_TRENCH through
        /// MEDIC_BODIES_TRENCH to CCS medics, and the rest to graveyard medics. Inserting or moving
        /// a value shifts these ranges.
        /// </summary>
        private enum MedicPriority
        {
            UNKNOWN,

            MEDIC_WORKER_REST,

            MEDIC_PATIENTS_REHAB,
            MEDIC_PATIENTS_HOSPITAL,
            MEDIC_PATIENTS_ADMISSION_NEAR,
            MEDIC_PATIENTS_ADMISSION,
            MEDIC_PATIENTS_TRENCH,
            MEDIC_PATIENTS_CCS,

            MEDIC_BODIES_TRENCH,
            MEDIC_BODIES_HOSPITAL,
            MEDIC_BODIES_ADMISSION,
            MEDIC_BODIES_VEHICLE,
            MEDIC_BODIES_OTHER,
        }      

        /// <summary>
        /// Result of CanCarryWoundedTo. Callers treat only Available as a go-ahead, and use
        /// NoFreeSlots to raise the overflow flags.
        /// </summary>
        private enum CanCarryOutput
        {
            Available,
            AlreadyInside,
            NoFreeSlots,
            Invalid
        }
        #endregion 

        //Task management
        private List<WorkerTask> _workerTasks;

        /// <summary>
        /// Completed tasks are pushed here, grouped by their Type string, when OnTaskCompleted
        /// retires them.
        /// </summary>
        private Dictionary<string, Stack<WorkerTask>> _workerTasksPool;

        private static ActorHumanEnergyComparer energyComparer = new ActorHumanEnergyComparer();

        /// <summary>
        /// Tag strings used as keys into actor.Priorities when ProcessTaskWork scores a task. Bury
        /// also uses its tag as its Type.
        /// </summary>
        private const string TASK_BUILDING = "building";
        private const string TASK_REPAIRING = "repairing";
        private const string TASK_BURYING = "bury";
        private const string TASK_IDENTIFY = "identify";

        /// <summary>
        /// A unit of work on an IWorkerTaskTarget. It holds its workers and lets subclasses turn an
        /// assignment into concrete behaviours through the On* hooks. CompareTo orders tasks by
        /// descending GetPriority, so List.Sort puts the most urgent first.
        /// </summary>
        public abstract class WorkerTask : IComparable
        {
            private const int BASE_PRIORITY = 1;

            protected PlayerGameAgent player;
            /// <summary>
            /// Must match the strings switched on in CreateTask and compared in FindTask. An empty
            /// string matches neither.
            /// </summary>
            public virtual string Type { get { return ""; } }
            public virtual string PriorityTag { get { return ""; } }
            public string TaskKey { get; private set; }

            public IWorkerTaskTarget Target { get; private set; }
            /// <summary>
            /// Valid only after AssignTarget. CreateTask calls AssignTarget right after
            /// construction, before the task is listed.
            /// </summary>
            public BuildingRoom Room { get { return Target.TargetRoom; } }
            public ActorHuman MainWorker { get; private set; }
            public List<ActorHuman> Workers { get; private set; }

            public WorkerTask(PlayerGameAgent player, string taskKey)
            { 
                this.player = player;
                TaskKey = taskKey;
                Workers = new List<ActorHuman>(4);
            }

            public void AssignTarget(IWorkerTaskTarget target)
            {
                Target = target;
            }

            /// <summary>
            /// Default rule: any engineer qualifies. Subclasses narrow this rule or replace it.
            /// </summary>
            public virtual bool IsWorkerCompatible(ActorHuman human)
            {
                if(human.IsJob("engineer"))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Outside a save load, it strips behaviours until the worker is idle, so the hook
            /// starts from an empty stack. A worker already in the list is ignored. onlyList
            /// records the worker without issuing orders. A completely exhausted worker is listed
            /// but gets no orders until CheckAssignOfActor calls ReturnWorkerFromBreak.
            /// </summary>
            public void AssignWorker(ActorHuman human, bool onlyList = false)
            {
                // While a save is loading, behaviour stacks are left as they are rather than
                // cleared.
                if (!GameSave.LoadPending)
                {
                    while (human.IsIdle == false)
                    {
                        human.ClearAndDisposeBehaviour();
                    }
                }
                
                if (!Workers.Contains(human))
                {
                    Workers.Add(human);                    
                    if (onlyList == false)
                    {
                        if (!human.HasState("completely_exhausted"))
                        {
							OnWorkerAssigned(human);
                        }
                    }
                }
            }

            /// <summary>
            /// Only acts on a listed worker. It idles the worker first, then lets the subclass
            /// release the behaviours and slots the worker held for this task.
            /// </summary>
            public void RemoveWorker(ActorHuman human)
            {
                if (Workers.Contains(human))
                {
                    Workers.Remove(human);
                    while (human.IsIdle == false)
                    {
                        human.ClearAndDisposeBehaviour();
                    }
                    OnWorkerRemoved(human);
                }
            }

            /// <summary>
            /// Reruns only the assignment hook. The worker list and the current behaviour stack
            /// stay untouched, and the worker is expected to already be listed.
            /// </summary>
            public void ReturnWorkerFromBreak(ActorHuman human)
            {
                OnWorkerAssigned(human);
            }

            protected abstract void OnWorkerAssigned(ActorHuman worker);
            protected abstract void OnWorkerRemoved(ActorHuman worker);

            public void Start()
            {
                OnStart();
            }

            /// <summary>
            /// OnFinish runs before the list is cleared, so subclasses can still walk the workers
            /// while tearing down.
            /// </summary>
            public void Finish()
            {
                OnFinish();
                Workers.Clear();
            }

            protected abstract void OnStart();
            protected abstract void OnFinish();

            public virtual int GetPriority() { return BASE_PRIORITY;  }

            /// <summary>
            /// A null or non-task argument yields 1. Otherwise a higher priority yields -1.
            /// Example: priorities 3 and 1 give a difference of 2 and return -1, so the priority-3
            /// task sorts ahead.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj == null)
                {
                    return 1;
                }

                WorkerTask targetTask = obj as WorkerTask;
                if (targetTask == null)
                {
                    return 1;
                }

                float priorityComparison = GetPriority() - targetTask.GetPriority();
                if (priorityComparison > 0)
                {
                    return -1;
                }
                else if (priorityComparison < 0)
                {
                    return 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Engineering tasks accept only engineers whose worker side data is assigned to the
        /// engineering depot.
        /// </summary>
        private abstract class WorkerTaskEngineering : WorkerTask
        {
            public WorkerTaskEngineering(PlayerGameAgent player, string key) : base(player, key) { }

            public override bool IsWorkerCompatible(ActorHuman human)
            {
                return base.IsWorkerCompatible(human) && human.GetSideData<ActorSideDataWorker>().AssignedBuildingType == "engineering_depot";
            }
        }

        /// <summary>
        /// All upgrade workers on one room share a single AIBehaviourUpgradeRoom. The first worker
        /// creates it and later ones join it. Each worker is then walked to a Repair slot of the
        /// room.
        /// </summary>
        private class WorkerTaskUpgrade : WorkerTaskEngineering
        {
            public override string Type
            {
                get
                {
                    return "upgrade";
                }
            }

            public override string PriorityTag
            {
                get
                {
                    return TASK_BUILDING;
                }
            }

            public WorkerTaskUpgrade(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                AIBehaviourUpgradeRoom behaviour = null;

                // Finds a teammate already running the shared upgrade behaviour, so the new worker
                // joins it instead of starting a second one.
                foreach (var worker in Workers)
                {
                    behaviour = worker.GetCurrentBehaviour<AIBehaviourUpgradeRoom>(true);
                    if (behaviour != null)
                    {
                        break;
                    }
                }

                if (behaviour != null)
                {
                    behaviour.AddActor(human);
                }
                else
                {
                    // The pooled lists only carry arguments into CreateBehaviour and go back to
                    // the pool right after the call.
                    List<Actor> workers = ObjectPool.GetFromGenericPool<List<Actor>>();
                    List<Actor> buildings = ObjectPool.GetFromGenericPool<List<Actor>>();
                    List<object> parameters = ObjectPool.GetFromGenericPool<List<object>>();

                    workers.Add(human);
                    buildings.Add(Room.Building);
                    parameters.Add(Room);
                    parameters.Add(TaskKey);

                    player.Orders.CreateBehaviour(BehaviourType.UpgradeRoom, workers, null, buildings, parameters);

                    ObjectPool.ReturnToGenericPool<List<Actor>>(workers);
                    ObjectPool.ReturnToGenericPool<List<Actor>>(buildings);
                    ObjectPool.ReturnToGenericPool<List<object>>(parameters);
                }

                // An actor inside the building uses its occupied slot. An actor outside uses
                // whatever slot it has reserved.
                HolderSlot slotToWork = null;

                if (Room.Building.Holder.IsActorInside(human))
                {
                    slotToWork = Room.Building.Holder.GetActorsSlot(human);
                }
                else
                {
                    slotToWork = Room.Building.Holder.GetActorsReservedSlot(human);
                }

                human.ClearPreviousBehaviours();

                // The current slot is kept only if it is a Repair slot in this room's building.
                // Otherwise its reservation is dropped and the best empty Repair slot in this room
                // is used. The move order below is issued either way.
                if (slotToWork == null || (slotToWork != null && (slotToWork.Room.BuildingID != Room.BuildingID || slotToWork.Type != SlotType.Repair)))
                {
                    if (slotToWork != null)
                    {
                        slotToWork.Unreserve(human);
                    }

                    slotToWork = Room.Building.Holder.FindBestEmptySlot(human, SlotType.Repair, false, false, Room);
                }

                player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, Room.Building, slotToWork);
            }

            /// <summary>
            /// Detaches the worker from the shared upgrade behaviour and frees any slot it still
            /// holds a reservation on.
            /// </summary>
            protected override void OnWorkerRemoved(ActorHuman human)
            {
                AIBehaviourUpgradeRoom behaviour = human.GetCurrentBehaviour<AIBehaviourUpgradeRoom>(true);
                if (behaviour != null)
                {
                    behaviour.RemoveActor(human, true);
                }

                HolderSlot slotReserved = Room.Building.Holder.GetActorsReservedSlot(human);
                if (slotReserved != null)
                {
                    slotReserved.Unreserve(human);
                }
            }

            protected override void OnStart()
            {
                
            }

            /// <summary>
            /// Only workers no longer usable here lose their behaviours: non-engineers, actors
            /// without worker side data, or actors assigned to staff lodging. OnTaskCompleted
            /// reassigns this task's engineers to staff_lodging just before calling Finish, so
            /// those engineers are idled too.
            /// </summary>
            protected override void OnFinish()
            {
                foreach (var worker in Workers)
                {
                    if (worker == null)
                    {
                        continue;
                    }

                    ActorSideDataWorker sideData = worker.GetSideData<ActorSideDataWorker>();

                    bool unasigned = !worker.IsJob("engineer") || sideData == null || sideData.AssignedBuildingType == "staff_lodging";
                    // The unasigned flag never changes inside the loop, so this simply pops
                    // behaviours until the worker is idle.
                    while (!worker.IsIdle && unasigned)
                    {
                        worker.ClearAndDisposeBehaviour();
                    }
                }
            }
        }

        /// <summary>
        /// Same sharing scheme as WorkerTaskUpgrade, built around AIBehaviourConstructRoom.
        /// </summary>
        private class WorkerTaskConstruct : WorkerTaskEngineering
        {
            public override string Type
            {
                get
                {
                    return "construct";
                }
            }

            public override string PriorityTag
            {
                get
                {
                    return TASK_BUILDING;
                }
            }

            public WorkerTaskConstruct(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                AIBehaviourConstructRoom behaviour = null;

                foreach (var worker in Workers)
                {
                    behaviour = worker.GetCurrentBehaviour<AIBehaviourConstructRoom>(true);
                    if (behaviour != null)
                    {
                        break;
                    }
                }

                if (behaviour != null)
                {
                    behaviour.AddActor(human);
                }
                else
                {
                    List<Actor> workers = ObjectPool.GetFromGenericPool<List<Actor>>();
                    List<Actor> buildings = ObjectPool.GetFromGenericPool<List<Actor>>();
                    List<object> parameters = ObjectPool.GetFromGenericPool<List<object>>();

                    workers.Add(human);
                    buildings.Add(Room.Building);
                    parameters.Add(Room);
                    parameters.Add(TaskKey);

                    player.Orders.CreateBehaviour(BehaviourType.ConstructRoom, workers, null, buildings, parameters);

                    ObjectPool.ReturnToGenericPool<List<Actor>>(workers);
                    ObjectPool.ReturnToGenericPool<List<Actor>>(buildings);
                    ObjectPool.ReturnToGenericPool<List<object>>(parameters);
                }

                HolderSlot slotToWork = null;

                if (Room.Building.Holder.IsActorInside(human))
                {
                    slotToWork = Room.Building.Holder.GetActorsSlot(human);
                }
                else
                {
                    slotToWork = Room.Building.Holder.GetActorsReservedSlot(human);
                }

                human.ClearPreviousBehaviours();

                // Unlike the upgrade task, the move order is issued only when the slot had to be
                // replaced. A worker already holding a matching Repair slot just keeps its current
                // stack.
                if (slotToWork == null || (slotToWork != null && (slotToWork.Room.BuildingID != Room.BuildingID || slotToWork.Type != SlotType.Repair)))
                {
                    if (slotToWork != null)
                    {
                        slotToWork.Unreserve(human);
                    }

                    slotToWork = Room.Building.Holder.FindBestEmptySlot(human, SlotType.Repair, false, false, Room);

                    player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, Room.Building, slotToWork);
                }
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                AIBehaviourUpgradeRoom behaviour = human.GetCurrentBehaviour<AIBehaviourUpgradeRoom>(true);

                if (behaviour != null)
                {
                    behaviour.RemoveActor(human, true);
                }

                // Frees the reservation so another worker can claim the slot.
                HolderSlot slotReserved = Room.Building.Holder.GetActorsReservedSlot(human);

                if(slotReserved != null)
                {
                    slotReserved.Unreserve(human);
                }
            }

            protected override void OnStart()
            {

            }

            /// <summary>
            /// Every listed worker is stripped to idle when construction ends, whatever its
            /// assignment.
            /// </summary>
            protected override void OnFinish()
            {
                foreach (ActorHuman worker in Workers)
                {
                    if (worker == null)
                    {
                        continue;
                    }

                    while (worker.IsIdle == false)
                    {
                        worker.ClearAndDisposeBehaviour();
                    }
                }
            }
        }

        /// <summary>
        /// Assigns the worker to the building's type, registers the worker as a side target of the
        /// building's current behaviour, and walks the worker into the building with no specific
        /// slot.
        /// </summary>
        private class WorkerTaskConstructBuilding : WorkerTaskEngineering
        {
            public override string Type
            {
                get
                {
                    return "constructBuilding";
                }
            }

            public override string PriorityTag
            {
                get
                {
                    return TASK_BUILDING;
                }
            }

            public WorkerTaskConstructBuilding(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                human.GetSideData<ActorSideDataWorker>().AssignBuilding(Room.Building.Type);
                Room.Building.CurrentBehaviour.AddSideTarget(human);
                player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, Room.Building, null);
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                // Clears the building assignment set in OnWorkerAssigned.
                human.GetSideData<ActorSideDataWorker>().AssignBuilding(null);
            }

            protected override void OnStart()
            {
                
            }

            protected override void OnFinish()
            {
                
            }
        }

        /// <summary>
        /// Each assigned worker gets its own Repair behaviour on the room. The repair start event
        /// fires once per assignment, not once per task.
        /// </summary>
        private class WorkerTaskRepairBuilding : WorkerTaskEngineering
        {
            public override string Type
            {
                get
                {
                    return "repair";
                }
            }

            public override string PriorityTag
            {
                get
                {
                    return TASK_REPAIRING;
                }
            }

            public WorkerTaskRepairBuilding(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                ActorSideDataWorker sideData = human.GetSideData<ActorSideDataWorker>();
                sideData.AssignBuilding(Room.Building.Type);
                // Flags the worker's side data as being on a repair job in addition to the
                // building assignment.
                sideData.RepairTask = true;
                player.Orders.CreateBehaviour(BehaviourType.Repair, human, null, null, Room);
                Events.Building.Repair.OnStart.Invoke(Room.Building);
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                human.GetSideData<ActorSideDataWorker>().AssignBuilding(null);
            }

            protected override void OnStart()
            {
                
            }

            protected override void OnFinish()
            {
                
            }
        }

        /// <summary>
        /// Accepts any engineer through the base rule. Assignment hands the worker to the
        /// production behaviour running in the room's building.
        /// </summary>
        private class WorkerTaskCreateItem : WorkerTask
        {
            public override string Type
            {
                get
                {
                    return "create";
                }
            }

            /// <summary>
            /// Null when the building's current behaviour is not a production behaviour.
            /// </summary>
            private AIBehaviourProductionBuilding behaviour
            {
                get
                {
                    return Room.Building.CurrentBehaviour as AIBehaviourProductionBuilding;
                }
            }

            public WorkerTaskCreateItem(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                behaviour.AddWorker(human, "", false);
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                human.GetSideData<ActorSideDataWorker>().AssignBuilding(null);
            }

            protected override void OnStart()
            {
                
            }

            protected override void OnFinish()
            {
                
            }
        }

        /// <summary>
        /// Accepts medics assigned to the cemetery. All its hooks are empty, so an assignment only
        /// records the worker in the list.
        /// </summary>
        private class WorkerTaskBury : WorkerTask
        {
            public override string Type { get { return TASK_BURYING; } }
            public override string PriorityTag { get { return TASK_BURYING; } }

            private AIBehaviourGraveyardLoop behaviour
            {
                get
                {
                    return Room.Building.CurrentBehaviour as AIBehaviourGraveyardLoop;
                }
            }

            public WorkerTaskBury(PlayerGameAgent player, string key) : base(player, key) { }

            public override bool IsWorkerCompatible(ActorHuman human)
            {
                return human.IsJob("medic") && human.GetSideData<ActorSideDataWorker>().AssignedBuildingType == "cemetery";
            }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                
            }

            protected override void OnStart()
            {
                
            }

            protected override void OnFinish()
            {
                
            }
        }

        /// <summary>
        /// Accepts nurses. The task target is the wounded actor itself, and it is passed as the
        /// behaviour's target.
        /// </summary>
        private class WorkerTaskIdentifyWounded : WorkerTask
        {
            public override string Type { get { return "identifyWound"; } }
            public override string PriorityTag { get { return TASK_IDENTIFY; } }
            public WorkerTaskIdentifyWounded(PlayerGameAgent player, string key) : base(player, key) { }

            protected override void OnWorkerAssigned(ActorHuman human)
            {
                player.Orders.CreateBehaviour(BehaviourType.IdentifyWounded, human, Target as ActorHuman);
            }

            public override bool IsWorkerCompatible(ActorHuman human)
            {
                return human.IsJob("nurse");
            }

            protected override void OnWorkerRemoved(ActorHuman human)
            {
                
            }

            protected override void OnStart()
            {
                
            }

            protected override void OnFinish()
            {
                
            }
        }

        #region BasicSetup
        /// <summary>
        /// Creates one idle list per job key and subscribes every handler. The soldier event is
        /// hooked through InitializeSoldiers. Dispose must undo each subscription.
        /// </summary>
        public WorkerActorsManager(PlayerHuman player)
        {
            _player = player;

            // These seven keys are the only ones ever present. ProcessRest, ProcessWait and
            // FireUnit index the dictionary directly, so any other job key would throw
            // KeyNotFoundException.
            _idleWorkers = new Dictionary<string, List<ActorHuman>>(5);
            _idleWorkers["medic"] = new List<ActorHuman>(100);
            _idleWorkers["doctor"] = new List<ActorHuman>(100);
            _idleWorkers["engineer"] = new List<ActorHuman>(100);
            _idleWorkers["nurse"] = new List<ActorHuman>(100);
            _idleWorkers["soldier"] = new List<ActorHuman>(100);
            _idleWorkers["scout"] = new List<ActorHuman>(100);
            _idleWorkers["scout_member"] = new List<ActorHuman>(100);

            _workerTasks = new List<WorkerTask>(100);
            _workerTasksPool = new Dictionary<string, Stack<WorkerTask>>(100);

            Events.Actors.States.OnOwnerChange += OnOwnerChange;
            Events.Actors.States.OnDeath += OnActorDeath;
            Events.Actors.States.OnBecomeIdle += OnActorIdle;
            Events.Actors.States.OnAddToBehaviour += OnActorAddBehaviour;
            Events.Actors.States.OnStatesChanged += OnActorStateChange;
            Events.Gameplay.Time.OnMinutePass += OnTimePass;
            Events.Player.Controls.OnAIBehaviourCreated += OnBehaviourCreated;

            // Wounded list changes, task lifecycle events and finished upgrades (for ambulance
            // spawns) are hooked here too.
            Events.Gameplay.Wounded.OnListRefresh += ForceRefresh;
            Events.Gameplay.Workers.OnTaskCreated += OnTaskCreated;
            Events.Gameplay.Workers.OnWorkerAssignedToTask += OnWorkerAssignedToTask;
            Events.Gameplay.Workers.OnWorkerRemoveFromTask += OnWorkerRemoveFromTask;
            Events.Gameplay.Workers.OnTaskCompleted += OnTaskCompleted;
            Events.Building.Upgrade.OnFinish += OnUpgradeFinished;

            // Entering a holder is where shift trait effects fire; see CheckActorShift.
            Events.Actors.States.OnAssignToBuilding += OnAssingToBuilding;
            Events.ActorsHolder.OnEnter += CheckActorShift;

            InitializeSoldiers();
        }

        /// <summary>
        /// Unsubscribes the same handlers the constructor added, so the static events stop
        /// referencing this instance.
        /// </summary>
        public void Dispose()
        {
            _idleWorkers = null;

            Events.Actors.States.OnOwnerChange -= OnOwnerChange;
            Events.Actors.States.OnDeath -= OnActorDeath;
            Events.Actors.States.OnBecomeIdle -= OnActorIdle;
            Events.Actors.States.OnAddToBehaviour -= OnActorAddBehaviour;
            Events.Actors.States.OnStatesChanged -= OnActorStateChange;
            Events.Gameplay.Time.OnMinutePass -= OnTimePass;
            Events.Player.Controls.OnAIBehaviourCreated -= OnBehaviourCreated;

            Events.Gameplay.Wounded.OnListRefresh -= ForceRefresh;
            Events.Gameplay.Workers.OnTaskCreated -= OnTaskCreated;
            Events.Gameplay.Workers.OnWorkerAssignedToTask -= OnWorkerAssignedToTask;
            Events.Gameplay.Workers.OnWorkerRemoveFromTask -= OnWorkerRemoveFromTask;
            Events.Gameplay.Workers.OnTaskCompleted -= OnTaskCompleted;
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinished;

            Events.Actors.States.OnAssignToBuilding -= OnAssingToBuilding;
            Events.ActorsHolder.OnEnter -= CheckActorShift;

            DisposeSoldiers();
        }

        /// <summary>
        /// Skipped while the time scale is effectively zero, so nothing is dispatched while paused.
        /// A queued refresh then runs the full pass in a fixed order.
        /// </summary>
        public void Tick()
        {
            if (Mathf.Approximately(Time.timeScale, 0f))
            {
                return;
            }

            // The flag is cleared only after the whole pass, so refresh requests raised by events
            // during the pass are absorbed into it rather than causing another pass.
            if (refreshQueued == true)
            {
				ProcessIdleAmbulance();
				ProcessIdleMedics();
				ProcessIdleDoctors();
				ProcessIdleEngineers();
				ProcessIdleNurses();
				ProcessIdleSoldiers();
				refreshQueued = false;
            }

            // Handled even when no refresh is queued, so a requested salvo fires on the next
            // unpaused frame.
            if (_queuedSalvo)
            {
                // the barracks' soldiers fire the requested salvo of honour
                _queuedSalvo = false;
                List<ActorHuman> soldiers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                // With no barracks, the null-conditional skips the fetch and the empty list fires
                // nothing. Each soldier inside with the soldier job first equips the shooting
                // holder and then shoots.
                _player.Actors.FindBuilding("barracks")?.Holder.FetchActorsInsideWithJob("soldier", ref soldiers, SlotType.Worker, false);
                foreach (ActorHuman soldier in soldiers)
                {
                    Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.shootingHolder);
                    Events.Actors.Equipment.OnWeaponShot.Invoke(soldier, null);
                }
                ObjectPool.ReturnToGenericPool(soldiers);
            }
        }
        #endregion

        #region Queuing
        private void ForceRefresh()
        {
            refreshQueued = true;
        }

        /// <summary>
        /// Runs when an actor enters a holder. Loads, civilians, holders without a building, and
        /// staff lodging are ignored. A zero timestamp starts a shift at once. Otherwise an
        /// on-shift worker starts a new shift once more than 12 whole hours have passed.
        /// </summary>
        private void CheckActorShift(ActorHolder holder, ActorHuman actor)
        {
            if(GameSave.LoadPending)
            {
                return;
            }
            
            if(actor.JobNoTier == "civilian" || holder.Building == null || holder.Building.TypeNoTier == "staff_lodging")
            {
                return;
            }
            if(actor.ConsideredCivilian)
            {
                return;
            }
            // Timestamp of the last shift start, in DayTimeController.FullDate units. The division
            // by 60 below turns the difference into hours.
            int lastShiftDate = (int)actor.GetParam("LastShiftTraitEffectTime");
            if(lastShiftDate == 0)
            {
                OnStartNewShift(actor);
                return;
            }

            int currentTime = DayTimeController.FullDate;
            // Integer division floors. Example: last 600 and now 1380 give 780/60 = 13, which
            // passes the test. Now 1379 gives 779/60 = 12, which does not.
            int hoursDelta = (currentTime - lastShiftDate) / 60;
            if(12 < hoursDelta)
            {
                ActorSideDataWorker worker = actor.GetSideData<ActorSideDataWorker>();
                if(!worker)
                {
                    return;
                }
                if(worker.IsOnShift())
                {
                    OnStartNewShift(actor);
                }
            }
        }

        /// <summary>
        /// The timestamp is written first, so the 12-hour gap is counted from this entry. Stealing
        /// and morale trait effects are applied after it.
        /// </summary>
        private void OnStartNewShift(ActorHuman actor)
        {
            actor.SetParamModifier("LastShiftTraitEffectTime", DayTimeController.FullDate);
            TryStealResources(actor);
            TryChangeGlobalMorale(actor);
        }

        /// <summary>
        /// A nonzero steal-all chance rolls all five resources against that one chance and never
        /// leads to a skipped shift. Otherwise each resource rolls its own chance, and any success
        /// gives TrySkipShift a chance to act.
        /// </summary>
        private void TryStealResources(ActorHuman actor)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            bool stealHappened = false;
            if (!Mathf.Approximately(actor.GetParam("shift_chance_steal_all"), 0f))
            {
                actor.TryReduceResources(player, "shift_chance_steal_all", "food", "min_steal_food", "max_steal_food");
                actor.TryReduceResources(player, "shift_chance_steal_all", "alcohol", "min_steal_alcohol", "max_steal_alcohol");

                actor.TryReduceResources(player, "shift_chance_steal_all", "physical_medicine", "min_steal_redMed", "max_steal_redMed");
                actor.TryReduceResources(player, "shift_chance_steal_all", "chemical_medicine", "min_steal_greenMed", "max_steal_greenMed");
                actor.TryReduceResources(player, "shift_chance_steal_all", "psychological_medicine", "min_steal_blueMed", "max_steal_blueMed");
            }
            else
            {
                if (actor.TryReduceResources(player, "shift_chance_steal_food", "food", "min_steal_food", "max_steal_food"))
                {
                    stealHappened = true;
                }
                if (actor.TryReduceResources(player, "shift_chance_steal_alcohol", "alcohol", "min_steal_alcohol", "max_steal_alcohol"))
                {
                    stealHappened = true;
                }
                if (actor.TryReduceResources(player, "shift_chance_steal_redMed", "physical_medicine", "min_steal_redMed", "max_steal_redMed"))
                {
                    stealHappened = true;
                }
                if (actor.TryReduceResources(player, "shift_chance_steal_greenMed", "chemical_medicine", "min_steal_greenMed", "max_steal_greenMed"))
                {
                    stealHappened = true;
                }
                if (actor.TryReduceResources(player, "shift_chance_steal_blueMed", "psychological_medicine", "min_steal_blueMed", "max_steal_blueMed"))
                {
                    stealHappened = true;
                }

                if(stealHappened)
                {
                    TrySkipShift(actor);
                }
            }
        }

        /// <summary>
        /// The morale change is proportional to current global morale. Example: morale 50, increase
        /// 0.1 and decrease 0.04 give RoundToInt(50 × 0.06) = 3, so morale goes up by 3. A morale
        /// of 0 returns early.
        /// </summary>
        private void TryChangeGlobalMorale(ActorHuman actor)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            int globalMorale = player.Metadata["globalMorale"];
            if(globalMorale == 0)
            {
                return;
            }

            float increase = actor.GetParam("shift_increase_morale");
            float decrease = actor.GetParam("shift_decrease_morale");
            int result = Mathf.RoundToInt(globalMorale * (increase - decrease));
            if(result != 0)
            {
                player.Metadata["globalMorale"] += result;
            }
        }

        /// <summary>
        /// Nothing happens at a zero chance. Otherwise the shift is skipped when the roll falls
        /// below the chance. Example: chance 0.3 and roll 0.25 go on to ClearStates, while roll 0.5
        /// returns.
        /// </summary>
        private void TrySkipShift(ActorHuman actor)
        {
            float skipChance = actor.GetParam("shift_chance_skip");
            if (Mathf.Approximately(skipChance, 0f))
            {
                return;
            }
            if (skipChance <= UnityEngine.Random.Range(0f, 1f))
            {
                return;
            }

            actor.ClearStates(1);
        }

        /// <summary>
        /// A building assignment changes where idle workers should go, so it only queues a refresh.
        /// </summary>
        private void OnAssingToBuilding(ActorHuman human, string building)
        {           
            ForceRefresh();
        }

        /// <summary>
        /// An actor newly owned by this player joins the first matching idle list, but only if it
        /// is healthy and not considered civilian.
        /// </summary>
        private void OnOwnerChange(Actor actor)
        {
            if (actor.Owner != _player.Index)
                return;

            ActorHuman human = actor as ActorHuman;

            if (human == null)
                return;

            if (!human.IsHealthy())
                return;

            if (human.ConsideredCivilian)
                return;

            foreach (var list in _idleWorkers)
            {
                if (ProcessIdleList(human, list.Key, list.Value))
                {
                    refreshQueued = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true whenever the job matches, whether or not the list changed, so callers stop
        /// at the first matching list. tryAdd chooses between adding and removing. Actors with
        /// Index 0 are never listed.
        /// </summary>
        private bool ProcessIdleList(ActorHuman human, string job, List<ActorHuman> list, bool tryAdd = true)
        {
            if (human.Index == 0)
                return false;

            if (ActorMovable.IsJobCompatible(human.Job, job) == false)
                return false;

            if (tryAdd)
            {
                if (!list.Contains(human))
                    list.Add(human);
            }
            else
            {
                if (list.Contains(human))
                    list.Remove(human);
            }

            return true;
        }

        /// <summary>
        /// Removes the actor from the first compatible list that holds it. A refresh is queued even
        /// if the actor was not listed.
        /// </summary>
        private void OnActorDeath(Actor actor, bool didpose)
        {
            if (actor.Owner != _player.Index)
                return;

            ActorHuman human = actor as ActorHuman;

            if (human == null)
                return;

            foreach (var list in _idleWorkers)
            {
                if (ActorMovable.IsJobCompatible(human.Job, list.Key))
                {
                    if (list.Value.Contains(human))
                    {
                        list.Value.Remove(human);
                        break;
                    }
                }
            }
            refreshQueued = true;
        }

        /// <summary>
        /// Reacts only to idle actors. An idle actor fit for work (not civilian, healthy, not in
        /// rehab) is added to its list; otherwise it is removed from it.
        /// </summary>
        private void OnActorStateChange(Actor actor)
        {
            if (actor.Owner != _player.Index)
                return;

            ActorHuman human = actor as ActorHuman;

            if (human == null)
                return;

            if(!human.IsIdle)
            {
                return;
            }

            foreach (var list in _idleWorkers)
            {
                if (ProcessIdleList(human, list.Key, list.Value, !human.ConsideredCivilian && human.IsHealthy() && !human.HasState("rehab")))
                {
                    refreshQueued = true;
                    return;
                }
            }
        }

        /// <summary>
        /// The exit door of the default staff building is found first. Then the actor is handed to
        /// owner index 2 with a MoveAndDispose order through that door, and removed from its
        /// base-job idle list.
        /// </summary>
        private void FireUnit(ActorHuman actor)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(actor.Owner) as PlayerGameAgent;
            HolderDoor exitDoor = player.Actors.FindDefaultStaffBuilding().Holder.GetClosestDoor(actor.transform.position, false);
            player.Actors.RemoveActor(actor);
            actor.AssignOwner(2, false);
            (PlayersManager.GetPlayerAgent(2) as PlayerGameAgent).Orders.CreateBehaviour(BehaviourType.MoveAndDispose, actor, null, null, null, exitDoor.EntryPoint);

            _idleWorkers[GameData.Units[actor.Job].base_id].Remove(actor);
        }

        /// <summary>
        /// Actors that are unhealthy, in rehab or considered civilian are ignored. A compatible
        /// list queues a refresh even if the actor is already in it.
        /// </summary>
        private void OnActorIdle(Actor actor)
        {
            if (actor.Owner != _player.Index)
                return;

            ActorHuman human = actor as ActorHuman;

            if (human == null)
                return;

            if(human.UnhealthyOrInRehab)
            {
                return;
            }

            if (human.ConsideredCivilian)
                return;

            foreach (var list in _idleWorkers)
            {
                if (ActorMovable.IsJobCompatible(human.Job, list.Key))
                {
                    refreshQueued = true;
                    if (!list.Value.Contains(human))
                    {
                        list.Value.Add(human);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A new WaitUntillEmpty behaviour means a vehicle is unloading, which changes casualty
        /// priorities, so a refresh is queued. AwaitingOrders behaviours take their actors off the
        /// idle lists.
        /// </summary>
        private void OnBehaviourCreated(AIBehaviour behaviour)
        {
            if (behaviour.Owner != _player.Index)
                return;

            if(behaviour.Type == BehaviourType.WaitUntillEmpty)
            {
                refreshQueued = true;
                return;
            }

            if (behaviour.Type != BehaviourType.AwaitingOrders)
                return;

            foreach (var actor in behaviour.Actors)
            {
                ActorHuman human = actor as ActorHuman;

                if (human == null)
                    continue;

                foreach (var list in _idleWorkers)
                {
                    if (ActorMovable.IsJobCompatible(human.Job, list.Key) && list.Value.Contains(human))
                    {
                        list.Value.Remove(human);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any new behaviour takes the actor off its idle list, except a lone LeaveEnterHolder.
        /// That is the walk-home order this manager issues, so such actors stay eligible for later
        /// passes.
        /// </summary>
        private void OnActorAddBehaviour(Actor actor)
        {
            if (actor.Owner != _player.Index)
                return;

            ActorHuman human = actor as ActorHuman;

            if (human == null || human.CurrentBehaviour == null)
                return;

            if(human.CurrentBehaviour.Type == BehaviourType.LeaveEnterHolder && human.BehaviourStackCount == 1)
            {
                return;
            }

            foreach (var list in _idleWorkers)
            {
                if (ActorMovable.IsJobCompatible(human.Job, list.Key) && list.Value.Contains(human))
                {
                    list.Value.Remove(human);
                    return;
                }
            }
        }
        #endregion

        #region Processing
        /// <summary>
        /// Fires every game minute, so a full pass runs at least once per minute while unpaused.
        /// </summary>
        private void OnTimePass(int hour, int minute)
        {
            refreshQueued = true;
        }

        #region Doctors
        /// <summary>
        /// Doctors only go through rest handling here. Surgery is driven from the medic pass
        /// through CarryWoundedToOperation.
        /// </summary>
        private void ProcessIdleDoctors()
        {
            ProcessRest("doctor");
        }

        /// <summary>
        /// Iterates backwards because TryProcessRest can remove the current actor from this same
        /// list on collapse, and backward indexing keeps the remaining indices valid.
        /// </summary>
        private void ProcessRest(string job)
        {
            List<ActorHuman> actors = _idleWorkers[job];
            for (int i = actors.Count - 1; i >= 0; i--)
            {
                TryProcessRest(actors[i]);
            }
        }

        /// <summary>
        /// Decides between rest and work for one actor. Everyone but doctors follows shift and
        /// energy rules; doctors follow their operation count and patient queue. Afterwards it
        /// advances rest for anyone inside staff lodging and clears very_exhausted once energy is
        /// back above the exhausted threshold.
        /// </summary>
        private void TryProcessRest(ActorHuman actor)
        {
            // Skips non-medics that are already collapsed and nearly drained. The collapse branch
            // below has already sent them to rest.
            if (!actor.IsJob("medic") && actor.EnergyPercentage <= -0.95f && actor.HasState("completely_exhausted"))
            {
                return;
            }

            if (actor.Health <= 0)
                return;

            ActorBuilding housingBuilding = _player.Actors.FindBuilding("staff_lodging", "", 0);

            // Nothing is done without a working staff lodging. Actors already registered as its
            // resting targets are left alone.
            if (housingBuilding == null || housingBuilding.CurrentBehaviour == null || housingBuilding.CurrentBehaviour.Targets.Contains(actor))
            {
                return;
            }

            //Shift workers behavior
            if (!actor.IsJob("doctor"))
            {
                // Shift workers: off-shift or jobless actors rest; fully restored actors lose the
                // collapse state and are reassigned; low energy escalates first to very_exhausted
                // and then to a full collapse.
                ActorSideDataWorker sideData = actor.GetSideData<ActorSideDataWorker>();

                //Jobless persons behavior
                if (sideData == null || !sideData.IsOnShift())
                {
                    AddActorToRestingSpot(housingBuilding, actor, true);
                    return;
                }

                //Resting normal work shift (energy restored)
                if (Mathf.Approximately(actor.EnergyPercentage, 1f))
                {
                    // Full energy ends a collapse. CheckAssignOfActor then puts the actor back on
                    // its task or building.
                    if (actor.HasState("completely_exhausted"))
                    {
                        actor.RemoveState("completely_exhausted");
                    }
                    CheckAssignOfActor(actor);
                    return;
                }

                //Processing minor exhaustion
                if (actor.EnergyPercentage < Shifts.actor_exhausted.energy_threshold_float)
                {
                    // If energy is also under the collapse threshold, this state is swapped for
                    // completely_exhausted just below.
                    actor.AddState("very_exhausted", -1, -1);
                }


                // A collapse forces a long break: the breakTime param is set, the actor goes to
                // lodging, leaves the idle list, and OnActorCollapsed is raised.
                if (actor.EnergyPercentage < Shifts.actor_collapse.energy_threshold_float)
                {
                    actor.SetParamModifier("breakTime", 1f);

                    actor.RemoveState("very_exhausted");
                    actor.AddState("completely_exhausted", -1, -1);

                    //Worker energy level is critical and should take a long and restful break
                    AddActorToRestingSpot(housingBuilding, actor, true);
                    _idleWorkers[GameData.Units[actor.Job].base_id].Remove(actor);
                    Events.Actors.States.OnActorCollapsed.Invoke(actor);
                    return;
                }
            }
            //Long break for doctors behavior
            else
            {
                // Doctors: once the rest marker is set and no operations are left before rest, a
                // doctor below full energy goes to lodging.
                if(actor.GetParam("restMarkerSet") > 0f)
                {
                    int opsTillRest = (int)actor.GetParam("operationsTillRest");
                    if(actor.EnergyPercentage < 1f && opsTillRest <= 0)
                    {
                        actor.SetParamModifier("breakTime", 1f);
                        AddActorToRestingSpot(housingBuilding, actor, true);

                        // The param is set to 1.1, which casts to 1, so the voice line plays only
                        // while the param still reads 0.
                        if((int)actor.GetParam("VO_AssignmentChanged") == 0)
                        {
                            SceneAudioManager.Play2DSound("FB_Doctor_ToRest");
                            actor.SetParamModifier("VO_AssignmentChanged", 1.1f);
                        }

                        return;
                    }
                }

                // A doctor with no patients queued waits in lodging without the shift-ended event.
                // A doctor with patients is reassigned if idle.
                if (actor.GetParam("patientQueue") == 0f)
                {
                    AddActorToRestingSpot(housingBuilding, actor, false);
                    return;
                }
                else if(actor.IsIdle)
                {
                    CheckAssignOfActor(actor);
                }
            }

            // Rest progresses only through this call and only while the actor is inside the
            // lodging building.
            if (actor.ActorContaining == housingBuilding)
            {
                AIBehaviourRestingPlaceLoop.ProcessRestOfActor(actor);
            }

            if (actor.HasState("very_exhausted") && actor.EnergyPercentage >= Shifts.actor_exhausted.energy_threshold_float)
            {
                actor.RemoveState("very_exhausted");
            }
        }

        /// <summary>
        /// Sends a rested actor back to work. An actor with a task type rejoins its task. Otherwise
        /// only idle actors on shift qualify, with doctors exempt from the shift check. An actor
        /// already in its assigned building stays. A production item key adds the actor to that
        /// item's production building; any other building type is reassigned.
        /// </summary>
        private void CheckAssignOfActor(ActorHuman actor)
        {
            ActorSideDataWorker sideData = actor.GetSideData<ActorSideDataWorker>();
            if(sideData == null)
            {
                return;
            }

            if(sideData.AssignedTaskType != null)
            {
                WorkerTask task = FindTaskByWorker(actor);
                if(task != null)
                {
                    task.ReturnWorkerFromBreak(actor);
                }
                return;
            }

            if (!actor.IsJob("doctor") && !sideData.IsOnShift())
            {
                return;
            }

            if (!actor.IsIdle)
            {
                return;
            }

            if(sideData.AssignedBuildingType != null && sideData.AssignedBuildingType != "staff_lodging")
            {
                ActorBuilding building = actor.ActorContaining as ActorBuilding;
                if (building != null && building != null && building.TypeNoTier == sideData.AssignedBuildingType)
                {
                    return;
                }

                // Here the assignment string can be an item key rather than a building.
                // GameData.Items maps it to the building that produces it.
                string assignedProduction = sideData.AssignedBuildingType;
                if(GameData.Items.HasKey(assignedProduction))
                {
                    PlayerHuman mainPlayer = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                    AIBehaviourProductionBuilding assignedBuilding = (mainPlayer.Actors.FindBuilding(GameData.Items[assignedProduction].related_building, "", 0).CurrentBehaviour as AIBehaviourProductionBuilding);
                    assignedBuilding.AddWorker(actor, assignedProduction, false);
                }
                else
                {
                    if (actor.IsJob("doctor"))
                    {
                        // Doctors have their assignment cleared. Other jobs are reassigned the
                        // same building type, with the extra flag set.
                        sideData.AssignBuilding(null, true);
                    }
                    else
                    {
                        sideData.AssignBuilding(assignedProduction, true);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Pops the whole behaviour stack first, so the actor is idle before the lodging behaviour
        /// takes it as a target. The shift-ended event is optional.
        /// </summary>
        protected void AddActorToRestingSpot(ActorBuilding restingSpot, ActorHuman actor, bool shiftCommunicate = true)
        {
            while (!actor.IsIdle)
            {
                actor.ClearAndDisposeBehaviour();
            }
            restingSpot.CurrentBehaviour.AddTarget(actor);

            if (shiftCommunicate)
            {
                Events.Actors.States.OnShiftEnded.Invoke(actor);
            }
        }
        #endregion

        #region Nurses

        /// <summary>
        /// Counts actors whose job's default building is the given type but whose side data is
        /// assigned elsewhere. The four-parameter ProcessWait subtracts this count from the free
        /// slots there.
        /// </summary>
        private int CountNotAssigmentWorkers(List<ActorHuman> actors, string assignedBuilding)
        {
            int result = 0;

            foreach (var actor in actors)
            {
                if (actor.GetSideData<ActorSideDataWorker>() != null && (Units[actor.JobNoTier].default_building).Equals(assignedBuilding) && !actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType.Equals(assignedBuilding))
                    result++;
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as any worker of a task on this room is running an upgrade or
        /// construct behaviour for that same room, and false otherwise.
        /// </summary>
        public bool RoomHaveNoWorkingMembers(BuildingRoom room)
        {
            foreach (WorkerTask task in _workerTasks)
            {
                if (task.Room == room && task.Workers.Count > 0)
                {
                    foreach (ActorHuman actor in task.Workers)
                    {
                        AIBehaviourEngineeringTaskBase behaviour = actor.GetCurrentBehaviour<AIBehaviourUpgradeRoom>(true);
                        if(behaviour == null)
                        {
                            behaviour = actor.GetCurrentBehaviour<AIBehaviourConstructRoom>(true);
                        }
                        if (behaviour != null && behaviour.Room == room)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region Waiting
        /// <summary>
        /// Sends each idle actor of a job to its home building. Calls with two string arguments
        /// bind to this overload rather than to the four-parameter one, because C# prefers the
        /// candidate that needs no default arguments filled in.
        /// </summary>
        private void ProcessWait(string job, string defaultBuilding = "")
        {
            if (GameSave.LoadPending)
            {
                return;
            }

            List<ActorHuman> actors = _idleWorkers[job];
            for (int i = 0; i < actors.Count; i++)
            {
                ProcessWaitingActor(actors[i], defaultBuilding);
            }
        }

        /// <summary>
        /// Skips civilians, soldiers still in rehab or without a post-rehab decision, disabled
        /// actors, scouts out on a segment, and workers with a task. A target building comes from
        /// the worker assignment, then the default, then staff_lodging. The actor is moved only if
        /// it is not already in that building.
        /// </summary>
        private void ProcessWaitingActor(ActorHuman actor, string defaultBuilding = "")
        {
            if (actor.ConsideredCivilian)
            {
                return;
            }

            if (actor.IsJob("soldier"))
            {
                if (actor.HasState("rehab") || actor.GetParam("PostRehabDecision") < 1f)
                {
                    return;
                }
            }

            if (!actor.IsIdle)
            {
                // Busy engineers and nurses marked GoingToFire are dismissed at once. Other busy
                // actors are left for a later pass.
                if (ActorMovable.IsJobCompatible(actor.Job, "engineer") || ActorMovable.IsJobCompatible(actor.Job, "nurse"))
                {
                    if (actor.GetParam("GoingToFire") == 1f)
                    {
                        FireUnit(actor);
                    }
                }
                return;
            }

            if (actor.GetParam("GoingToFire") == 1f)
            {
                FireUnit(actor);
                return;
            }

            if (actor.HasState("disability"))
            {
                return;
            }

            if (actor.HasSideDataOfType<ActorSideDataScout>() && actor.GetSideData<ActorSideDataScout>().CurrentSegment != null)
            {
                return;
            }

            ActorBuilding currentBuilding = actor.ActorContaining as ActorBuilding;
            string targetBuilding = defaultBuilding;

            if (actor.HasSideDataOfType<ActorSideDataWorker>())
            {
                if (!string.IsNullOrEmpty(actor.GetSideData<ActorSideDataWorker>().AssignedTaskType))
                {
                    return;
                }
                targetBuilding = actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType;
            }

            // With no assignment and no default given, staff lodging is the fallback destination.
            if (string.IsNullOrEmpty(targetBuilding))
            {
                targetBuilding = "staff_lodging";
            }

            BuildingRoom targetRoom = _player.Actors.FindBuildingRoom(targetBuilding, false, null);
            if (targetRoom != null && currentBuilding && currentBuilding == targetRoom.Building)
            {
                return;
            }

            // A missing target room, or one without a free Worker slot for this actor, falls back
            // to the default staff room. The actor stays put if it is already there.
            if (targetRoom == null || targetRoom.FindSlotForActor(actor, SlotType.Worker, false, "", true) == null)
            {
                targetRoom = _player.Actors.FindDefaultStaffRoom();
                if (currentBuilding && currentBuilding == targetRoom.Building)
                {
                    return;
                }
            }

            if (targetRoom == null)
            {
                return;
            }

            _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, targetRoom.Building, targetRoom);
        }

        /// <summary>
        /// Variant with a sub-job filter and a secondary building. When the primary room has no
        /// worker slot, the actor goes to the secondary building, but only while that building's
        /// slots for the job exceed the count of workers it already claims. Dismissals raise
        /// OnUnitFire before FireUnit.
        /// </summary>
        private void ProcessWait(string job, string defaultBuilding, string subJob = "", string secondaryBuilding = "")
        {
            if (GameSave.LoadPending)
            {
                return;
            }

            List<ActorHuman> actors = _idleWorkers[job];
            for (int i = 0; i < actors.Count; i++)
            {
                ActorHuman actor = actors[i];
                if (!actor.IsIdle)
                {
                    continue;
                }

                if (actor.GetParam("GoingToFire") == 1f)
                {
                    Events.Actors.States.OnUnitFire.Invoke(actor);
                    FireUnit(actor);
                    continue;
                }

                if (!string.IsNullOrEmpty(subJob) && !ActorMovable.IsJobCompatible(actor.JobNoTier, subJob))
                {
                    continue;
                }

                if (actor.HasSideDataOfType<ActorSideDataScout>() && actor.GetSideData<ActorSideDataScout>().CurrentSegment != null)
                {
                    continue;
                }

                ActorBuilding currentBuilding = actor.ActorContaining as ActorBuilding;
                string targetBuilding = defaultBuilding;
                if (actor.HasSideDataOfType<ActorSideDataWorker>())
                {
                    targetBuilding = actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType;
                }

                // Civilians are always sent to staff lodging, whatever their assignment.
                if (actor.ConsideredCivilian || string.IsNullOrEmpty(targetBuilding))
                {
                    targetBuilding = "staff_lodging";
                }

                if (currentBuilding && currentBuilding.IsType(targetBuilding))
                {
                    continue;
                }

                BuildingRoom targetRoom = _player.Actors.FindBuildingRoom(targetBuilding, false, null);
                if (!string.IsNullOrEmpty(secondaryBuilding))
                {
                    if (targetRoom == null || targetRoom.FindSlotForActor(actor, SlotType.Worker, false, "", true) == null)
                    {
                        if (currentBuilding && currentBuilding.IsType(secondaryBuilding))
                        {
                            continue;
                        }

                        targetRoom = _player.Actors.FindBuildingRoom(secondaryBuilding, false, null);
                        // Example: 3 slots for the job, with 3 actors in the list defaulting to
                        // that building but assigned elsewhere, gives 0, so this actor is skipped.
                        if (targetRoom.GetCountOfSlotTypeForJob(job, default(SlotType), false, false) - CountNotAssigmentWorkers(actors, secondaryBuilding) <= 0)
                        {
                            continue;
                        }
                    }
                }

                if (targetRoom == null || targetRoom.FindSlotForActor(actor, SlotType.Worker, false, "", true) == null)
                {
                    targetRoom = _player.Actors.FindDefaultStaffRoom();
                    if (currentBuilding && currentBuilding.IsType(targetRoom.BuildingID))
                    {
                        continue;
                    }
                }

                if (targetRoom == null || targetRoom.FindSlotForActor(actor, SlotType.Worker, false, "", true) == null)
                {
                    // Logged when even the default staff room has no free Worker slot. The move
                    // order is still issued afterwards.
                    Debug.LogError(string.Format("Found no default building for {0}", actor));
                }

                _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, targetRoom.Building, targetRoom);
            }
        }
        #endregion

        #region Ambulance
        /// <summary>
        /// Lazily restores the ambulances on first use, then advances each one by at most one state
        /// per pass.
        /// </summary>
        private void ProcessIdleAmbulance()
        {
            if (ccsAmbulances == null)
            {
                InitAmbulances();
            }

            foreach (var ambulance in ccsAmbulances)
            {
                TickAmbulance(ambulance as ActorVehicle);
            }
        }

        /// <summary>
        /// Rebuilds the ambulance list from the player's vehicles. Only vehicles with a positive
        /// "ccs_state" are taken, and their stored state is restored. The entry and exit splines
        /// are looked up by name once.
        /// </summary>
        private void InitAmbulances()
        {
            ccsAmbulances = new List<Actor>();
            ambulanceStates = new Dictionary<ActorVehicle, AmbulanceState>();

            List<Actor> vehicles = ObjectPool.GetFromGenericPool<List<Actor>>();
            _player.Actors.FindVehicles("ambulance", ref vehicles);

            foreach (var vehicle in vehicles)
            {
                ActorVehicle ambulance = vehicle as ActorVehicle;
                if (ambulance == null)
                {
                    continue;
                }

                float savedState = ambulance.GetParam("ccs_state");
                if (savedState <= 0f)
                {
                    continue;
                }

                ccsAmbulances.Add(ambulance);
                // The stored float is cast to int and then to the enum, so 3.0 becomes
                // WaitForTime.
                ambulanceStates.Add(ambulance, (AmbulanceState)(int)savedState);
            }

            ObjectPool.ReturnToGenericPool(vehicles);

            if (ccsAmbulanceSplineIn == null)
            {
                ccsAmbulanceSplineIn = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Etc.casualty_clearing_station.spline_in, false) as BezierSpline4PointWide;
            }
            if (ccsAmbulanceSplineOut == null)
            {
                ccsAmbulanceSplineOut = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(Etc.casualty_clearing_station.spline_out, false) as BezierSpline4PointWide;
            }
        }

        /// <summary>
        /// Upgrades that list "ambulance_count" among their params spawn that many new ambulances.
        /// Example: a value cell of "2" spawns two, each starting in WaitUntilHaveSpace. A value
        /// that fails to parse leaves the count at 0.
        /// </summary>
        private void OnUpgradeFinished(BuildingRoom room, string upgrade)
        {
            int countIndex = Array.IndexOf(GameData.Upgrades[upgrade].param_cell, "ambulance_count");
            if (countIndex < 0)
            {
                return;
            }

            int ambulanceCount;
            int.TryParse(GameData.Upgrades[upgrade].value_cell[countIndex], NumberStyles.Any, GameData.FloatParseInfo, out ambulanceCount);

            // SpawnAmbulance runs before each Add and initialises the list and dictionary if
            // needed, so they exist here.
            for (int i = 0; i < ambulanceCount; i++)
            {
                ActorVehicle ambulance = SpawnAmbulance();
                ccsAmbulances.Add(ambulance);
                ambulanceStates.Add(ambulance, AmbulanceState.WaitUntilHaveSpace);
            }
        }

        /// <summary>
        /// Advances one ambulance by at most one step. The cycle runs: wait for the entry spline
        /// start to be free, load, wait five minutes with the engine off, drive the entry spline
        /// once all pending wounded are aboard, unload, drive the exit spline, then return to
        /// loading. It never re-enters WaitUntilHaveSpace.
        /// </summary>
        private void TickAmbulance(ActorVehicle ccsAmbulance)
        {
            PlayerGameAgent mainPlayer = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            switch (ambulanceStates[ccsAmbulance])
            {
                case AmbulanceState.WaitUntilHaveSpace:
                    {
                        // The start of the entry spline must be clear before this ambulance begins
                        // taking wounded.
                        if (!ccsAmbulanceSplineIn.IsFreeAt(0f))
                        {
                            return;
                        }

                        mainPlayer.Orders.CreateBehaviour(BehaviourType.WaitUntilNotEmpty, ccsAmbulance, null, null, null, 2);
                        ambulanceStates[ccsAmbulance] = AmbulanceState.WaitUntilNotEmpty;
                        ccsAmbulance.SetParamModifier("ccs_state", 2f);
                        return;
                    }
                case AmbulanceState.WaitUntilNotEmpty:
                    {
                        if (!ccsAmbulance.IsIdle)
                        {
                            return;
                        }

                        (mainPlayer.Orders.CreateBehaviour(BehaviourType.WaitForTime, ccsAmbulance) as AIBehaviourWaitForTime).WaitTimeInMinutes = 5;
                        ccsAmbulance.StopEngine();
                        ambulanceStates[ccsAmbulance] = AmbulanceState.WaitForTime;
                        ccsAmbulance.SetParamModifier("ccs_state", 3f);
                        return;
                    }
                case AmbulanceState.WaitForTime:
                    {
                        if (!ccsAmbulance.IsIdle)
                        {
                            return;
                        }

                        int pendingWounded = (int)ccsAmbulance.GetParam("CCSAmbulancePendingWoundedCount");
                        // Departure waits until the carried wounded have arrived. Example: 2
                        // pending with 3 actors inside gives 2, so it departs. With 2 inside, 1 <
                        // 2, so it keeps waiting.
                        if (ccsAmbulance.Holder.ActorsInsideCount - 1 < pendingWounded)
                        {
                            return;
                        }

                        // Resets the pending count; 0.1 casts back to 0.
                        ccsAmbulance.SetParamModifier("CCSAmbulancePendingWoundedCount", 0.1f);
                        ambulanceStates[ccsAmbulance] = AmbulanceState.MovingThroughEntrySpline;
                        ccsAmbulance.SetParamModifier("ccs_state", 4f);
                        // Frees its place on the exit spline before joining the entry spline.
                        ccsAmbulanceSplineOut.RemoveActor(ccsAmbulance);
                        MoveBySpline(ccsAmbulance, ccsAmbulance.transform.position, true);
                        ccsAmbulance.StartEngine();
                        return;
                    }
                case AmbulanceState.MovingThroughEntrySpline:
                    {
                        if (ccsAmbulance == null || ccsAmbulance.MovingBySpline)
                        {
                            return;
                        }

                        // Unloading is a WaitUntillEmpty behaviour. Creating it also triggers
                        // OnBehaviourCreated, which queues a refresh so medics can unload the
                        // vehicle.
                        mainPlayer.Orders.CreateBehaviour(BehaviourType.WaitUntillEmpty, ccsAmbulance);
                        ambulanceStates[ccsAmbulance] = AmbulanceState.WaitingTillEmpty;
                        ccsAmbulance.SetParamModifier("ccs_state", 5f);
                        return;
                    }
                case AmbulanceState.WaitingTillEmpty:
                    {
                        if (!ccsAmbulance.IsIdle)
                        {
                            return;
                        }

                        // Leaves the entry spline's occupancy before moving out along the exit
                        // spline.
                        ccsAmbulanceSplineIn.RemoveActor(ccsAmbulance);
                        MoveBySpline(ccsAmbulance, ccsAmbulance.transform.position, false);
                        ambulanceStates[ccsAmbulance] = AmbulanceState.MovingThroughExitSpline;
                        return;
                    }
                case AmbulanceState.MovingThroughExitSpline:
                    {
                        if (ccsAmbulance.MovingBySpline)
                        {
                            return;
                        }

                        mainPlayer.Orders.CreateBehaviour(BehaviourType.WaitUntilNotEmpty, ccsAmbulance, null, null, null, 2);
                        ambulanceStates[ccsAmbulance] = AmbulanceState.WaitUntilNotEmpty;
                        ccsAmbulance.SetParamModifier("ccs_state", 2f);
                        return;
                    }
                default:
                    {
                        return;
                    }
            }
        }

        /// <summary>
        /// Creates an ambulance for player 0 and parks it on the entry spline behind the existing
        /// ones. Example: body length 5, spacing 2 and 3 ambulances already listed give an offset
        /// of (5 + 2) × 3 = 21.
        /// </summary>
        private ActorVehicle SpawnAmbulance()
        {
            if (ccsAmbulances == null)
            {
                InitAmbulances();
            }

            ActorVehicle ambulance = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.CreateVehicle("ambulance", "engineer", false);
            float length = ambulance.Collider.bounds.size.z;
            float splineOffset = (length + Etc.casualty_clearing_station.ambulance_spacing_float) * ccsAmbulances.Count;

            ambulance.transform.position = ccsAmbulanceSplineIn.GetPoint(splineOffset);
            // Faces the vehicle along the spline by aiming at the point half a body length further
            // on.
            ambulance.transform.forward = ccsAmbulanceSplineIn.GetPoint(splineOffset + length * 0.5f) - ambulance.transform.position;
            ambulance.StopEngine();
            return ambulance;
        }

        /// <summary>
        /// Reserves the next free end point on the chosen spline, registers the ambulance on it,
        /// and starts the movement from the given start point.
        /// </summary>
        private void MoveBySpline(ActorVehicle ambulance, Vector3 startPoint = default(Vector3), bool isIn = true)
        {
            BezierSpline4PointWide spline = isIn ? ccsAmbulanceSplineIn : ccsAmbulanceSplineOut;
            float endPoint = spline.GetEndPointForNewActor();
            spline.AddActor(ambulance);
            ambulance.MoveBySpline(spline, endPoint, 0f, startPoint, 0f);
        }
        #endregion

        #region Engineer
        /// <summary>
        /// Order matters: rest decisions run before any routing, so an actor sent to lodging is not
        /// also sent to work in the same pass.
        /// </summary>
        private void ProcessIdleEngineers()
        {
			ProcessRest("engineer");
			ProcessProductionRest();
            ProcessWait("engineer", "staff_lodging");
			ProcessProductionWait();
        }

        /// <summary>
        /// Despite the name, it gathers working engineers: those registered as targets of the
        /// pharmacy's and the engineering depot's production behaviours, and every actor running an
        /// upgrade or construct behaviour. The caller's list is appended to, not cleared.
        /// </summary>
        private void GetIdleProductionActors(ref List<ActorHuman> humans)
        {
            ActorBuilding pharmacy = _player.Actors.FindBuilding("pharmacy");
            ActorBuilding depot = _player.Actors.FindBuilding("engineering_depot");

            List<Actor> ActorsResult = ObjectPool.GetFromGenericPool<List<Actor>>();

            _player.Actors.GetAllActorsWithBehaviour(ref ActorsResult, BehaviourType.UpgradeRoom, true);
            _player.Actors.GetAllActorsWithBehaviour(ref ActorsResult, BehaviourType.ConstructRoom, true);

            AIBehaviourProductionBuilding pharmacyBehaviour = pharmacy.CurrentBehaviour as AIBehaviourProductionBuilding;
            if (pharmacyBehaviour != null)
            {
                foreach (var target in pharmacyBehaviour.Targets)
                {
                    ActorHuman actor = target as ActorHuman;
                    if (actor == null)
                        continue;
                    if (actor.IsJob("engineer"))
                        humans.Add(actor);
                }
            }

            AIBehaviourProductionBuilding depotBehaviour = depot.CurrentBehaviour as AIBehaviourProductionBuilding;
            if (depotBehaviour != null)
            {
                foreach (var target in depotBehaviour.Targets)
                {
                    ActorHuman actor = target as ActorHuman;
                    if (actor == null)
                        continue;
                    if (actor.IsJob("engineer"))
                        humans.Add(actor);
                }
            }

            foreach (var actorResult in ActorsResult)
            {
                ActorHuman actor = actorResult as ActorHuman;

                if(actor != null)
                {
                   if(actor.HasBehaviourOfType(BehaviourType.UpgradeRoom, true) || actor.HasBehaviourOfType(BehaviourType.ConstructRoom, true))
                   {
                        humans.Add(actor);
                   }
                }
            }

            ObjectPool.ReturnToGenericPool(ActorsResult);
        }

        /// <summary>
        /// Energy checks for working engineers. Actors with a task assignment leave work once they
        /// drop below the exhausted threshold and go on a resting break. Others leave only below
        /// the collapse threshold and are marked collapsed. Actors above their threshold go to
        /// lodging if they are off shift or still collapsed.
        /// </summary>
        private void ProcessProductionRest()
        {
            if (GameSave.LoadPending)
            {
                return;
            }
            List<ActorHuman> IdleProductionActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            GetIdleProductionActors(ref IdleProductionActors);

            foreach(var actor in IdleProductionActors)
            {
                // Actors already drained to -0.95 or below are skipped.
                if (actor.EnergyPercentage <= -0.95f)
                {
                    continue;
                }
                ActorBuilding housingBuilding = _player.Actors.FindBuilding("staff_lodging");
                if (housingBuilding.CurrentBehaviour.Targets.Contains(actor))
                {
                    continue;
                }
                if(actor.Health <= 0)
                {
                    continue;
                }

                ActorSideDataWorker sideData = actor.GetSideData<ActorSideDataWorker>();
                // Example: with a task assignment the higher exhausted threshold applies, so the
                // worker takes a break before it would collapse.
                float disableThreshold = sideData.HasTaskAssignment ? Shifts.actor_exhausted.energy_threshold_float : Shifts.actor_collapse.energy_threshold_float;

                float exaustThreshold = Shifts.actor_exhausted.energy_threshold_float;
                if (actor.EnergyPercentage < exaustThreshold)
                {
                    actor.AddState("very_exhausted", -1, -1);
                }
                if (actor.EnergyPercentage < disableThreshold)
                {
                    if (!sideData.HasTaskAssignment)
                    {
                        actor.RemoveState("very_exhausted");
                        actor.AddState("completely_exhausted", -1, -1);
                    }
                    else
                    {
                        actor.AddState("breakTime_resting", -1, -1);
                    }
                    AddActorToRestingSpot(housingBuilding, actor, true);
                    _idleWorkers[GameData.Units[actor.Job].base_id].Remove(actor);
                }
                else
                {
                    if(sideData == null)
                    {
                        continue;
                    }
                    if (sideData.IsOnShift() == false || actor.HasState("completely_exhausted"))
                    {
                        AddActorToRestingSpot(housingBuilding, actor);
                        Events.Actors.States.OnShiftEnded.Invoke(actor);
                    }
                }
            }
            ObjectPool.ReturnToGenericPool(IdleProductionActors);
        }

        /// <summary>
        /// Routes working engineers whose current behaviour is not a walk, room work or rest back
        /// to their assigned building. Item-key assignments resolve to the building that produces
        /// the item. Without a free Worker slot, the default staff room is used. Actors off shift
        /// are left alone.
        /// </summary>
        private void ProcessProductionWait()
        {
            if (GameSave.LoadPending)
            {
                return;
            }

            List<ActorHuman> IdleProductionActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            GetIdleProductionActors(ref IdleProductionActors);

            foreach (var actor in IdleProductionActors)
            {
                ActorBuilding ActorBuilding = actor.ActorContaining as ActorBuilding;
                string assignedBuilding = "staff_lodging";

                if (actor.HasSideDataOfType<ActorSideDataWorker>())
                {
                    string actorBuilding = actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType;
                    if (!string.IsNullOrEmpty(actorBuilding))
                    {
                        assignedBuilding = actorBuilding;
                    }
                }

                if (actor.CurrentBehaviour is AIBehaviourLeaveEnterHolder || actor.CurrentBehaviour is AIBehaviourUpgradeRoom || actor.CurrentBehaviour is AIBehaviourConstructRoom || actor.CurrentBehaviour is AIBehaviourRestingPlaceLoop)
                {
                    continue;
                }

                BuildingRoom BuildingRoom = _player.Actors.FindBuildingRoom(assignedBuilding);
                // The assignment string may be an item key instead of a building type. It is
                // mapped through related_building.
                if (BuildingRoom == null)
                {
                    BuildingRoom = _player.Actors.FindBuildingRoom(GameData.Items[assignedBuilding].related_building);
                }

                if (ActorBuilding && ActorBuilding == BuildingRoom.Building)
                {
                    continue;
                }

                if (BuildingRoom == null || BuildingRoom.FindSlotForActor(actor, SlotType.Worker) == null)
                {
                    BuildingRoom = _player.Actors.FindDefaultStaffRoom();
                    if (ActorBuilding && ActorBuilding == BuildingRoom.Building)
                    {
                        continue;
                    }
                }

                var sideData = actor.GetSideData<ActorSideDataWorker>();
                if (sideData == null || !sideData.IsOnShift())
                {
                    continue;
                }

                _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, BuildingRoom.Building, BuildingRoom);
            }
            ObjectPool.ReturnToGenericPool(IdleProductionActors);
        }
        #endregion

        #region Medics
        /// <summary>
        /// Looked up by type once and cached in _hospital for the manager's lifetime.
        /// </summary>
        private ActorBuilding Hospital
        {
            get
            {
                if (_hospital == null)
                {
                    _hospital = _player.Actors.FindBuilding("hospital_surgical_ward");
                }
                return _hospital;
            }
        }

        /// <summary>
        /// The overflow flags are reset first and read last, so each overflow event fires at most
        /// once per pass. Rest runs before the cache is built, so medics sent to rest never enter
        /// the KD-trees.
        /// </summary>
        private void ProcessIdleMedics()
        {
            _admissionOverflow = false;
            _rehabOverflow = false;
			ProcessRest("medic");
            ProcessPartnersRest();
            ProcessCache();
            ProcessWounded();
            ProcessWait("medic", "admission_tent");
            ProcessTaskWork("medic");

            if(_admissionOverflow)
            {
                Events.Gameplay.Wounded.OnAdmissionOverflow.Invoke();
            }
            if (_rehabOverflow)
            {
                Events.Gameplay.Wounded.OnRehabOverflow.Invoke();
            }
        }

        /// <summary>
        /// A medic's partner may be missing from the idle list, so each idle medic's partner also
        /// gets a rest check. Backward iteration keeps indices valid when TryProcessRest removes
        /// entries.
        /// </summary>
        private void ProcessPartnersRest()
        {
            List<ActorHuman> actors = _idleWorkers["medic"];
            for (int i = actors.Count - 1; i >= 0; i--)
            {
                var actorSideData = actors[i].GetSideData<ActorSideDataMedicTeam>();
                if (actorSideData && actorSideData.Partner)
                {
                    TryProcessRest(actorSideData.Partner);
                }
            }
        }

        /// <summary>
        /// Builds this pass's dispatch pool. Only medics whose partner is also idle are kept. They
        /// are then split by assigned building into the three trees and rebuilt. Medics assigned
        /// elsewhere stay in no tree.
        /// </summary>
        private void ProcessCache()
        {
            _woundedTendingMedic.Clear();
            _woundedTendingMedic.AddRange(_idleWorkers["medic"]);

            _idleMedicsAdmission.Clear();
            _idleMedicsGraveyard.Clear();
            _idleMedicsCCS.Clear();

            for (int i = 0; i < _woundedTendingMedic.Count; i++)
            {
                ActorSideDataMedicTeam sideData = _woundedTendingMedic[i].GetSideData<ActorSideDataMedicTeam>();
                // RemoveAt(i--) steps the index back, so the element that shifts into slot i is
                // checked next.
                if (sideData.Partner == null || !_woundedTendingMedic.Contains(sideData.Partner))
                {
                    _woundedTendingMedic.RemoveAt(i--);
                    continue;
                }

                switch (sideData.AssignedBuildingType)
                {
                    case "admission_tent":
                        {
                            _idleMedicsAdmission.Add(_woundedTendingMedic[i]);
                            continue;
                        }
                    case "cemetery":
                        {
                            _idleMedicsGraveyard.Add(_woundedTendingMedic[i]);
                            continue;
                        }
                    case "casualty_clearing_station":
                        {
                            _idleMedicsCCS.Add(_woundedTendingMedic[i]);
                            continue;
                        }
                }
            }

            _idleMedicsAdmission.Rebuild();
            _idleMedicsGraveyard.Rebuild();
            _idleMedicsCCS.Rebuild();
        }

        /// <summary>
        /// Lists are filled, dispatched, then emptied. Nothing carries over between passes.
        /// </summary>
        private void ProcessWounded()
        {
            InitialiseAttentionListIfNeeded();
            GetWoundedPrioritised();
            ProcessWoundedAttentionList();
            DisposeAttentionList();
        }

        /// <summary>
        /// Creates all per-priority lists on first use, sized for 100 entries each.
        /// </summary>
        private void InitialiseAttentionListIfNeeded()
        {
            if (_attentionLists != null)
            {
                return;
            }

            _attentionLists = new Dictionary<int, List<ActorHuman>>(_medicPriorities.Length);
            for (int i = 0; i < _medicPriorities.Length; i++)
            {
                MedicPriority priority = _medicPriorities[i];
                List<ActorHuman> attentionList = new List<ActorHuman>(100);
                _attentionLists.Add((int)priority, attentionList);
            }
        }

        private void DisposeAttentionList()
        {
            foreach (var attentionList in _attentionLists)
            {
                attentionList.Value.Clear();
            }
        }

        /// <summary>
        /// Walks the priorities in enum order, so earlier values get first pick of the medics. Each
        /// value's dispatch uses the tree for its range. Vehicle bodies fall back to admission
        /// medics when no graveyard pair took one. The shared buffers are emptied afterwards.
        /// </summary>
        private void ProcessWoundedAttentionList()
        {
            for (int i = 0; i < _medicPriorities.Length; i++)
            {
                MedicPriority key = _medicPriorities[i];
                List<ActorHuman> woundedList = _attentionLists[(int)key];

                if ((int)key <= (int)MedicPriority.MEDIC_PATIENTS_ADMISSION)
                {
                    ProcessWoundedByAssignment(_idleMedicsAdmission, _queryResult, _activatedMedics, key, woundedList);
                }
                else if ((int)key >= (int)MedicPriority.MEDIC_PATIENTS_TRENCH && (int)key <= (int)MedicPriority.MEDIC_BODIES_TRENCH)
                {
                    ProcessWoundedByAssignment(_idleMedicsCCS, _queryResult, _activatedMedics, key, woundedList);
                }
                else if (ProcessWoundedByAssignment(_idleMedicsGraveyard, _queryResult, _activatedMedics, key, woundedList) == false)
                {
                    if (key == MedicPriority.MEDIC_BODIES_VEHICLE)
                    {
                        ProcessWoundedByAssignment(_idleMedicsAdmission, _queryResult, _activatedMedics, key, woundedList);
                    }
                }
            }
            _queryResult.Clear();
            _activatedMedics.Clear();
        }

        /// <summary>
        /// Dispatches at most one pair per call. For each casualty it asks for 1 + activated
        /// nearest medics, so at least one unused medic remains among the results. Example: with
        /// one pair already active (2 entries), it queries 3; if the two nearest are that pair, the
        /// third is chosen. Fewer results than asked for means no free medic remains, and the loop
        /// stops.
        /// </summary>
        private bool ProcessWoundedByAssignment(KDTreeCache<ActorHuman> treeCache, List<ActorHuman> queryResult, List<ActorHuman> activatedMedics, MedicPriority priority, List<ActorHuman> woundedList)
        {
            foreach (var wounded in woundedList)
            {
                ActorHuman medicToActivate = null;
                Vector3 position = wounded.transform.position;

                if (queryResult.Count > 0)
                {
                    queryResult.Clear();
                }

                int potentialProcessed = 1 + activatedMedics.Count;
                if (treeCache.QueryKNearest(position, potentialProcessed, queryResult) == false)
                {
                    break;
                }

                if (queryResult.Count < potentialProcessed)
                {
                    break;
                }

                // Takes the nearest result not already dispatched this pass.
                for (int i = 0; i < queryResult.Count; i++)
                {
                    ActorHuman potentialMedic = queryResult[i];

                    if (activatedMedics.Contains(potentialMedic))
                    {
                        continue;
                    }

                    medicToActivate = potentialMedic;
                    break;
                }

                // A refused carry leaves the medic free and moves on to the next casualty. A
                // success records both partners.
                if (medicToActivate && TryProcessMedic(wounded, medicToActivate, priority))
                {
                    activatedMedics.Add(medicToActivate);
                    activatedMedics.Add(medicToActivate.GetSideData<ActorSideDataMedicTeam>().Partner);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the attention lists. Collapsed non-medic workers drained to -0.95 or below need
        /// carrying to lodging. Wounded actors are then filtered, given a priority, and kept only
        /// if the destination for that priority can take them.
        /// </summary>
        private void GetWoundedPrioritised()
        {
            foreach (var current in _idleWorkers)
            {
                if (current.Key == "medic")
                    continue;

                foreach (var worker in current.Value)
                {
                    if (worker.EnergyPercentage > -0.95f)
                    {
                        continue;
                    }
                    if (worker.HasState("completely_exhausted"))
                    {
                        _attentionLists[(int)MedicPriority.MEDIC_WORKER_REST].Add(worker);
                    }
                }
            }

            // Player metadata switch: when it is not 1, civilians lying loose outside vehicles are
            // ignored unless flagged vip.
            bool shouldLookForUnassignedCivilians = _player.Metadata["treatCivilians"] == 1;
            if (_alreadyCheckedDoctorsForPatinets.Count > 0)
            {
                _alreadyCheckedDoctorsForPatinets.Clear();
            }

            foreach (var human in _player.WoundedActors.Container)
            {
                if (!human.IsIdle)
                {
                    AIBehaviourOperate behaviour = human.GetCurrentBehaviour<AIBehaviourOperate>(true);
                    // A busy casualty is skipped unless it sits in an Operate behaviour whose
                    // first part has not begun, outside the hospital, and is not being carried.
                    // Such a casualty is flagged so CarryWoundedToOperation reuses the existing
                    // operation.
                    if (behaviour == null || human.ActorContaining == Hospital || behaviour.CurrentPart > 0 || human.HasBehaviourOfType(BehaviourType.Carry, false))
                    {
                        continue;
                    }
                    else
                    {
                        human.SetParamModifier("MiscarriedToOperation", 1f);
                    }
                }
                if (human.HasState("recovered"))
                {
                    continue;
                }
                if (!shouldLookForUnassignedCivilians && human.IsJob("civilian") && !(human.ActorContaining is ActorVehicle) && !human.GetParamFlag("vip"))
                {
                    continue;
                }

                ActorBuilding actorBuilding = human.ActorContaining as ActorBuilding;
                // Patients in the rehab tent with nothing left to heal stay there. Cadavers are
                // exempt from this rule.
                if (actorBuilding && actorBuilding.IsType("rehab_tent") && human.GetFirstHealableState() == null && !(human.HasState("cadaver")))
                {
                    continue;
                }

                MedicPriority priority = MedicPriority.UNKNOWN;
                if (human.Health > 0)
                {
                    priority = GetPriorityForAlive(human);
                }
                else
                {
                    priority = GetPriorityForDead(human);
                }

                // Priorities without a case here, UNKNOWN and MEDIC_WORKER_REST, never enter the
                // attention lists through this loop.
                bool canCarry = false;
                switch (priority)
                {
                    case MedicPriority.MEDIC_PATIENTS_HOSPITAL:
                        {
                            // The doctor claim in IsFirstInOperationLine is made before the carry
                            // check, and the && skips the check once the doctor is already
                            // claimed.
                            canCarry = IsFirstInOperationLine(human) && CanCarryWoundedToOperation(human);
                            break;
                        }
                    case MedicPriority.MEDIC_PATIENTS_ADMISSION:
                        {
                            canCarry = CanCarryWoundedToAdmission(human);
                            break;
                        }
                    case MedicPriority.MEDIC_PATIENTS_ADMISSION_NEAR:
                        {
                            canCarry = CanCarryWoundedToAdmission(human);
                            break;
                        }
                    case MedicPriority.MEDIC_PATIENTS_REHAB:
                        {
                            canCarry = CanCarryWoundedToRehab(human);
                            break;
                        }
                    case MedicPriority.MEDIC_PATIENTS_TRENCH:
                        {
                            canCarry = CanCarryWoundedToCCS(human);
                            break;
                        }
                    case MedicPriority.MEDIC_PATIENTS_CCS:
                        {
                            canCarry = CanCarryWoundedToAdmission(human);
                            break;
                        }
                    case MedicPriority.MEDIC_BODIES_TRENCH:
                        {
                            canCarry = CanCarryWoundedToCCS(human);
                            break;
                        }
                    case MedicPriority.MEDIC_BODIES_OTHER:
                        {
                            canCarry = CanCarryDeadToCemetery(human);
                            break;
                        }
                    case MedicPriority.MEDIC_BODIES_VEHICLE:
                        {
                            canCarry = CanCarryDeadToCemetery(human);
                            break;
                        }
                    case MedicPriority.MEDIC_BODIES_HOSPITAL:
                        {
                            canCarry = CanCarryDeadToCemetery(human);
                            break;
                        }
                    case MedicPriority.MEDIC_BODIES_ADMISSION:
                        {
                            canCarry = CanCarryDeadToCemetery(human);
                            break;
                        }
                }

                if (canCarry)
                {
                    List<ActorHuman> assignedList = _attentionLists[(int)priority];
                    assignedList.Add(human);
                }
            }
        }

        /// <summary>
        /// The order of checks decides the result. Ready for surgery wins, then nothing left to
        /// heal sends the patient to rehab. After that the location decides: hospital, trench,
        /// station, unloading vehicle or rail holder. Loose casualties map by whether they are
        /// inside the house volume. A patient in the admission tent or in a vehicle that is not
        /// unloading gets UNKNOWN.
        /// </summary>
        private MedicPriority GetPriorityForAlive(ActorHuman actor)
        {
            var actorContaining = actor.ActorContaining;
            ActorBuilding actorBuilding = actorContaining as ActorBuilding;
            ActorVehicle actorVehicle = actorContaining as ActorVehicle;

            MedicPriority priority = MedicPriority.UNKNOWN;

            if (actor.GetParamFlag("ready_for_operation"))
            {
                priority = MedicPriority.MEDIC_PATIENTS_HOSPITAL;
            }
            else if (actor.GetFirstHealableState() == null)
            {
                priority = MedicPriority.MEDIC_PATIENTS_REHAB;
            }
            else if (actorBuilding == Hospital)
            {
                priority = MedicPriority.MEDIC_PATIENTS_ADMISSION;
            }
            else if (actorBuilding != null && (actorBuilding.IsType("ccs_trench_1") || actorBuilding.IsType("ccs_trench_2")))
            {
                priority = MedicPriority.MEDIC_PATIENTS_TRENCH;
            }
            else if (actorBuilding != null && actorBuilding.IsType("casualty_clearing_station"))
            {
                priority = MedicPriority.MEDIC_PATIENTS_CCS;
            }
            else if (actorVehicle != null && actorVehicle.IsCurrentBehaviour(BehaviourType.WaitUntillEmpty))
            {
                priority = MedicPriority.MEDIC_PATIENTS_ADMISSION_NEAR;
            }
            else if (actorBuilding != null && (ActorBuilding.IsTypeCompatible(actorBuilding.Type, "RailroadWoundedHolder_t1") || ActorBuilding.IsTypeCompatible(actorBuilding.Type, "train_station")))
            {
                priority = MedicPriority.MEDIC_PATIENTS_ADMISSION_NEAR;
            }
            else if (actorVehicle == null && (actorBuilding == null || !ActorBuilding.IsTypeCompatible(actorBuilding.Type, "admission_tent")))
            {
                // Outside the house volume counts as the front, so the casualty is carried to the
                // station first. Inside, it goes straight to admission.
                priority = _player.Actors.IsActorWithinHouseVolume(actor) == false ? MedicPriority.MEDIC_PATIENTS_TRENCH : MedicPriority.MEDIC_PATIENTS_ADMISSION;
            }

            return priority;
        }

        /// <summary>
        /// Bodies in vehicles and bodies outside any building come first. A hospital body counts as
        /// an ordinary body when the hospital's morgue is available. Tent and trench bodies get
        /// their own values, and any other building falls to OTHER.
        /// </summary>
        private MedicPriority GetPriorityForDead(ActorHuman actor)
        {
            var actorContaining = actor.ActorContaining;
            ActorBuilding actorBuilding = actorContaining as ActorBuilding;

            if (actorContaining as ActorVehicle)
            {
                return MedicPriority.MEDIC_BODIES_VEHICLE;
            }
            else if (!actorBuilding)
            {
                return MedicPriority.MEDIC_BODIES_OTHER;
            }
            else if (actorBuilding == Hospital)
            {
                AIBehaviourHospitalLoop behaviour = actorBuilding.GetCurrentBehaviour<AIBehaviourHospitalLoop>(false);
                if (behaviour != null && behaviour.MorgueAvailable)
                {
                    return MedicPriority.MEDIC_BODIES_OTHER;
                }
                else
                {
                    return MedicPriority.MEDIC_BODIES_HOSPITAL;
                }
            }
            else if (actorBuilding.IsType("admission_tent"))
            {
                return MedicPriority.MEDIC_BODIES_ADMISSION;
            }
            else if (actorBuilding.IsType("ccs_trench_1") || actorBuilding.IsType("ccs_trench_2"))
            {
                return MedicPriority.MEDIC_BODIES_TRENCH;
            }
            else
            {
                return MedicPriority.MEDIC_BODIES_OTHER;
            }

        }

        /// <summary>
        /// Turns a priority into carry orders. It returns false to leave the pair free for the next
        /// casualty. Trench bodies and the CCS-to-tent fallback both require the pair to be inside
        /// the station.
        /// </summary>
        private bool TryProcessMedic(ActorHuman wounded, ActorHuman medic, MedicPriority priority)
        {
            ActorHuman medic2 = medic.GetSideData<ActorSideDataMedicTeam>().Partner;
            ActorBuilding medicBuilding = medic.ActorContaining as ActorBuilding;

            switch (priority)
            {
                case MedicPriority.MEDIC_WORKER_REST:
                    {
                        CarryWoundedTo("staff_lodging", wounded, medic);
                        return true;
                    }
                case MedicPriority.MEDIC_PATIENTS_HOSPITAL:
                    {
                        return CarryWoundedToOperation(wounded, medic, medic2);
                    }
                case MedicPriority.MEDIC_PATIENTS_TRENCH:
                    {
                        CarryWoundedTo("casualty_clearing_station", wounded, medic);
                        return true;
                    }
                case MedicPriority.MEDIC_BODIES_TRENCH:
                    {
                        if(medicBuilding == null || !medicBuilding.IsType("casualty_clearing_station"))
                        {
                            return false;
                        }

                        CarryWoundedTo("casualty_clearing_station", wounded, medic);
                        return true;
                    }
                case MedicPriority.MEDIC_PATIENTS_ADMISSION_NEAR:
                case MedicPriority.MEDIC_PATIENTS_ADMISSION:
                    {
                        CarryWoundedTo("admission_tent", wounded, medic);
                        return true;
                    }
                case MedicPriority.MEDIC_PATIENTS_CCS:
                    {
                        // Prefers an ambulance that is currently loading. Otherwise the patient
                        // walks to admission, but only if the medics are stationed in the CCS.
                        int ambulanceOutput = CanCarryWoundedToCcsAmbulance(wounded);

                        if (ambulanceOutput >= 0 && ambulanceOutput < ccsAmbulances.Count)
                        {
                            CarryWoundedToCcsAmbulance(ccsAmbulances[ambulanceOutput] as ActorVehicle, wounded, medic, medic2);
                        }
                        else
                        {
                            if (medicBuilding == null || !medicBuilding.IsType("casualty_clearing_station"))
                            {
                                return false;
                            }

                            CarryWoundedTo("admission_tent", wounded, medic);
                        }
                        return true;
                    }
                case MedicPriority.MEDIC_PATIENTS_REHAB:
                    {
                        CarryWoundedTo("rehab_tent", wounded, medic);
                        return true;
                    }
                case MedicPriority.MEDIC_BODIES_HOSPITAL:
                case MedicPriority.MEDIC_BODIES_ADMISSION:
                case MedicPriority.MEDIC_BODIES_VEHICLE:
                case MedicPriority.MEDIC_BODIES_OTHER:
                    {
                        CarryDeadToCemetery(wounded, medic, medic2);
                        return true;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// The param stores the doctor's index plus one, so 0 means no doctor and reads -1 here.
        /// Example: 5 refers to doctor 4. The first patient checked for a given doctor in a pass
        /// wins, and later ones for that doctor are refused.
        /// </summary>
        private bool IsFirstInOperationLine(ActorHuman wounded)
        {
            int doctorUID = (int)wounded.GetParam("DoctorToOperate") - 1;

            if (_alreadyCheckedDoctorsForPatinets.Contains(doctorUID))
            {
                return false;
            }
            _alreadyCheckedDoctorsForPatinets.Add(doctorUID);

            return true;
        }

        /// <summary>
        /// A patient flagged as miscarried always qualifies, because its operation already exists.
        /// Otherwise the chosen doctor must be ready, and the stock of the medicine for the first
        /// healable state must cover the cost for that doctor.
        /// </summary>
        private bool CanCarryWoundedToOperation(ActorHuman wounded)
        {
            if (wounded.GetParamFlag("MiscarriedToOperation"))
            {
                return true;
            }

            ActorHuman doctor = FindDoctorToOperate(wounded);
            if (doctor == null)
            {
                return false;
            }

            string medicine = AIBehaviourOperate.GetMedicineForHealing(wounded.GetFirstHealableState().StateID);
            if (_player.Resources[medicine] < AIBehaviourOperate.CalculateCostToHeal(wounded, doctor))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a new Operate behaviour with the doctor stripped to idle, or reuses the head
        /// doctor of a miscarried operation and clears the flag. Then both medics lose their
        /// behaviours, pay the transport energy, and carry the patient to the bed linked to the
        /// doctor's slot.
        /// </summary>
        private bool CarryWoundedToOperation(ActorHuman wounded, ActorHuman medic1, ActorHuman medic2)
        {
            if (!CanCarryWoundedToOperation(wounded))
            {
                return false;
            }

            ActorHuman doctor;
            if (!wounded.GetParamFlag("MiscarriedToOperation"))
            {
                List<Actor> doctors = ObjectPool.GetFromGenericPool<List<Actor>>();
                doctor = FindDoctorToOperate(wounded);

                if (doctor == null)
                {
                    ObjectPool.ReturnToGenericPool(doctors);
                    return false;
                }

                // The doctor must be idle before the Operate behaviour takes it.
                while (doctor.IsIdle == false)
                {
                    doctor.ClearAndDisposeBehaviour();
                }

                doctors.Add(doctor);
                _player.Orders.CreateBehaviour(BehaviourType.Operate, doctors, wounded, Hospital);
                ObjectPool.ReturnToGenericPool(doctors);
            }
            else
            {
                Debug.LogError("Medics did poopoo and didnt carry, retrying");
                doctor = wounded.GetCurrentBehaviour<AIBehaviourOperate>(false).HeadDoctor;
                wounded.SetParamModifier("MiscarriedToOperation", 0f);
            }
            Events.Player.Controls.OnAssignTask.Invoke();

            List<Actor> medics = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> wounded_list = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> buildings = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<object> slots = ObjectPool.GetFromGenericPool<List<object>>();

            medic1.PurgeBehaviours();
            medic2.PurgeBehaviours();

            // Cost = base loss × route modifier, scaled by Actor.STAT_RESOLUTION and truncated to
            // int. Example: base 0.02 and modifier 1.5 give 0.03; with a resolution of 1000, each
            // medic loses 30 points.
            float energyLoss = Shifts.job_transport_base.enegy_loss_float * Shifts.job_transport_mod_ccs_hospital.enegy_loss_float;
            medic1.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));
            medic2.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));

            medics.Add(medic1);
            medics.Add(medic2);
            wounded_list.Add(wounded);
            buildings.Add(Hospital);
            // The patient goes to the slot linked to the doctor's worker slot. Finding it can also
            // reserve a worker slot for the doctor.
            slots.Add(WorkerActorsManager.FindDoctorsPatientBed(doctor, Hospital));
            _player.Orders.CreateBehaviour(BehaviourType.Carry, medics, wounded_list, buildings, slots);

            ObjectPool.ReturnToGenericPool(medics);
            ObjectPool.ReturnToGenericPool(wounded_list);
            ObjectPool.ReturnToGenericPool(buildings);
            ObjectPool.ReturnToGenericPool(slots);

            if(!medic1.HasBehaviourOfType(BehaviourType.Carry, false))
            {
                Debug.LogError("Medics did poopoo and dont carry?");
            }

            return true;
        }

        /// <summary>
        /// Resolves the stored doctor reference and returns the doctor only if
        /// DoctorIsReadyToOperation accepts it.
        /// </summary>
        private ActorHuman FindDoctorToOperate(ActorHuman wounded)
        {
            int doctorUID = (int)wounded.GetParam("DoctorToOperate") - 1;
            ActorHuman doctor = _player.Actors.FindActorByIndex(doctorUID, true) as ActorHuman;

            if (DoctorIsReadyToOperation(doctor))
            {
                return doctor;
            }
            return null;
        }

        /// <summary>
        /// The doctor's patient bed must exist, be empty and be unreserved. A doctor due for rest
        /// with no operations left is refused. Otherwise the doctor must be idle, resting
        /// voluntarily (no breakTime and not collapsed), or only walking between holders.
        /// </summary>
        private bool DoctorIsReadyToOperation(ActorHuman doctor)
        {
            if(doctor == null)
            {
                return false;
            }

            HolderSlot bed = FindDoctorsPatientBed(doctor, Hospital);
            if(!bed || bed.CountActorsInside() > 0 || bed.GetReserver(0) != null) 
            {
                return false;
            }

            if((int)doctor.GetParam("restMarkerSet") > 0 && (int)doctor.GetParam("operationsTillRest") == 0)
            {
                return false;
            }
            
            if(doctor.IsIdle)
            {
                return true;
            }
            else if(doctor.HasBehaviourOfType(BehaviourType.RestingPlaceLoop, true) && Mathf.Approximately(doctor.GetParam("breakTime"), 0f) && !doctor.HasState("completely_exhausted"))
            {
                return true;
            }
            else if(doctor.BehaviourStackCount == 1 && doctor.HasBehaviourOfType(BehaviourType.LeaveEnterHolder, true))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Checks in order: a null container is Invalid; a casualty already inside is
        /// AlreadyInside; zero free Patient slots is NoFreeSlots.
        /// </summary>
        private CanCarryOutput CanCarryWoundedTo(ActorHuman wounded, Actor container)
        {
            if (container == null)
            {
                return CanCarryOutput.Invalid;
            }

            if (container.Holder.IsActorInside(wounded))
            {
                return CanCarryOutput.AlreadyInside;
            }

            if (container.Holder.GetAvailableSlotsCount(null, true, SlotType.Patient) == 0)
            {
                return CanCarryOutput.NoFreeSlots;
            }

            return CanCarryOutput.Available;
        }

        /// <summary>
        /// Only casualties with nothing left to heal go to rehab. A full tent raises the rehab
        /// overflow flag.
        /// </summary>
        private bool CanCarryWoundedToRehab(ActorHuman wounded)
        {
            if (wounded.GetFirstHealableState() == null)
            {
                ActorBuilding rehab = _player.Actors.FindBuilding("rehab_tent");
                CanCarryOutput output = CanCarryWoundedTo(wounded, rehab);

                if (output == CanCarryOutput.NoFreeSlots)
                {
                    _rehabOverflow = true;
                }

                return output == CanCarryOutput.Available;
            }
            return false;
        }

        /// <summary>
        /// Scans from the last ambulance to the first. It returns the index of the first one that
        /// is loading (WaitUntilNotEmpty or WaitForTime) and has a free patient slot, or -1 if none
        /// does.
        /// </summary>
        private int CanCarryWoundedToCcsAmbulance(ActorHuman wounded)
        {
            int output = -1;

            for(int i = ccsAmbulances.Count - 1; i >= 0; i--)
            {
                ActorVehicle ccsAmbulance = ccsAmbulances[i] as ActorVehicle;
                AmbulanceState ccsState = ambulanceStates[ccsAmbulance];
                if (ccsState == AmbulanceState.WaitUntilNotEmpty || ccsState == AmbulanceState.WaitForTime) //Waiting near entrance
                {
                    if (CanCarryWoundedTo(wounded, ccsAmbulance) != CanCarryOutput.Available)
                    {
                        continue;
                    }
                    output = i;
                    break;
                }
            }

            return output;
        }

        /// <summary>
        /// Carrying to the station depends only on whether a gas attack is in progress.
        /// </summary>
        private bool CanCarryWoundedToCCS(ActorHuman wounded)
        {
            return GasAttackController.IsAttackInProgress == false;
        }

        /// <summary>
        /// The casualty must be pickable where it lies. A vehicle must be unloading. In a building,
        /// any building works, but the hospital only if the patient is idle. On the ground,
        /// dontCarry must be 0. Any other kind of container refuses. The tent check only sets the
        /// overflow flag; the return value is the pickup result.
        /// </summary>
        private bool CanCarryWoundedToAdmission(ActorHuman wounded)
        {
            bool hasContainingSpace = false;

            Actor containing = wounded.ActorContaining;
            ActorVehicle containingVehicle = containing as ActorVehicle;
            if (containingVehicle != null)
            {
                hasContainingSpace = containingVehicle.IsCurrentBehaviour(BehaviourType.WaitUntillEmpty);
            }
            else
            {
                ActorBuilding containingBuilding = containing as ActorBuilding;
                if (containingBuilding != null)
                {
                    hasContainingSpace = (containingBuilding != Hospital || wounded.IsIdle);
                }
                else if (containing == null)
                {
                    hasContainingSpace = wounded.GetParam("dontCarry") == 0f;
                }
            }

            if (!hasContainingSpace)
            {
                return false;
            }

            ActorBuilding admissionTent = _player.Actors.FindBuilding("admission_tent");
            CanCarryOutput output = CanCarryWoundedTo(wounded, admissionTent);
            if (output != CanCarryOutput.Available)
            {
                if (output == CanCarryOutput.NoFreeSlots)
                {
                    _admissionOverflow = true;
                }
            }

            return hasContainingSpace;
        }

        private void CarryWoundedToCcsAmbulance(ActorVehicle ccsAmbulance, ActorHuman wounded, ActorHuman medic1, ActorHuman medic2)
        {
            List<Actor> medics = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> wounded_list = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> buildings = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<object> slots = ObjectPool.GetFromGenericPool<List<object>>();

            // Picks the ambulance slot before the medics' behaviours are purged.
            HolderSlot slotAmbulance = ccsAmbulance.Holder.FindPatientSlotFor(wounded);

            medic1.PurgeBehaviours();
            medic2.PurgeBehaviours();

            float energyLoss = Shifts.job_transport_base.enegy_loss_float * Shifts.job_transport_mod_ambulance_ccs.enegy_loss_float;
            medic1.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));
            medic2.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));

            medics.Add(medic1);
            medics.Add(medic2);
            wounded_list.Add(wounded);
            buildings.Add(ccsAmbulance);
            slots.Add(slotAmbulance);
            _player.Orders.CreateBehaviour(BehaviourType.Carry, medics, wounded_list, buildings, slots);

            ObjectPool.ReturnToGenericPool(medics);
            ObjectPool.ReturnToGenericPool(wounded_list);
            ObjectPool.ReturnToGenericPool(buildings);
            ObjectPool.ReturnToGenericPool(slots);

            // The pending count is read as an int and stored with a 1.05 offset. Example: 2
            // pending becomes 3.05, which reads back as 3.
            int amountPending = (int)ccsAmbulance.GetParam("CCSAmbulancePendingWoundedCount");
            ccsAmbulance.SetParamModifier("CCSAmbulancePendingWoundedCount", amountPending + 1.05f);
        }

        /// <summary>
        /// Carries a casualty with the medic and its partner. A doctor carried to staff lodging
        /// gets a Worker slot and is registered as a resting target there. Everyone else gets a
        /// patient slot. The energy modifier depends on the destination, with train station pickups
        /// costing differently; other destinations use a modifier of 1.
        /// </summary>
        private void CarryWoundedTo(string buildingType, ActorHuman wounded, ActorHuman medic)
        {
            ActorBuilding targetBuilding = _player.Actors.FindBuilding(buildingType);

            List<Actor> medics = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> wounded_list = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<Actor> buildings = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<object> slots = ObjectPool.GetFromGenericPool<List<object>>();

            HolderSlot slotToCarry;
            if (wounded.IsJob("doctor") && targetBuilding.IsType("staff_lodging"))
            {
                slotToCarry = targetBuilding.Holder.GetSlotForActor(wounded, SlotType.Worker);
                targetBuilding.CurrentBehaviour.AddTarget(wounded);
            }
            else
            {
                slotToCarry = targetBuilding.Holder.FindPatientSlotFor(wounded);
            }

            medic.PurgeBehaviours();
            ActorHuman medic2 = medic.GetSideData<ActorSideDataMedicTeam>().Partner;
            medic2.PurgeBehaviours();

            float energyLoss;
            switch (buildingType)
            {
                case "casualty_clearing_station":
                    {
                        energyLoss = Shifts.job_transport_mod_trenches_asd.enegy_loss_float;
                        break;
                    }
                case "admission_tent":
                    {
                        ActorBuilding actorContaining = wounded.ActorContaining as ActorBuilding;
                        if (actorContaining != null && actorContaining.TypeNoTier == "train_station")
						{
                            energyLoss = Shifts.job_transport_mod_trainstation_ccs.enegy_loss_float;
                        }
                        else
						{
                            energyLoss = Shifts.job_transport_mod_asd_ccs.enegy_loss_float;
                        }
                        break;
                    }
                case "rehab_tent":
                    {
                        energyLoss = Shifts.job_transport_mod_hospital_rehab.enegy_loss_float;
                        break;
                    }
                default:
                    {
                        energyLoss = 1f;
                        break;
                    }
            }

            energyLoss = Shifts.job_transport_base.enegy_loss_float * energyLoss;
            medic.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));
            medic2.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));

            medics.Add(medic);
            medics.Add(medic2);
            wounded_list.Add(wounded);
            buildings.Add(targetBuilding);
            slots.Add(slotToCarry);
            _player.Orders.CreateBehaviour(BehaviourType.Carry, medics, wounded_list, buildings, slots);

            ObjectPool.ReturnToGenericPool(medics);
            ObjectPool.ReturnToGenericPool(wounded_list);
            ObjectPool.ReturnToGenericPool(buildings);
            ObjectPool.ReturnToGenericPool(slots);
        }

        private bool CanCarryDeadToCemetery(ActorHuman cadaver)
        {
            ActorBuilding actorContaining = cadaver.ActorContaining as ActorBuilding;
            // Bodies already in the cemetery are left where they are. Bodies in a vehicle wait
            // until it is unloading.
            if (actorContaining != null && ActorBuilding.IsTypeCompatible(actorContaining.Type, "cemetery"))
            {
                return false;
            }

            ActorVehicle actorVehicle = cadaver.ActorContaining as ActorVehicle;
            if (actorVehicle && !actorVehicle.IsCurrentBehaviour(BehaviourType.WaitUntillEmpty))
            {
                return false;
            }

            ActorBuilding cemetery = _player.Actors.FindBuilding("cemetery");
            if (cemetery == null)
            {
                return false;
            }

            // Requires an empty Dead slot for this body. CarryDeadToCemetery asks for the same
            // slot again when it issues the order.
            return cemetery.Holder.FindEmptySlot(cadaver, SlotType.Dead) != null;
        }

        private void CarryDeadToCemetery(ActorHuman cadaver, ActorHuman medic1, ActorHuman medic2)
        {
            ActorBuilding cemetery = _player.Actors.FindBuilding("cemetery");
            HolderSlot slot = cemetery.Holder.FindEmptySlot(cadaver, SlotType.Dead);

            medic1.PurgeBehaviours();
            medic2.PurgeBehaviours();

            float energyLoss;
            switch (cadaver.ActorContaining as ActorBuilding)
            {
                // Only a body lying in a building whose untiered type is "hospital" uses the
                // hospital route cost. Bodies anywhere else use the CCS route cost.
                case var typeOfBuilding when typeOfBuilding != null && typeOfBuilding.TypeNoTier == "hospital":
                    {
                        energyLoss = Shifts.job_transport_mod_hospital_cemetery.enegy_loss_float;
                        break;
                    }
                default:
                    {
                        energyLoss = Shifts.job_transport_mod_ccs_cemetery.enegy_loss_float;
                        break;
                    }
            }

            energyLoss = Shifts.job_transport_base.enegy_loss_float * energyLoss;
            medic1.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));
            medic2.ChangeStat(STAT_ENERGY, (int)(-energyLoss * Actor.STAT_RESOLUTION));

            List<Actor> medics = ObjectPool.GetFromGenericPool<List<Actor>>();

            medics.Add(medic1);
            medics.Add(medic2);

            _player.Orders.CreateBehaviour(BehaviourType.Carry, medics, cadaver, cemetery, slot);

            ObjectPool.ReturnToGenericPool(medics);
        }

        /// <summary>
        /// Finds the doctor's Worker slot in the hospital: the occupied one if the doctor is
        /// inside, else a reserved Worker slot, else the best empty one, which is reserved on the
        /// spot. It returns that slot's linked slot, or null when the hospital is null or no slot
        /// exists.
        /// </summary>
        public static HolderSlot FindDoctorsPatientBed(ActorHuman doctor, ActorBuilding hospital)
        {
            if (hospital == null)
            {
                return null;
            }

            HolderSlot slot = null;

            if(doctor.ActorContaining as ActorBuilding == hospital)
            {
                slot = hospital.Holder.GetActorsSlot(doctor);
            }
            if (slot == null || slot.Type != SlotType.Worker)
            {
                slot = hospital.Holder.GetActorsReservedSlot(doctor, SlotType.Worker);
            }
            if (slot == null)
            {
                slot = hospital.Holder.FindBestEmptySlot(doctor, SlotType.Worker, false, true);
                if (slot)
                {
                    slot.Reserve(doctor);
                }
            }

            if (slot != null)
            {
                return slot.LinkedSlot;
            }
            
            return null;
        }

        #endregion

        #region Nurses

        /// <summary>
        /// Same order as for engineers: rest first, then task assignment, then routing of whoever
        /// is still idle.
        /// </summary>
        private void ProcessIdleNurses()
        {
			ProcessRest("nurse");
			ProcessNursesWork();
            ProcessWait("nurse", "admission_tent");
        }

        private void ProcessNursesWork()
        {
            ProcessTaskWork("nurse");
        }

        #endregion

        #region Soldiers

        /// <summary>
        /// Soldier balancing hangs on the end of each defense, not on the refresh pass.
        /// </summary>
        private void InitializeSoldiers()
        {
            Events.Gameplay.Combat.OnDefenseComplete += ProcessPOISoldierSharing;
        }

        private void DisposeSoldiers()
        {
            Events.Gameplay.Combat.OnDefenseComplete -= ProcessPOISoldierSharing;
        }

        private void ProcessIdleSoldiers()
        {
            // If any soldier was sent to a defensive point, scouts and soldiers are not routed
            // home in this pass; that waits for a later refresh.
            if(ProcessSoldiersWork())
            {
                return;
            }
            
            ProcessWait("scout_member", "scout_tent");
            ProcessWait("scout", "scout_tent");
            ProcessWait("soldier", "soldiers_camp");
        }

        /// <summary>
        /// returns true when at least one soldier was sent to a defensive point
        /// </summary>
        private bool ProcessSoldiersWork()
        {
            // Acts on each idle soldier's post-rehab decision: 1 returns to combat, 2 is released
            // for drafts, 3 is convalescence. OnActorSentFromRehab is raised for every soldier on
            // every pass, including decision 0. It returns true if any soldier was added to a
            // defensive point.
            var list = _idleWorkers["soldier"];
            bool poiActivity = false; 

            List<ActorBuilding> operatedBuildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

            var combatRoom = _player.Actors.FindBuildingRoom("includingPlace");
            _player.Actors.GetAllBuildings(ref operatedBuildings, "poi");

            for (int i = 0; i < list.Count; i++)
            {
                var actor = list[i];

                if(actor.ConsideredCivilian)
                {
                    continue;
                }

                int post_rehab_decision = (int)actor.GetParam("PostRehabDecision");
                Events.Actors.States.OnActorSentFromRehab.Invoke(actor, post_rehab_decision);
                switch (post_rehab_decision)
                {
                    //Goes back into combat
                    case 1:
                        {
                            // A soldier first walks to the combat room; a new order is given only
                            // if it has no behaviour. Only once inside, or when flagged as an
                            // emergency soldier, does it get a defensive point.
                            if(!combatRoom.Building.Holder.IsActorInside(actor) && actor.GetParamFlag("emergencySoldier") == false)
                            {
                                if (actor.CurrentBehaviour == null)
                                {
                                    _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, combatRoom.Building);
                                }
                                continue;
                            }

                            if (operatedBuildings.Count <= 0)
                            {
                                continue;
                            }

                            ActorBuilding chosenDefPoint = null;
                            int chosenPointPriority = -1;
                            // The emergency flag is cleared once the soldier is handled here.
                            actor.SetParamModifier("emergencySoldier", 0);
                            for (int j = 0; j < operatedBuildings.Count; j++)
                            {
                                int gettingSoldiers = operatedBuildings[j].Holder.GetAvailableSlotsCount("soldier", true);

                                //if actor reserved this slot we should bring him only to it
                                if (operatedBuildings[j].Holder.GetActorsReservedSlot(actor) != null)
                                {
                                    // A slot reserved for this soldier wins outright. Priority 1
                                    // makes sure the check below passes.
                                    chosenDefPoint = operatedBuildings[j];
                                    chosenPointPriority = 1;
                                    break;
                                }

                                // Otherwise the point with the most free soldier slots wins, and
                                // ties keep the earlier point. Example: free counts 2, 0, 3 pick
                                // the third point.
                                if (chosenDefPoint == null || gettingSoldiers > chosenPointPriority)
                                {
                                    chosenDefPoint = operatedBuildings[j];
                                    chosenPointPriority = gettingSoldiers;
                                    continue;
                                }
                            }

                            // A best count of 0 means every point is full, so the soldier waits.
                            if (chosenPointPriority <= 0)
                            {
                                continue;
                            }

                            (chosenDefPoint.CurrentBehaviour as AIBehaviourDefensivePointLoop).AddTarget(actor);
                            poiActivity = true;
                            continue;
                        }

                    //Relese - turns into drafts
                    case 2:
                        {
                            
                            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                            // Combat power is clamped to at least 1. Example: power 4 with 3
                            // drafts per point yields 12 drafts before the soldier leaves by
                            // train.
                            int releaseResources = Mathf.Clamp((int)actor.GetParam("CombatPower"), 1, Etc.combat_power.upgrade_max_int) * Etc.sending_soldiers.drafts_per_cp_int;
                            player.Resources["military_drafts"] += releaseResources;
                            Events.Gameplay.Workers.OnResourceCreationProgress.Invoke("military_drafts", releaseResources);
                            _player.Orders.CreateBehaviour(BehaviourType.DespawnByTrain, actor);
                            continue;
                        }

                    //Convalescence
                    case 3:
                        {
                            // The soldier now counts as a civilian, so the filters in this class
                            // skip it afterwards. A one-minute wait is its last order here.
                            actor.SetParamModifier("ConsideredCivilian", 1);
                            GrantMoraleForRelease(actor);
                            (_player.Orders.CreateBehaviour(BehaviourType.WaitForTime, actor) as AIBehaviourWaitForTime).WaitTimeInMinutes = 1;
                            continue;
                        }
                }

                // Each decision case ends with continue, so this line is reached only for other
                // values, such as 0. A healthy soldier in the surgical ward then gets decision 1.
                ActorBuilding actorInside = actor.ActorContaining as ActorBuilding;
                if(actorInside && actorInside.IsType("hospital_surgical_ward") && actor.IsHealthy())
                {
                    actor.SetParamModifier("PostRehabDecision", 1);
                }
            }

            ObjectPool.ReturnToGenericPool(operatedBuildings);

            return poiActivity;
        }

        /// <summary>
        /// Static, so any caller can request it without a manager reference. The salvo fires on the
        /// next unpaused Tick.
        /// </summary>
        public static void RequestSalvoOfHonor()
        {
            _queuedSalvo = true;
        }

        public static void GrantMoraleForRelease(ActorHuman soldier)
        {
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			// Same clamp as for drafts, using the morale rate. Example: power 0 counts as 1,
			// giving exactly one morale rate.
			int releaseResources = Mathf.Clamp((int)soldier.GetParam("CombatPower"), 1, Etc.combat_power.upgrade_max_int) * Etc.sending_soldiers.morale_per_cp_int;
            player.Metadata["globalMorale"] += releaseResources;
        }

        /// <summary>
        /// executed after finishing processing control points to balance all defenders
        /// </summary>
        private void ProcessPOISoldierSharing()
        {
            // After a defense, defenders are spread evenly. The average is found by integer
            // division, and each point above it hands its last fetched defender to the point with
            // the fewest until it reaches the average. Example: 5, 1, 0 average to 2 and become 4,
            // 1, 1, then 3, 2, 1, then 2, 2, 2.
            List<Actor> unitsResult = ObjectPool.GetFromGenericPool<List<Actor>>();
            List<AIBehaviourDefensivePointLoop> PoIs = ObjectPool.GetFromGenericPool<List<AIBehaviourDefensivePointLoop>>();
            List<Actor> defendersList = ObjectPool.GetFromGenericPool<List<Actor>>();

            _player.Actors.GetAllActorsWithBehaviour(ref unitsResult, BehaviourType.DefensivePointLoop, false);
            int amountInPOIs = 0;

            foreach (var actor in unitsResult)
            {
                // Only buildings run defensive point loops. Soldiers found by the behaviour query
                // are ignored here.
                if (actor is ActorBuilding == false)
                    continue;

                AIBehaviourDefensivePointLoop poiBehaviour = (actor.CurrentBehaviour as AIBehaviourDefensivePointLoop);

                PoIs.Add(poiBehaviour);
                amountInPOIs += poiBehaviour.TargetsCount;
            }

            // Mathf.Max keeps the divisor at least 1 when no points exist, and integer division
            // drops any remainder.
            amountInPOIs /= Mathf.Max(1, PoIs.Count);
            if (amountInPOIs > 0)
            {
                for (int i = 0; i < PoIs.Count; i++)
                {
                    AIBehaviourDefensivePointLoop poiBehaviour = PoIs[i];

                    while (poiBehaviour.TargetsCount > amountInPOIs)
                    {
                        // The search for the fewest-defender point starts at index 0 and never
                        // compares candidate j against point i itself.
                        int minDefendersID = 0;
                        for (int j = minDefendersID + 1; j < PoIs.Count; j++)
                        {
                            if (j != i && PoIs[minDefendersID].TargetsCount > PoIs[j].TargetsCount)
                                minDefendersID = j;
                        }

                        //Break if all were equal
                        if (minDefendersID >= PoIs.Count || PoIs[minDefendersID].TargetsCount >= poiBehaviour.TargetsCount)
                            break;

                        //Get soldiers from strongest POIs
                        poiBehaviour.FetchTargets(ref defendersList);
                        // The last fetched defender has its behaviour cleared before the weaker
                        // point adds it as a target.
                        Actor soldier = defendersList[defendersList.Count - 1];
                        soldier.ClearBehaviour();
                        defendersList.Remove(soldier);

                        PoIs[minDefendersID].AddTarget(soldier);
                        defendersList.Clear();
                    }
                }
            }

            ObjectPool.ReturnToGenericPool(unitsResult);
            ObjectPool.ReturnToGenericPool(PoIs);
            ObjectPool.ReturnToGenericPool(defendersList);
        }
        #endregion
        #region Tasks

        /// <summary>
        /// Exposes the live, priority-sorted list. Changes through this reference affect dispatch
        /// directly.
        /// </summary>
        public List<WorkerTask> WorkerTasks
        {
            get
            {
                return _workerTasks;
            }
        }

        /// <summary>
        /// Gives each task, in sorted order, at most one worker per pass. Candidates are idle
        /// actors of the job already inside the task's building and compatible with the task. A
        /// candidate farther from the room than the current pick is skipped. The chosen actor is
        /// purged and assigned.
        /// </summary>
        private void ProcessTaskWork(string job)
        {
            List<ActorHuman> actors;
            _idleWorkers.TryGetValue(job, out actors);
            if (actors == null || actors.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _workerTasks.Count; i++)
            {
                WorkerTask task = _workerTasks[i];
                ActorHuman assignedActor = null;
                WorkerTask assignedTask = null;

                // Distances are measured to the room's transform, not to the building.
                Vector3 room = task.Target.TargetRoom.transform.position;
                for (int j = 0; j < actors.Count; j++)
                {
                    ActorHuman actor = actors[j];

                    if (actor.ActorContaining != task.Target.TargetRoom.Building)
                    {
                        continue;
                    }

                    int bestPriority = int.MinValue;
                    if (task.IsWorkerCompatible(actor))
                    {
                        Vector3 position = assignedActor != null ? assignedActor.transform.position : Vector3.zero;
                        Vector3 actorPosition = actor.transform.position;

                        if (assignedActor != null)
                        {
                            float actorDistance = Vector3.Distance(actorPosition, room);
                            float assignedDistance = Vector3.Distance(position, room);
                            if (actorDistance > assignedDistance)
                            {
                                continue;
                            }
                        }

                        // A task's score is its base priority plus the actor's priority for the
                        // task tag, or the priority_base_value game constant when the actor has no
                        // entry.
                        int priority = task.GetPriority() + (actor.Priorities.ContainsKey(task.PriorityTag) ? actor.Priorities[task.PriorityTag] : GameConsts.Int("priority_base_value"));

                        // A "create" task replaces the pick with every compatible candidate that
                        // passes the distance check.
                        if (task.Type == "create" || priority > bestPriority)
                        {
                            assignedTask = task;
                            assignedActor = actor;
                        }
                    }
                }

                if (assignedActor != null && assignedTask != null)
                {
                    assignedActor.PurgeBehaviours();
                    assignedTask.AssignWorker(assignedActor);
                }
            }
        }

        public bool CheckIfTaskExists(IWorkerTaskTarget target, string taskType, string taskKey)
        {
            return FindTask(target, taskType, taskKey) != null;
        }

        /// <summary>
        /// Ignores other players' targets. An existing task is restarted only when a key is given.
        /// A new task is created, started, and immediately followed by a sort plus engineer and
        /// nurse processing outside Tick.
        /// </summary>
        private void OnTaskCreated(IWorkerTaskTarget target, string taskType, string taskKey)
        {
            if (target.Owner != _player.Index)
            {
                return;
            }

            WorkerTask task = FindTask(target, taskType, taskKey);
            if (task != null)
            {
                if (string.IsNullOrEmpty(taskKey))
                {
                    return;
                }
                task.Start();
                return;
            }
            task = CreateTask(target, taskType, taskKey);
            task.Start();
            RefreshTasks();
        }

        /// <summary>
        /// Engineers whose assigned task key matches are unassigned and sent back to staff lodging
        /// before Finish. Finish then idles them, as WorkerTaskUpgrade.OnFinish shows. The task
        /// leaves the active list and goes into the pool for its type.
        /// </summary>
        private void OnTaskCompleted(IWorkerTaskTarget room, string taskType, string taskKey)
        {
            if (room.Owner != _player.Index)
            {
                return;
            }

            WorkerTask task = FindTask(room, taskType, taskKey);
            if (task == null)
            {
                return;
            }

            foreach (ActorHuman actor in task.Workers)
            {
                var actorSideData = actor.GetSideData<ActorSideDataWorker>();
                if (actor.JobNoTier == "engineer" && actorSideData.AssignedTaskType == taskKey)
                {
                    actorSideData.AssignTask(null);
                    actorSideData.AssignBuilding("staff_lodging");
                }
            }

            // Removed before Finish, so the follow-up RefreshTasks no longer offers this task.
            _workerTasks.Remove(task);

            task.Finish();

            Stack<WorkerTask> tasksPool;
            if (!_workerTasksPool.TryGetValue(taskType, out tasksPool) || tasksPool == null)
            {
                _workerTasksPool[taskType] = tasksPool = new Stack<WorkerTask>(100);
            }

            tasksPool.Push(task);
            RefreshTasks();
        }

        /// <summary>
        /// Assigns the worker to the first task with this key, and calls Start every time a worker
        /// joins.
        /// </summary>
        private void OnWorkerAssignedToTask(ActorHuman worker, string taskKey)
        {
            WorkerTask task = FindTaskByKey(taskKey);
            if (task != null)
            {
                task.AssignWorker(worker);
                task.Start();
            }
        }

        /// <summary>
        /// Looks up the first task that lists the worker and removes the worker only if that task's
        /// key matches.
        /// </summary>
        private void OnWorkerRemoveFromTask(ActorHuman worker, string taskKey)
        {
            WorkerTask task = FindTaskByWorker(worker);
            if (task != null && task.TaskKey == taskKey)
            {
                task.RemoveWorker(worker);
            }
        }

        /// <summary>
        /// Matches by room and type only. Any task key counts.
        /// </summary>
        public bool OnTaskExist(IWorkerTaskTarget room, string taskType)
        {
            for (int i = 0; i < _workerTasks.Count; i++)
            {
                if (_workerTasks[i].Room == room.TargetRoom && _workerTasks[i].Type.Equals(taskType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// List.Sort uses WorkerTask.CompareTo, so higher priority comes first. Engineer and nurse
        /// processing runs immediately, including their rest and routing steps.
        /// </summary>
        private void RefreshTasks()
        {
            _workerTasks.Sort();
            ProcessIdleEngineers();
            ProcessIdleNurses();
        }

        /// <summary>
        /// An empty key matches any task of that type on the target. A non-empty key must match
        /// exactly. The first match in sorted order is returned.
        /// </summary>
        private WorkerTask FindTask(IWorkerTaskTarget target, string type, string taskKey)
        {
            if(string.IsNullOrEmpty(taskKey))
            {
                for (int i = 0; i < _workerTasks.Count; i++)
                {
                    if (_workerTasks[i].Type == type && _workerTasks[i].Target == target)
                    {
                        return _workerTasks[i];
                    }
                }
            }
            else
            {
                for (int i = 0; i < _workerTasks.Count; i++)
                {
                    if (_workerTasks[i].Type == type && _workerTasks[i].Target == target && _workerTasks[i].TaskKey == taskKey)
                    {
                        return _workerTasks[i];
                    }
                }
            }
            return null;
        }

        public WorkerTask FindTaskByKey(string taskKey)
        {
            for (int i = 0; i < _workerTasks.Count; i++)
            {
                if (_workerTasks[i].TaskKey == taskKey)
                {
                    return _workerTasks[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The caller's list is cleared and refilled only when the key is found. Workers whose side
        /// data points to another task are left out; actors without side data are included.
        /// </summary>
        public void GetTaskWorkers(string taskKey, ref List<Actor> workers)
        {
            WorkerTask task = FindTaskByKey(taskKey);
            if (task != null)
            {
                workers.Clear();
                foreach (ActorHuman worker in task.Workers)
                {
                    ActorSideDataWorker sideData = worker.GetSideData<ActorSideDataWorker>();
                    if(sideData == null || sideData.AssignedTaskType == taskKey)
                    {
                        workers.Add(worker);
                    }
                }
            }
        }

        private WorkerTask FindTaskByWorker(ActorHuman worker)
        {
            for (int i = 0; i < _workerTasks.Count; i++)
            {
                if (_workerTasks[i].Workers.Contains(worker))
                {
                    return _workerTasks[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the type strings to task classes. An unrecognised type leaves task null, and
        /// AssignTarget then throws a NullReferenceException. The new task is appended unsorted;
        /// RefreshTasks sorts the list afterwards.
        /// </summary>
        private WorkerTask CreateTask(IWorkerTaskTarget target, string type, string key)
        {
            WorkerTask task = null;
            switch (type)
            {
                case "upgrade":
                {
                    task = new WorkerTaskUpgrade(_player, key);
                    break;
                }
                case "construct":
                {
                    task = new WorkerTaskConstruct(_player, key);
                    break;
                }
                case "constructBuilding":
                {
                    task = new WorkerTaskConstructBuilding(_player, key);
                    break;
                }
                case "create":
                {
                    task = new WorkerTaskCreateItem(_player, key);
                    break;
                }
                case TASK_BURYING:
                    {
                        task = new WorkerTaskBury(_player, key);
                        break;
                    }
                case "repair":
                    {
                        task = new WorkerTaskRepairBuilding(_player, key);
                        break;
                    }
                case "identifyWound":
                    {
                        task = new WorkerTaskIdentifyWounded(_player, key);
                        break;
                    }
            }
            task.AssignTarget(target);
            _workerTasks.Add(task);
            return task;
        }

        #endregion
        #endregion
    }
}
