/*
 * Abstract MonoBehaviour base for pooled actors. It tracks each actor's owner, save index, stats,
 * timed states, a stack of AI behaviours, tunable parameters, a medical history and an optional
 * swapped-in model. Awake caches components and the shared navmesh and stat constants. AssignOwner
 * registers the actor with a player and calls ResetStats, which rebuilds stats, states and
 * parameters from the data table. Update accumulates game time and calls RareUpdate for each whole
 * unit that passes; there states tick, queued stat changes are applied through resistances, and a
 * fall of Health to zero runs KillActor, which with DisposeActor tears the actor down and returns
 * it to its pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Base;
using FMODUnity;
using UnityEngine;
using UnityEngine.AI;
using static Base.GameData;

namespace FieldHospital
{
    public abstract class Actor : MonoBehaviour, IAutoPoolable, ISelectable, IHUDIcon, ICutsceneCameraContainer, ICommunicateCallback, IIconTarget,
        IReplacableModel
    {
        #region static

        /// <summary>
        /// Next ID handed out by GetIndex(forced: true). It starts at the bottom of the forced
        /// range 1000000–1010000, and SetIndex raises it past any forced ID that is loaded.
        /// </summary>
        private static int _lastForcedId = 1000000;
        /// <summary>
        /// Last regular ID handed out. GetIndex increments it before use, so the first regular ID
        /// is 1, and SetIndex raises it past loaded IDs.
        /// </summary>
        private static int _lastIndex = 0;
        /// <summary>
        /// Read once from GameConsts by the first Awake that still finds it at 0, then shared by
        /// all actors.
        /// </summary>
        public static int STAT_RESOLUTION { get; private set; }
        /// <summary>
        /// Area mask for NavMesh queries, built once in Awake; 0 doubles as "not yet built".
        /// </summary>
        public static int WALKABLE_NAV_MESH = 0;

        #endregion

        #region Unity  messages

        /// <summary>
        /// One-based player number for InitializeAutoOwner: 0 means no automatic owner, and any
        /// other value assigns player autoOwner - 1.
        /// </summary>
        [HeaderAttribute("Debug"), SerializeField, PlayerOwner] protected int autoOwner;

        [HeaderAttribute("Config"), SerializeField]
        Transform iconOffsetPos;

        [SerializeField] bool dontShowIcon;
        [SerializeField] Transform vfxHitPos;

        private const int FORCED_ID_RANGE_START = 1000000;
        private const int FORCED_ID_RANGE_END = 1010000;
        private bool _blockVisualAids;
        /// <summary>
        /// Re-entrancy guard for KillActor, set only while KillActorInner runs.
        /// </summary>
        private bool _inKillLoop;

        protected virtual void Awake()
        {
            // Returning early outside play mode keeps edit-mode instances from touching static
            // state or registering the collider.
            if (!Application.isPlaying)
                return;

            _inKillLoop = false;

            if (STAT_RESOLUTION == 0)
                STAT_RESOLUTION = GameConsts.Int("actor_stat_resolution");

            if (WALKABLE_NAV_MESH == 0)
            {
                // Each named area's index becomes one bit; for example, areas 0 and 3 give 0b1001.
                // The OR of all eight bits is the mask later passed to SamplePosition.
                WALKABLE_NAV_MESH = (1 << NavMesh.GetAreaFromName("Walkable")) |
                                    (1 << NavMesh.GetAreaFromName("Grass")) |
                                    (1 << NavMesh.GetAreaFromName("Dirt")) |
                                    (1 << NavMesh.GetAreaFromName("DirtHard")) |
                                    (1 << NavMesh.GetAreaFromName("Field")) |
                                    (1 << NavMesh.GetAreaFromName("Cobblestone")) |
                                    (1 << NavMesh.GetAreaFromName("Building")) |
                                    (1 << NavMesh.GetAreaFromName("DirtRoad"));
            }

            Collider = GetComponent<Collider>();
            // This goes through the Animator setter, where the first non-null value becomes the
            // original animator and any later one a replacement.
            Animator = GetComponentInChildren<Animator>();
            Selection = GetComponent<Selection>();
            Holder = GetComponent<ActorHolder>();

            // Registers a collider-to-actor pair so the collider can be matched to this
            // ISelectable. OnDestroy removes the pair under the same condition.
            if (Selection && Collider)
                ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(Collider, this);

            CutsceneCamera = GetComponentInChildren<CutsceneCamera>();
            _sideData = GetComponent<ActorSideData>();

            PhysicalSize = GetPhysicalSize();

            // With no players set up, the object is switched off right away.
            if (PlayersManager.PlayersCount == 0)
                gameObject.SetActive(false);

            Emitters = GetComponentsInChildren<StudioEventEmitter>();

            // -1 marks an unowned actor; AssignOwner and DisposeActor only touch a player's actor
            // list when Owner > -1.
            Owner = -1;

            // Subclasses that override InitializeIndexOnAwake get their index here; otherwise
            // AssignOwner assigns it.
            if (InitializeIndexOnAwake)
                Index = GetIndex();
        }

        private void OnDisable()
        {
            // Whenever the component is disabled, Owner goes back to -1, the unowned marker.
            Owner = -1;
        }

        /// <summary>
        /// Hands out save IDs from two separate ranges: forced IDs count up from 1000000, and
        /// regular IDs count up from 1 and skip the forced range.
        /// </summary>
        protected virtual int GetIndex(bool forced = false)
        {
            // Another set is used for objects like debris/trenches/other dispoable items on the map so that
            // we never accidentally save them along with hospitalized actors
            if (forced)
                return _lastForcedId++;

            // When loading the game we reinitialize actors (which leaves their index intact)
            // we don't want to overwrite the index then or else the references will repoint to the actors
            // which were spawned already and we'll be missing actors that were saved
            if (GameSave.LoadPending && Index != 0)
                return Index;

            // The increment comes first, so the stored value is always the last ID given out.
            _lastIndex++;

            // Jumps over the reserved block. For example, 999999 becomes 1000000 after the
            // increment, which falls inside the range and is replaced by 1010001.
            if (_lastIndex >= FORCED_ID_RANGE_START && _lastIndex <= FORCED_ID_RANGE_END)
                _lastIndex = FORCED_ID_RANGE_END + 1;
            return _lastIndex;
        }

        /// <summary>
        /// Restores a saved index during loading and pushes the matching counter past it, so later
        /// GetIndex calls cannot hand out the same ID again.
        /// </summary>
        public void SetIndex(int index)
        {
            // Only valid while GameSave.LoadPending is set; outside loading it logs an error and
            // leaves Index unchanged.
            if (!GameSave.LoadPending)
            {
                Debug.LogError("Impossible to set actor's index outside of the loading loop!");
                return;
            }

            Index = index;
            // Regular IDs: for example, loading 57 while _lastIndex is 40 sets _lastIndex to 58
            // and returns.
            if (Index < FORCED_ID_RANGE_START || Index > FORCED_ID_RANGE_END)
            {
                if (Index >= _lastIndex)
                {
                    _lastIndex = Index + 1;
                    return;
                }
            }
            // Forced IDs reach this check. For example, loading 1000005 while the counter is
            // 1000002 moves the counter to 1000006.
            if (Index >= _lastForcedId)
                _lastForcedId = Index + 1;
        }

        public virtual void ToggleCollider(bool state)
        {
            if (Collider)
                Collider.enabled = state;
        }

        public virtual void InitializeAutoOwner()
        {
            // For example, autoOwner 2 assigns player 1.
            if (autoOwner > 0)
                AssignOwner(autoOwner - 1);
        }

        /// <summary>
        /// Approximate footprint width from the collider: the diameter for a capsule or sphere,
        /// twice the horizontal diagonal for a box, and 1 when no supported collider is found.
        /// </summary>
        protected virtual float GetPhysicalSize()
        {
            var cap = Collider as CapsuleCollider;
            if (cap)
                return cap.radius * 2;

            var sph = Collider as SphereCollider;
            if (sph)
                return sph.radius * 2;

            var box = Collider as BoxCollider;

            // For a 3×4 box (x by z) the diagonal is 5, so the size is 10. The y size is ignored
            // and the transform's scale is not applied.
            if (box)
                return Mathf.Sqrt(box.size.x * box.size.x + box.size.z * box.size.z) * 2;

            return 1;
        }

        protected virtual void OnDestroy()
        {
            if (!Application.isPlaying)
                return;

            if (Selection && Collider)
                ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(Collider);
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// Order matters here. The index is fixed first, the actor leaves the previous owner's list
        /// and Owner changes, then ResetStats rebuilds stats and params. Only after that is the
        /// actor added to the new owner's list and the change event fired.
        /// </summary>
        public void AssignOwner(int id, bool forceAssignIndex = false)
        {
            // A forced index is always drawn again from the forced range. Otherwise an index is
            // drawn here only when Awake did not assign one and no save is loading, since SetIndex
            // supplies it during loading.
            if (forceAssignIndex || (!InitializeIndexOnAwake && !GameSave.LoadPending))
                Index = GetIndex(forceAssignIndex);

            // A fresh actor has Owner -1 from Awake, so no list removal happens for it.
            if (Owner > -1)
                (PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent).Actors.RemoveActor(this);
            AssignOwnerInner(id);

            ResetStats();

            (PlayersManager.GetPlayerAgent(id) as PlayerGameAgent).Actors.AddActor(this);

            Events.Actors.States.OnOwnerChange.Invoke(this);

            Controllable = true;

            if (_sideData != null)
                _sideData.OnActorOwnerAssigned();

            // Behaviour-tree priorities start empty for every new owner.
            Priorities = new Dictionary<string, int>();
        }

        #endregion

        #region IAutoPool

        public PoolableObject Poolable { get; private set; }

        #endregion

        #region ISelectable

        /// <summary>
        /// One numeric stat. ApplyStatChanges and forced sets keep value within [minValue,
        /// maxValue]. restValue is what ResetStats restores, pendingChange collects ChangeStat
        /// calls until the next RareUpdate, and resistStat names a parameter, read through
        /// GetParam, that damps negative changes.
        /// </summary>
        protected struct Stat
        {
            public int value;
            public int maxValue;
            public int minValue;
            public int restValue;
            public int pendingChange;
            public string resistStat;
        }

        public int GetStat(int stat) => stats[stat].value;

        /// <summary>
        /// value divided by maxValue as a float; a maxValue of 0 gives NaN or infinity instead of
        /// throwing.
        /// </summary>
        public float GetStatPercent(int stat) => (float) stats[stat].value / stats[stat].maxValue;

        /// <summary>
        /// Three modes. force sets the value outright (clamped), setOnlyRawValue sets it with no
        /// clamp, and the default queues a relative change in pendingChange, which is applied on
        /// the next RareUpdate.
        /// </summary>
        public void ChangeStat(int stat, int change, bool force = false, bool setOnlyRawValue = false)
        {
            // With the nokill cheat on, negative changes to owner 0's actors are dropped. With
            // superkill on, any negative change to another owner's actor becomes minus maxValue.
            if (Owner == 0 && change < 0 && DebugConsole.GetCheat("nokill") > 0)
                return;

            if (Owner != 0 && change < 0 && DebugConsole.GetCheat("superkill") > 0)
                change = -stats[stat].maxValue;

            if (force)
            {
                stats[stat].value = Mathf.Clamp(change, stats[stat].minValue, stats[stat].maxValue);
                return;
            }

            if (setOnlyRawValue)
            {
                stats[stat].value = change;
                return;
            }

            // Subclasses may rescale the amount before it is queued; the base returns it
            // unchanged.
            change = ModifyStatChangeAmount(stat, change);

            // Changes to stat 2 grow by one percent per unit of the owner's civilianUnitsCount, a
            // counter AddState raises for each new "disability" state. Integer division truncates
            // toward zero: -10 with a count of 5 gives -1050 / 100 = -10.
            if (stat == 2)
            {
                var civilians_count = (PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent).Metadata["civilianUnitsCount"];
                change = (change * (100 + civilians_count)) / 100;
            }

            // Queued changes add up; nothing touches value until ApplyStatChanges runs.
            stats[stat].pendingChange += change;
        }

        /// <summary>
        /// Sets value to 0 directly, bypassing clamping and the pending queue.
        /// </summary>
        public void ClearStates(int stat) => stats[stat].value = 0;

        protected virtual int ModifyStatChangeAmount(int stat, int changeAmount)
        {
            return changeAmount;
        }

        /// <summary>
        /// restValue is the value ResetStats copies into each stat. force sets it clamped to
        /// [minValue, maxValue]; otherwise the change is added without clamping. Cheat handling is
        /// the same as in ChangeStat.
        /// </summary>
        public void ChangeStatRestingValue(int stat, int change, bool force = false)
        {
            if (Owner == 0 && change < 0 && DebugConsole.GetCheat("nokill") > 0)
                return;

            if (Owner != 0 && change < 0 && DebugConsole.GetCheat("superkill") > 0)
                change = -stats[stat].maxValue;

            if (force)
            {
                stats[stat].restValue = Mathf.Clamp(change, stats[stat].minValue, stats[stat].maxValue);
                return;
            }

            stats[stat].restValue += change;
        }

        protected virtual void ResetPendingStatChanges()
        {
            for (int i = 0; i < stats.Length; i++)
                stats[i].pendingChange = 0;
        }

        /// <summary>
        /// Applies each stat's queued total once. RareUpdate calls it before
        /// ResetPendingStatChanges clears the queue.
        /// </summary>
        protected virtual void ApplyStatChanges()
        {
            for (int i = 0; i < stats.Length; i++)
            {
                if (stats[i].pendingChange != 0)
                {
                    int _pending = stats[i].pendingChange;

                    // for negative changes to stats - apply resistance modifier
                    if (_pending < 0 && !string.IsNullOrEmpty(stats[i].resistStat))
                    {
                        // Resistance is GetParam(resistStat) truncated to int and clamped to 0–100
                        // as a percentage; only negative pending changes are reduced.
                        int resist = (int)GetParam(stats[i].resistStat);
                        if (resist != 0)
                        {
                            resist = Mathf.Clamp(resist, 0, 100);
                            // For example, pending -30 with resist 40 gives -30 * 60 / 100 = -18.
                            // A resist of 150 clamps to 100 and cancels the change entirely.
                            _pending = (_pending * (100 - resist)) / 100;
                        }
                    }

                    // The result is clamped, so a heal beyond maxValue stops at maxValue.
                    stats[i].value = Mathf.Clamp(stats[i].value + _pending, stats[i].minValue, stats[i].maxValue);
                }
            }
        }

        /// <summary>
        /// Returns the actor to its configured starting condition. It clears the kill and dispose
        /// flags, creates stats on first use, disposes all states, copies restValue into value and
        /// rebuilds parameters from the data table. AssignOwner calls it on every change of owner.
        /// </summary>
        public virtual void ResetStats()
        {
            _inKillLoop = false;
            _disposing = false;
            BlockVisualAids = false;

            if (stats == null)
                InitialiseStats();

            // Cached from GetParam("CarryLimit") through GetMaxCarryWeight.
            _maxCarryWeight = GetMaxCarryWeight();

            // States are disposed directly rather than through RemoveState, so no OnStateRemoved
            // or OnStatesChanged events fire here.
            if (_states.Count > 0)
            {
                for (int i = 0; i < _states.Count; i++)
                    _states[i].Dispose();
                _states.Clear();
            }

            for (int i = 0; i < stats.Length; i++)
                stats[i].value = stats[i].restValue;

            // Any modifiers, multipliers or string params set at runtime are dropped before
            // FetchTSVParams refills them from the table.
            paramModifiers.Clear();
            paramMultipliers.Clear();
            stringParams.Clear();

            FetchTSVParams();
        }

        /// <summary>
        /// Creates StatsCount zeroed stats (1 in the base class); subclasses can override either
        /// member.
        /// </summary>
        protected virtual void InitialiseStats()
        {
            stats = new Stat[StatsCount];
        }

        #region Death

        /// <summary>
        /// Ignores actors that are not currently taken from the pool. A call made while a kill is
        /// already running, for example from a death event handler, returns at once instead of
        /// nesting.
        /// </summary>
        public void KillActor(bool dispose = false)
        {
            if (Poolable.Taken == false)
                return;

            if (_inKillLoop)
                return;

            _inKillLoop = true;

            KillActorInner(dispose);

            _inKillLoop = false;
        }

        /// <summary>
        /// Sequence: disable control, fire OnDeathInitial, zero every stat, drop all states, notify
        /// the holder, record a history entry if none exists, let behaviours react, fire OnDeath,
        /// then dispose if asked.
        /// </summary>
        protected virtual void KillActorInner(bool dispose = false)
        {
            Controllable = false;
            if (dispose)
                _disposing = true;

            Events.Actors.States.OnDeathInitial.Invoke(this, dispose);

            for (int i = 0; i < stats.Length; i++)
                stats[i].value = 0;

            PurgeStates();

            if (Holder != null)
                Holder.OnActorDeath(dispose);

            // "actor_medical_history_dead" is added only when the history is still empty.
            if (_history.Count == 0)
                AddHistoryEntry("actor_medical_history_dead");

            // The count is captured first. Each pass notifies whichever behaviour is on top, and
            // the loop stops early once the stack is empty, so it runs at most as many times as
            // there were behaviours at the start.
            int behCount = _behaviours.Count;
            for (int i = 0; i < behCount && !IsIdle; i++)
                CurrentBehaviour.OnPrimaryOrTargetDeath(this);

            Events.Actors.States.OnDeath.Invoke(this, dispose);

            if (dispose)
                DisposeActor();
        }

        /// <summary>
        /// Undoes any model swap, clears history and states, raises OnDispose, removes the actor
        /// from its owner's list and returns it to its pool.
        /// </summary>
        public void DisposeActor()
        {
            ToBeDisposed = false;
            _history.Clear();

            if (ReplacementAnimator || ReplacementModel != null)
                RestoreOriginalModel();

            if (Holder != null)
                Holder.OnActorDispose();

            PurgeStates();

            Events.Actors.States.OnDispose.Invoke(this);

            // This guard skips the list removal when there is no PlayersManager, no owner, or an
            // owner index at or beyond PlayersCount.
            if (PlayersManager.Instance != null && Owner > -1 && PlayersManager.PlayersCount > Owner)
                (PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent).Actors.RemoveActor(this);

            if (Poolable != null)
                ObjectPool.ReturnToPool(Poolable);
        }

        #endregion

        public virtual void OnHover()
        {
        }

        public virtual void OnDehover()
        {
        }

        public virtual void OnSelect()
        {
        }

        public virtual void OnDeselect()
        {
        }

        #endregion

        #region Updates

        protected virtual void AssignOwnerInner(int id)
        {
            Owner = id;
        }

        /// <summary>
        /// Returns a point just outside the collider in the direction of source, snapped to the
        /// walkable navmesh when possible.
        /// </summary>
        public Vector3 FindNearestPointAround(Vector3 source)
        {
            var point = source;
            // For a box, the nearest point on the footprint edge enlarged by 0.5 in x and z. For a
            // sphere or capsule, the point radius + 0.5 from the centre toward source. Other
            // colliders leave source itself.
            if (Collider is BoxCollider box)
                point = PolygonUtility.FindNearestPointOnEdge(transform, new Vector2(box.size.x + 0.5f, box.size.z + 0.5f), source);
            else if (Collider is SphereCollider sphere)
                point = Vector3.MoveTowards(transform.position, source, sphere.radius + 0.5f);
            else if (Collider is CapsuleCollider capsule)
                point = Vector3.MoveTowards(transform.position, source, capsule.radius + 0.5f);

            // Snaps to the nearest walkable area within 5 units; if none is found, the unsnapped
            // point is returned.
            if (NavMesh.SamplePosition(point, out var hit, 5f, WALKABLE_NAV_MESH))
                return hit.position;
            return point;
        }

        /// <summary>
        /// The animator reset runs on unscaled time and the simulation ticks on game time. Nothing
        /// after the timer runs while a save is loading.
        /// </summary>
        protected virtual void Update()
        {
            if (AnimatorRecentlyReplacedTimer > 0)
            {
                // After a model swap the animator runs at speed 1000 for 0.1 unscaled seconds.
                // When this timer runs out, the current Animator goes back to speed 1.
                AnimatorRecentlyReplacedTimer -= Time.unscaledDeltaTime;
                if (AnimatorRecentlyReplacedTimer <= 0)
                    Animator.speed = 1;
            }

            if (GameSave.LoadPending)
                return;

            // Checked once after loading: an actor carrying the "BadEgg_ToDispose" flag is killed
            // and disposed on its first frame.
            if (!_checkedBadEggPostLoad)
            {
                _checkedBadEggPostLoad = true;
                if (GetParamFlag("BadEgg_ToDispose"))
                {
                    KillActor(true);
                    return;
                }
            }

            // Accumulates game time and ticks in whole units. With 2.7 accumulated, RareUpdate(2)
            // runs and 0.7 carries over; below 1 nothing runs.
            _rareUpdateTimer += DayTimeController.TimeFlowDeltaTime;
            if (_rareUpdateTimer < 1)
                return;

            RareUpdate((int)_rareUpdateTimer);
            while (_rareUpdateTimer >= 1)
                _rareUpdateTimer--;
        }

        /// <summary>
        /// One simulation tick covering count time units. States advance and expired ones are
        /// removed, queued stat changes are applied, and if Health drops from above 0 to 0 or below
        /// during this tick, KillActor runs.
        /// </summary>
        protected virtual void RareUpdate(int count)
        {
            var prevHealth = Health;
            for (int i = 0; i < _states.Count; i++)
            {
                _states[i].RareUpdate(count);
                // i-- makes the next pass re-check the slot that the following state shifted into
                // after the removal.
                if (_states[i].ShouldBeDisposed)
                    RemoveState(i--);
            }

            ApplyStatChanges();

            // Only the crossing kills, so an actor already at 0 Health is not killed again on
            // every tick.
            if (prevHealth > 0 && Health <= 0)
                KillActor();

            // Cleared after applying, so the next tick's changes start from zero.
            ResetPendingStatChanges();
        }

        private void LateUpdate()
        {
            // Invalidates the per-frame visibility cache, so IsVisible asks RTSCamera at most once
            // per frame and only when called.
            isVisible = -1;
        }

        public bool IsVisible()
        {
            // -1 means not yet computed this frame; 1 and 0 hold the cached RTSCamera result.
            if (isVisible < 0)
                isVisible = RTSCamera.IsVisible(transform.position) ? 1 : 0;
            return isVisible == 1;
        }

        public virtual void OnHolderEntered(Actor actor)
        {
        }

        public virtual void OnHolderLeft(Actor actor)
        {
        }

        public virtual void OnHolderSlotEntered(Actor actor)
        {
        }

        public virtual void OnHolderSlotLeft(Actor actor)
        {
        }

        #endregion

        public int SelectionPriority => 10;

        #region Actor implementation

        public int Owner { get; private set; }
        public Selection Selection { get; private set; }

        /// <summary>
        /// Returns the replacement animator while a model swap is active, otherwise the original.
        /// The setter ignores null, stores the first value as the original and any later value as
        /// the replacement.
        /// </summary>
        public Animator Animator
        {
            get => ReplacementAnimator == null ? _originalAnimator : ReplacementAnimator;
            set
            {
                if (value == null)
                    return;

                if (_originalAnimator == null)
                {
                    _originalAnimator = value;
                    return;
                }

                ReplacementAnimator = value;
            }
        }

        public Collider Collider { get; private set; }
        public virtual bool IsSelectable => (Collider != null) && (Selection != null);
        public ActorHolder Holder { get; private set; }

        public virtual CutsceneCamera CutsceneCamera { get; private set; }
        public bool Controllable { get; set; }

        /// <summary>
        /// Stat 0 is Health; these properties read 0 before stats exist.
        /// </summary>
        public int Health => stats != null ? stats[0].value : 0;
        public int HealthMax => stats != null ? stats[0].maxValue : 0;
        public int HealthRestingPoint => stats != null ? stats[0].restValue : 0;
        /// <summary>
        /// When HealthMax is 0, the float division 0 / 0 gives NaN rather than throwing.
        /// </summary>
        public float HealthPercentage => (float)Health / HealthMax;

        public Vector3 VfxHitPosition => vfxHitPos != null ? vfxHitPos.position : transform.position;

        public bool HasReplacedModel => ReplacementModel != null;

        public abstract AnimatorParams[] animatorParams { get; }
        protected abstract string[] ParamNamesCell { get; }
        protected abstract string[] ParamValuesCell { get; }
        protected abstract DataRow ActorDataRow { get; }

        /// <summary>
        /// AI behaviour stack; the top entry is the current behaviour.
        /// </summary>
        protected Stack<AIBehaviour> _behaviours = new Stack<AIBehaviour>();
        protected List<ActorStateInstance> _states { get; private set; } = new List<ActorStateInstance>();

        /// <summary>
        /// Per-parameter additive modifiers, also read as on/off flags by GetParamFlag.
        /// </summary>
        protected Dictionary<string, float> paramModifiers = new Dictionary<string, float>();
        /// <summary>
        /// Multipliers are stored as offsets from 1, so 0 means unchanged (see GetParam and
        /// ChangeParamMultiplier).
        /// </summary>
        protected Dictionary<string, float> paramMultipliers = new Dictionary<string, float>();
        protected Dictionary<string, string> stringParams = new Dictionary<string, string>();

        [field: NonSerialized] public float PhysicalSize { get; private set; }

        public CallbackParam Param { get; private set; }
        public bool ToBeDisposed { get; set; } = false;

        #endregion

        #region selection state

        public virtual bool AllowSubselection => false;
        public virtual bool AllowSelectionOverride => true;
        public bool AllowGamepadHover => true;
        public bool OnlyHover => false;

        #endregion

        #region disposing state

        protected bool _disposing;

        #endregion

        #region stats members

        protected Stat[] stats;
        private int _maxCarryWeight;

        #endregion

        #region HUD Icon

        public abstract Sprite IconSprite { get; }

        public virtual Color IconTint => Color.white;

        public string IconPool
        {
            get
            {
                if (_sideData != null && !string.IsNullOrEmpty(_sideData.IconPoolOverride))
                    return _sideData.IconPoolOverride;
                return IconPoolPersonal;
            }
        }

        /// <summary>
        /// Owner 1 uses the "HUD_IconGermans" pool; every other owner, including -1, uses
        /// "HUD_IconAllies".
        /// </summary>
        public virtual string IconPoolPersonal => Owner != 1 ? "HUD_IconAllies" : "HUD_IconGermans";

        public Transform IconPosition => transform;

        public virtual float IconScale => 1.0f;

        /// <summary>
        /// The icon's offset from the actor: the configured transform's offset if one is set,
        /// otherwise straight up by DefaultIconOffset (5 in the base class).
        /// </summary>
        public Vector3 IconOffset =>
            iconOffsetPos != null ? iconOffsetPos.position - transform.position : Vector3.up * DefaultIconOffset;

        public int IconParentId => 0;

        protected virtual float DefaultIconOffset => 5f;

        #endregion

        #region HUD IconGenerator

        public int Index { get; private set; }

        protected virtual bool InitializeIndexOnAwake { get; } = false;

        /// <summary>
        /// OnVisualStateChange fires only when the value actually changes.
        /// </summary>
        public virtual bool BlockVisualAids
        {
            get => _blockVisualAids;
            set
            {
                var prevState = _blockVisualAids;
                _blockVisualAids = value;

                if (prevState != value)
                    Events.Actors.States.OnVisualStateChange.Invoke(this);
            }
        }

        /// <summary>
        /// The icon is hidden while disposing, when configured off, when visual aids are blocked,
        /// or for any owner other than 0.
        /// </summary>
        public virtual bool DontShowIcon =>
            _disposing || dontShowIcon || BlockVisualAids || Owner != 0;

        #endregion

        public bool HasSideData => _sideData != null;
        protected virtual int StatsCount => 1;

        public IEnumerable<ActorStateInstance> States => _states;

        public Animator ReplacementAnimator { get; private set; }
        public PoolableObject ReplacementModel { get; private set; }
        public float AnimatorRecentlyReplacedTimer { get; private set; }

        private ActorSideData _sideData;
        private Animator _originalAnimator;
        private bool _checkedBadEggPostLoad;
        private float _rareUpdateTimer;
        private int isVisible;

        #region Behaviours

        public AIBehaviour CurrentBehaviour => _behaviours.Count > 0 ? _behaviours.Peek() : null;
        public int BehaviourStackCount => _behaviours.Count;

        /// <summary>
        /// Writes the behaviours' indices top-first, in Stack enumeration order. Null entries are
        /// skipped, which leaves zeros at the end of the array.
        /// </summary>
        public void GetBehaviourDataForSerialization(out int[] indices)
        {
            indices = new int[_behaviours.Count];
            int count = 0;
            foreach (var beh in _behaviours)
                if (beh != null)
                    indices[count++] = beh.Index;
        }

        public bool IsIdle => _behaviours.Count == 0;

        public bool IsCurrentBehaviour(BehaviourType type) => _behaviours.Count > 0 && _behaviours.Peek().Type == type;

        /// <summary>
        /// Returns the top behaviour if it is a T. With peek set and more than one behaviour,
        /// searches the whole stack top-down and returns the first T; otherwise returns null.
        /// </summary>
        public T GetCurrentBehaviour<T>(bool peek = false) where T : AIBehaviour
        {
            T currentBehaviour = CurrentBehaviour as T;
            if (currentBehaviour != null)
                return currentBehaviour;

            if (!peek || _behaviours.Count <= 1)
                return null;

            foreach (var beh in _behaviours)
                if (beh is T beh2)
                    return beh2;

            return null;
        }

        /// <summary>
        /// The same lookup as GetCurrentBehaviour, but by BehaviourType instead of class.
        /// </summary>
        public bool HasBehaviourOfType(BehaviourType type, bool peek = false)
        {
            if (CurrentBehaviour is { Type: var t } && t == type)
                return true;

            if (!peek || _behaviours.Count <= 1)
                return false;

            foreach (var beh in _behaviours)
                if (beh.Type == type)
                    return true;

            return false;
        }

        public virtual bool CanTakeOrders() => true;

        /// <summary>
        /// Pushes the behaviour on top, making it current, and ignores null. The previous behaviour
        /// stays below and becomes current again when this one is cleared.
        /// </summary>
        public void AssignBehaviour(AIBehaviour behaviour)
        {
            if (behaviour == null)
                return;

            _behaviours.Push(behaviour);
            Events.Actors.States.OnAddToBehaviour.Invoke(this);
            OnBehaviourChange();
        }

        /// <summary>
        /// Empties the stack. Behaviours this actor is the primary actor of are disposed; others
        /// are popped. Disposed ones are not popped here, so the loop only moves on once Dispose
        /// takes them off this stack.
        /// </summary>
        public void PurgeBehaviours()
        {
            while (_behaviours.Count > 0)
            {
                var bhv = _behaviours.Peek();
                if (bhv != null && bhv.IsPrimaryActor(this))
                    bhv.Dispose();
                else
                    _behaviours.Pop();
            }
        }

        /// <summary>
        /// Removes every behaviour of the given type and keeps the rest in order. Matching ones led
        /// by this actor are disposed, other matching ones are popped and dropped, and non-matching
        /// ones pass through a pooled temporary stack.
        /// </summary>
        public void PurgeBehavioursOfType(BehaviourType type)
        {
            var stack = ObjectPool.GetFromGenericPool<Stack<AIBehaviour>>();
            while (_behaviours.Count > 0)
            {
                var bhv = _behaviours.Peek();
                if (bhv != null && bhv.IsPrimaryActor(this) && bhv.Type == type)
                    bhv.Dispose();
                else
                {
                    var bhv2 = _behaviours.Pop();
                    if (bhv != null && bhv.Type != type)
                        stack.Push(bhv2);
                }
            }

            // Popping the temporary stack reverses it a second time, which restores the original
            // order.
            while (stack.Count > 0)
                _behaviours.Push(stack.Pop());

            ObjectPool.ReturnToGenericPool(stack);
        }

        /// <summary>
        /// Ends the current behaviour for this actor. As main actor it disposes the behaviour; as a
        /// primary but not main actor it falls back to ClearBehaviour; as a mere target it detaches
        /// and pops. Listeners then learn whether the actor is idle or back on the behaviour below.
        /// </summary>
        public void ClearAndDisposeBehaviour()
        {
            if (_behaviours.Count > 0)
            {
                if (CurrentBehaviour.IsPrimaryActor(this))
                {
                    if (CurrentBehaviour.IsMainActor(this))
                        CurrentBehaviour.Dispose();
                    else
                    {
                        ClearBehaviour();
                        return;
                    }
                }
                else
                {
                    CurrentBehaviour.RemoveTarget(this);
                    // Checked again because RemoveTarget runs first, and the stack is popped only
                    // if it still has entries.
                    if (_behaviours.Count > 0)
                        _behaviours.Pop();
                }

                OnBehaviourChange();

                if (_behaviours.Count == 0)
                    OnBecomeIdle();
                else
                    Events.Actors.States.OnBackToBehaviour.Invoke(CurrentBehaviour, this);
            }
        }

        /// <summary>
        /// Like ClearAndDisposeBehaviour, but it never disposes: the actor only detaches from the
        /// current behaviour, as primary actor or as target, and pops it.
        /// </summary>
        public void ClearBehaviour()
        {
            if (_behaviours.Count > 0)
            {
                if (CurrentBehaviour.IsPrimaryActor(this))
                    CurrentBehaviour.RemovePrimaryActor(this);
                else
                    CurrentBehaviour.RemoveTarget(this);

                if (_behaviours.Count > 0)
                    _behaviours.Pop();

                OnBehaviourChange();

                if (_behaviours.Count == 0)
                    OnBecomeIdle();
                else
                    Events.Actors.States.OnBackToBehaviour.Invoke(CurrentBehaviour, this);
            }
        }

        protected virtual void OnBehaviourChange()
        {
        }

        protected virtual void OnBecomeIdle()
        {
            Events.Actors.States.OnBecomeIdle.Invoke(this);
        }

        /// <summary>
        /// Keeps only the current behaviour; everything below it is popped without Dispose or any
        /// events.
        /// </summary>
        public void ClearPreviousBehaviours()
        {
            if (_behaviours.Count == 0)
                return;

            var last = _behaviours.Pop();
            while (_behaviours.Count > 0)
                _behaviours.Pop();
            _behaviours.Push(last);
        }

        #endregion

        #region States

        /// <summary>
        /// Adding a state the actor already has re-fires the existing instance with the new times
        /// instead of adding a second copy. A new instance is owned by this actor unless another
        /// owner is given, and container restores saved data while loading.
        /// </summary>
        public void AddState(string state, int time = -1, int initialTime = -1, List<string> paramOverride = null,
            Actor owner = null, Dictionary<string, string> container = null)
        {
            for (int i = 0; i < _states.Count; i++)
            {
                if (_states[i].StateID == state)
                {
                    _states[i].Fire(initialTime, time, paramOverride);
                    return;
                }
            }

            if (owner == null)
                owner = this;

            // Each new "disability" state raises the owner's civilianUnitsCount, which ChangeStat
            // uses to scale stat 2. Re-firing an existing state does not raise it.
            if (state == "disability")
                (PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent).Metadata["civilianUnitsCount"]++;

            var inst = ActorStateInstance.GetInstance();
            inst.AssignActor(this, state);
            inst.Fire(initialTime, time, paramOverride);
            inst.AssignOwner(owner);
            
            if (container != null)
                inst.SetDataOnGameLoad(container);
            _states.Add(inst);

            Events.Actors.States.OnStateAdded.Invoke(inst.StateID, this);

            OnStatesChanged(state);
        }

        /// <summary>
        /// Removes only the first state with that ID.
        /// </summary>
        public void RemoveState(string state)
        {
            for (int i = 0; i < _states.Count; i++)
            {
                if (_states[i].StateID == state)
                {
                    RemoveState(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Matches on the effect type rather than the ID and removes every match; i-- revisits the
        /// slot after each removal.
        /// </summary>
        public void RemoveStatesOfType(string state)
        {
            for (int i = 0; i < _states.Count; i++)
            {
                if (_states[i].effect.Type == state)
                    RemoveState(i--);
            }
        }

        protected virtual void OnStatesChanged(string newState = "") => Events.Actors.States.OnStatesChanged.Invoke(this);

        /// <summary>
        /// Walks backwards and checks bounds on every step because each removal fires
        /// OnStateRemoved and disposes a state, which may shrink the list further. One
        /// OnStatesChanged is sent at the end instead of one per state.
        /// </summary>
        private void PurgeStates()
        {
            for (int i = _states.Count - 1; i >= 0; i--)
            {
                if (i < _states.Count)
                    RemoveState(i, false);
            }

            OnStatesChanged();
        }

        private void RemoveState(int index, bool callStateChangeEvent = true)
        {
            // The state leaves the list before OnStateRemoved fires and before Dispose, so
            // handlers already see the list without it.
            var state = _states[index];
            _states.RemoveAt(index);
            Events.Actors.States.OnStateRemoved.Invoke(state.StateID, this);

            state.Dispose();

            if (callStateChangeEvent)
                OnStatesChanged();
        }

        public bool HasState(string state)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].StateID == state)
                    return true;
            return false;
        }

        public bool HasStateOfType(string state)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].effect.Type == state)
                    return true;
            return false;
        }

        public void GetStateIDs(List<string> buffor)
        {
            for (int i = 0; i < _states.Count; i++)
                buffor.Add(_states[i].StateID);
        }

        /// <summary>
        /// Returns the first state whose ID is a key in Injuries, as its injury effect. Returns
        /// null when none matches or the effect is not an ActorStateInjury.
        /// </summary>
        public ActorStateInjury GetFirstHealableState()
        {
            for (int i = 0; i < _states.Count; i++)
                if (Injuries.HasKey(_states[i].StateID))
                    return _states[i].effect as ActorStateInjury;
            return null;
        }

        public ActorStateEffect GetState(string id)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].StateID == id)
                    return _states[i].effect;
            return null;
        }

        public ActorStateEffect GetStateOfType(string type)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].effect.Type == type)
                    return _states[i].effect;
            return null;
        }

        protected int CountHealableStates()
        {
            var count = 0;
            for (int i = 0; i < _states.Count; i++)
                if (Injuries.HasKey(_states[i].StateID))
                    count++;
            return count;
        }

        /// <summary>
        /// Returns 0 both for a missing state and for one with no time left.
        /// </summary>
        public int GetStateRemainingTime(string state)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].StateID == state)
                    return _states[i].RemainingTime;
            return 0;
        }

        /// <summary>
        /// Adds the same amount to the three reappear states; ChangeStateRemainintTime skips any
        /// that are missing.
        /// </summary>
        public void AddTimeToReapears(int time)
        {
            ChangeStateRemainintTime("reappear_phys", time);
            ChangeStateRemainintTime("reappear_chem", time);
            ChangeStateRemainintTime("reappear_trauma", time);
        }

        /// <summary>
        /// Unlike the other lookups, this one does not stop at the first match.
        /// </summary>
        public void ChangeStateRemainintTime(string state, int change)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].StateID == state)
                    _states[i].ChangeRemainingTime(change);
        }

        public float GetStateTimePercent(string state)
        {
            for (int i = 0; i < _states.Count; i++)
                if (_states[i].StateID == state)
                    return _states[i].TimePercentage;
            return 0;
        }

        /// <summary>
        /// True when any state's ID is a key in Injuries.
        /// </summary>
        public bool HasNegativeStates()
        {
            if (_states.Count == 0)
                return false;

            for (int i = 0; i < _states.Count; i++)
                if (Injuries.HasKey(_states[i].StateID))
                    return true;
            return false;
        }

        /// <summary>
        /// Combines the data-table value with states and runtime adjustments. Each non-zero state
        /// value replaces a zero base or multiplies a non-zero one, then the additive modifier is
        /// added and the result is scaled by (1 + multiplier).
        /// </summary>
        public virtual float GetParam(string param)
        {
            var defVal = ActorDataRow.GetFloat(param);
            for (int i = 0; i < _states.Count; i++)
            {
                var stateParam = _states[i].GetStateParam(param);
                if (!Mathf.Approximately(stateParam, 0))
                {
                    if (Mathf.Approximately(defVal, 0))
                        defVal = stateParam;
                    else
                        defVal *= stateParam;
                }
            }

            paramModifiers.TryGetValue(param, out var modifier);
            paramMultipliers.TryGetValue(param, out var multiplier);

            defVal += modifier;
            // A non-zero multiplier on a zero result starts from 1, so it has something to scale.
            if (!Mathf.Approximately(multiplier, 0) && Mathf.Approximately(defVal, 0))
                defVal = 1;
            // For example: table 2, one state at 1.5 gives 3, modifier 1 gives 4, multiplier 0.25
            // gives 5. With table 0, no states, no modifier and multiplier 0.5, the result is 1.5.
            return defVal * (1 + multiplier);
        }

        protected virtual int GetMaxCarryWeight() => (int)GetParam("CarryLimit");

        #endregion

        #region Types and downcasting

        public bool HasSideDataOfType<T>() where T : ActorSideData => _sideData as T != null;

        public T GetSideData<T>() where T : ActorSideData => _sideData as T;

        #endregion

        #region Model replacement for animations

        /// <summary>
        /// Swaps in a pooled model parented under the actor. null or the current replacement does
        /// nothing, and an existing replacement is restored first. The "replacedModel" modifier is
        /// set to 1, which GetParamFlag reads as true.
        /// </summary>
        public virtual void ReplaceModel(PoolableObject newModelPoolable)
        {
            if (newModelPoolable == null)
                return;
            if (newModelPoolable == ReplacementModel)
                return;

            var anim = newModelPoolable.GetComponentInChildren<Animator>();
            if (ReplacementModel != null)
                RestoreOriginalModel();

            newModelPoolable.Parent.transform.SetParent(transform);
            newModelPoolable.Parent.transform.LocalReset();
            ReplacementModel = newModelPoolable;

            if (anim != null)
            {
                // This must run before ReplacementAnimator is set, because CopyAnimatorParameters
                // reads from Animator, which still returns the previous animator at this point.
                CopyAnimatorParameters(anim);
                ReplacementAnimator = anim;
                // The new animator runs at 1000 times speed until Update sets it back to 1 after
                // 0.1 unscaled seconds.
                ReplacementAnimator.speed = 1000;
            }

            AnimatorRecentlyReplacedTimer = 0.1f;
            // The original animator's object is only hidden, not destroyed, so
            // RestoreOriginalModel can show it again.
            _originalAnimator.gameObject.SetActive(false);

            SetParamModifier("replacedModel", 1f);
        }

        /// <summary>
        /// The reverse of ReplaceModel. Parameters are copied into the original while Animator
        /// still returns the replacement; then the replacement goes back to its pool and the
        /// original is shown.
        /// </summary>
        public virtual void RestoreOriginalModel()
        {
            if (ReplacementAnimator)
                CopyAnimatorParameters(_originalAnimator);

            ObjectPool.ReturnToPool(ReplacementModel);
            ReplacementAnimator = null;
            ReplacementModel = null;
            _originalAnimator.gameObject.SetActive(true);

            AnimatorRecentlyReplacedTimer = 0.1f;
            // Animator now returns the original, so the original is the one sped up until the
            // timer in Update runs out.
            Animator.speed = 1000;
        }

        /// <summary>
        /// Copies the listed float, int and bool parameters from the current Animator into
        /// targetAnimator. Parameter types without a case, such as triggers, are left alone.
        /// </summary>
        public void CopyAnimatorParameters(Animator targetAnimator)
        {
            if (animatorParams == null)
                return;

            for (int p = 0; p < animatorParams.Length; p++)
            {
                var hash = animatorParams[p].hash;
                switch (animatorParams[p].type)
                {
                    case AnimatorControllerParameterType.Float:
                        targetAnimator.SetFloat(hash, Animator.GetFloat(hash));
                        break;
                    case AnimatorControllerParameterType.Int:
                        targetAnimator.SetInteger(hash, Animator.GetInteger(hash));
                        break;
                    case AnimatorControllerParameterType.Bool:
                        targetAnimator.SetBool(hash, Animator.GetBool(hash));
                        break;
                }
            }
        }

        /// <summary>
        /// One animator parameter, identified by hash and type, as listed in animatorParams.
        /// </summary>
        public struct AnimatorParams
        {
            public int hash;
            public AnimatorControllerParameterType type;
        }

        #endregion

        /// <summary>
        /// True when the additive modifier, truncated to int, is at least 1: 1 or 2.5 count as set,
        /// while 0.9 or a missing key does not.
        /// </summary>
        public bool GetParamFlag(string param)
        {
            paramModifiers.TryGetValue(param, out var modifier);
            return ((int)modifier) > 0;
        }

        public void SetParamModifier(string param, float value)
        {
            paramModifiers[param] = value;
            OnParamChanged(param, value);
        }

        /// <summary>
        /// Adds to the existing modifier, which is 0 if absent. OnParamChanged receives the delta,
        /// not the new total.
        /// </summary>
        public void ChangeParamModifer(string param, float value)
        {
            paramModifiers.TryGetValue(param, out var modifier);
            paramModifiers[param] = modifier + value;
            OnParamChanged(param, value);
        }

        public void SetParamMultiplier(string param, float value)
        {
            paramMultipliers[param] = value;
            OnParamChanged(param, value);
        }

        /// <summary>
        /// A multiplier is stored as m where the factor is 1 + m, so composing gives (m + 1) *
        /// value - 1. For example, a stored 0.5 (×1.5) changed by 2 becomes 2 (×3), and a missing
        /// entry changed by 1.2 becomes 0.2. OnParamChanged receives value, not the new multiplier.
        /// </summary>
        public void ChangeParamMultiplier(string param, float value)
        {
            paramMultipliers.TryGetValue(param, out var multiplier);

            multiplier++;
            multiplier *= value;
            multiplier--;

            paramMultipliers[param] = multiplier;

            OnParamChanged(param, value);
        }

        /// <summary>
        /// Hook for subclasses; the base class does nothing.
        /// </summary>
        public virtual void OnParamChanged(string param, float change)
        {
        }

        /// <summary>
        /// Snapshots the three parameter dictionaries into pair arrays for saving.
        /// </summary>
        public void GetParamsForSerialization(out StringFloatPair[] modifiers, out StringFloatPair[] multipliers,
            out StringStringPair[] strings)
        {
            modifiers = paramModifiers.FromDictionary();
            multipliers = paramMultipliers.FromDictionary();
            strings = stringParams.FromDictionary();
        }

        /// <summary>
        /// Loads per-actor parameters from parallel name and value cells, stopping at the shorter
        /// array and skipping empty names. Numeric values become modifiers. A non-numeric
        /// "special_effect" value becomes a modifier named by that value, set to 1, so
        /// GetParamFlag(value) is true. Any other text is stored as a string param.
        /// </summary>
        public void FetchTSVParams()
        {
            var names = ParamNamesCell;
            var values = ParamValuesCell;

            for (int p = 0; p < names.Length && p < values.Length; p++)
            {
                var name = names[p];
                var value = values[p];
                if (!string.IsNullOrEmpty(name))
                {
                    // Parsed with GameData.FloatParseInfo rather than the current culture.
                    if (float.TryParse(value, NumberStyles.Any, GameData.FloatParseInfo, out float v))
                        SetParamModifier(name, v);
                    else if (name == "special_effect")
                        SetParamModifier(value, 1);
                    else
                        SetStringParam(name, value);
                }
            }
        }

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        public string GetStringParam(string param)
        {
            stringParams.TryGetValue(param, out var str);
            return str;
        }

        public void SetStringParam(string param, string value)
        {
            stringParams[param] = value;
        }

        #region Behaviour Tree

        /// <summary>
        /// Replaced with an empty dictionary on each AssignOwner.
        /// </summary>
        public Dictionary<string, int> Priorities;

        #endregion

        #region History

        private List<HistoryEntry> _history = new List<HistoryEntry>();

        /// <summary>
        /// One medical-history line. Its date comes from DayTimeController.FullDate when added
        /// through the short overload.
        /// </summary>
        [Serializable]
        public struct HistoryEntry
        {
            public int date;
            public string additionalEntryKey;
            public string entryKey;
            public string historyMemberName;
            public string injuryKey;
            public string injuryName;
            public int injuryTier;

            public HistoryEntry(int date, string entry, string additionalEntry, string historyMember, string injury, int tier)
            {
                this.date = date;
                additionalEntryKey = additionalEntry ?? "";
                entryKey = entry ?? "";
                injuryKey = injury ?? "";
                // injuryName joins the Injuries row's type and tier strings. A tier of 0 or less
                // falls back to that row's tier_int.
                injuryName = Injuries[injuryKey].type + Injuries[injuryKey].tier;
                historyMemberName = historyMember ?? "";
                injuryTier = tier <= 0 ? Injuries[injuryKey].tier_int : tier;
            }
        }

        /// <summary>
        /// Skips the entry when the newest history line already has the same entryKey, so repeated
        /// calls add a single line. Only the immediately preceding entry is compared.
        /// </summary>
        public void AddHistoryEntry(string entry, string additionalEntry = "", bool truncateDuplicates = true,
            string historyMember = "", string injury = "", int tier = -1)
        {
            if (_history.Count > 0 && _history[_history.Count - 1].entryKey == entry)
                return;

            AddHistoryEntry(DayTimeController.FullDate, entry, additionalEntry, historyMember, injury, tier);
        }

        /// <summary>
        /// Appends without any duplicate check.
        /// </summary>
        public void AddHistoryEntry(int date, string entry, string additionalEntry = "", string historyMember = "",
           string injury = "", int tier = -1) =>
            _history.Add(new HistoryEntry(date, entry, additionalEntry, historyMember, injury, tier));

        public bool HasHistoryWithAdditionalEntry(string additionalEntry)
        {
            foreach (var entry in _history)
                if (entry.additionalEntryKey == additionalEntry)
                    return true;
            return false;
        }

        /// <summary>
        /// Removes the first entry with a matching key. Returning right after Remove keeps the
        /// foreach from continuing over the changed list.
        /// </summary>
        public bool TryRemoveHistoryEntry(string entry)
        {
            foreach (var e in _history)
            {
                if (e.entryKey == entry)
                {
                    _history.Remove(e);
                    return true;
                }
            }

            return false;
        }

        public bool TryRemoveHistoryEntry(string entry, string historyMember)
        {
            foreach (var e in _history)
            {
                if (e.entryKey == entry && e.historyMemberName == historyMember)
                {
                    _history.Remove(e);
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<HistoryEntry> History => _history;
        public virtual void CheckStateForTimeline()
        {
        }

        #endregion

        #region ICommunicateCallback

        public void OnCallback(string marker)
        {
        }

        /// <summary>
        /// Builds the prompt parameters into Param before raising OnIssue with this actor, so
        /// handlers can read them from Param.
        /// </summary>
        public void SpawnCommunicateAboutActor(CommunicateType communicateType, params string[] parameters)
        {
            Param = CallbackParamBuilder.Prepare.PromptCenter(communicateType, parameters)
                .Create();
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }

        #endregion

        #region Debug

        /// <summary>
        /// Every FMOD StudioEventEmitter in the actor's hierarchy, gathered once in Awake.
        /// </summary>
        public ICollection<FMODUnity.StudioEventEmitter> Emitters { get; private set; }

        #endregion
    }
}
