/*
 * Runs one room of a building. The room's upgrade tier (-1 for unbuilt, then 0 to 2) decides which
 * visual-state objects, holder slots, camera foci, NavMesh obstacles and FMOD emitter are active.
 * Awake gathers slots, cameras and per-tier obstacles and subscribes to the building holder's slot
 * events; Initialize then sets the tier, clones extra slots from the GameData Buildings and
 * Upgrades tables and writes tier flags into player 0's metadata. Constructions in progress are
 * kept as (upgrade id, progress) pairs that workers advance. Finishing one runs ProcessUpgrade,
 * which can raise the tier, reveal hidden slots or change the room's parameter modifiers.
 */
using Base;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Globalization;
using static Base.GameData;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    /// <summary>
    /// Subclasses can extend Awake, OnEnterRoom and OnLeaveRoom, which are virtual, and can reach
    /// the protected serialized slots array and the _actorsInside list.
    /// </summary>
    public class BuildingRoom : MonoBehaviour, IWorkerTaskTarget, ICommunicateCallback
    {
        /// <summary>
        /// Used to build the per-tier Buildings row names ("{buildingID}_t1" and on) and compared
        /// against each Upgrades row's related_buildings_cell to decide which upgrades touch this
        /// room.
        /// </summary>
        [SerializeField] [Header("Gameplay config")] private string buildingID;
        /// <summary>
        /// Only consulted when no Upgrades row gives this building a "tier" parameter: true starts
        /// the room unbuilt (tier -1), false starts it at tier 0.
        /// </summary>
        [SerializeField] private bool requiresConstruction;
        /// <summary>
        /// Designer-placed slots. Awake copies them into Slots, which then grows with cloned slots
        /// and shrinks when SetUpgradeTier drops surplus ones.
        /// </summary>
        [SerializeField] protected HolderSlot[] slots;  
        /// <summary>
        /// One entry per BuildingVisualState. GetStateForCurrentTier and FindVisualState pick the
        /// first entry whose state matches.
        /// </summary>
        [SerializeField] private DamageStateObject[] visualStateParents;
        /// <summary>
        /// Every object here is switched off in Awake.
        /// </summary>
        [SerializeField] private GameObject[] deactivationObjects;
        /// <summary>
        /// Indexed by the upgrade tier, clamped into range, through InsideEmitter.
        /// </summary>
        [SerializeField] private StudioEventEmitter[] insideEmitters;
        /// <summary>
        /// Maps a table key (a Buildings slot_type_cell entry or an Upgrades param such as
        /// "nurse_slots") to a prefab whose HolderSlot is cloned when more slots are needed.
        /// </summary>
        [SerializeField] private List<SlotTypePair> PoolPairs;
        [SerializeField] private List<Construction> Constructions;
        
        /// <summary>
        /// T0 is used at tier -1, T1 at tier 0, T2 at tier 1 and T3 at tier 2. Awake also appends
        /// child cameras by name. cameraFociOther is the fallback for every tier, and
        /// cameraFociSpecial is only reached by index through GetCustomCameraPoint.
        /// </summary>
        [SerializeField] [Header("Camera config")] private List<CutsceneCamera> cameraFociT0;
        [SerializeField] private List<CutsceneCamera> cameraFociT1;
        [SerializeField] private List<CutsceneCamera> cameraFociT2;
        [SerializeField] private List<CutsceneCamera> cameraFociT3;
        [SerializeField] private List<CutsceneCamera> cameraFociOther;
        [SerializeField] private List<CutsceneCamera> cameraFociSpecial;

        /// <summary>
        /// Filled lazily by the Building property or in Awake.
        /// </summary>
        private ActorBuilding _building;
        /// <summary>
        /// Cached result of searching player 0's actors for the "engineering_depot" room. While it
        /// is null, the search runs again on each access.
        /// </summary>
        private BuildingRoom engiDepot;
        /// <summary>
        /// Position in the current tier's camera list. ChangeCameraFocus cycles it, and it returns
        /// to 0 when focus is switched off.
        /// </summary>
        private int _currentCameraIndex;
        private CutsceneCamera _cameraFocusCurrent;
        
        /// <summary>
        /// Chooses, in UpdateVisualState, between the normal or damaged visuals, the working
        /// overlay and the construction overlay. It only changes through SetEffectState.
        /// </summary>
        private BuildingEffectState effectState;

        /// <summary>
        /// Per (job, slot type, tier) target counts built by FetchTSVBaseSlotCountData.
        /// SetUpgradeTier spends these counts while enabling slots and clears the list when it
        /// finishes.
        /// </summary>
        private List<SlotCountData> slotCountData;
        /// <summary>
        /// Always holds three lists, for tier 0 (Tier_1), tier 1 and tier 2, so it can be indexed
        /// directly by UpgradeTier.
        /// </summary>
        private List<List<NavMeshObstacle>> _obstacles;
        /// <summary>
        /// Slot whose own CameraFocus takes precedence over the room camera while the room is
        /// focused.
        /// </summary>
        private HolderSlot _focusedSlot;
        private bool _cameraFocused;
        private bool _tierIsSet;
        public ActorBuilding Building => _building ?? (_building = GetComponentInParent<ActorBuilding>());
        /// <summary>
        /// Resolves the depot through player 0's actor registry, whichever player owns this room.
        /// </summary>
        private BuildingRoom EngiDepot {
            get {
                if (engiDepot == null) {
                    var localePlayer = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
                    engiDepot = localePlayer.Actors.FindBuildingRoom("engineering_depot", true);
                }
                return engiDepot;
            }
        }
        /// <summary>
        /// Read as a fraction in GetBuildingProgressMod, which multiplies speed by (1 - value). A
        /// missing modifier reads as 0 and is skipped.
        /// </summary>
        private float upgradeSpeedMod => EngiDepot.GetParamMod("construction_time");
        
        public IEnumerable<ActorHuman> ActorsInside => _actorsInside;
        public int ActorsInsideCount => _actorsInside.Count;
        
        public List<HolderSlot> Slots { get; private set; }

        private string[] _tier_names;   // Initialized on first use in a property getter (see below)
        /// <summary>
        /// The tier is clamped into the array. Tier -1 uses emitter 0, and tier 2 with only two
        /// emitters uses emitter 1. There is no emitter when the array is null or empty.
        /// </summary>
        private StudioEventEmitter InsideEmitter => insideEmitters == null || insideEmitters.Length == 0 ? null : insideEmitters[Mathf.Clamp(UpgradeTier, 0, insideEmitters.Length - 1)];
        public string BuildingID => buildingID;
        /// <summary>
        /// Empty while unbuilt. Otherwise it is the TIER_NAMES entry for the tier, so a room with
        /// id "room" at tier 1 gives "room_t2".
        /// </summary>
        public string BuildingIDTier => UpgradeTier <= -1 ? "" : TIER_NAMES[UpgradeTier];

        /// <summary>
        /// Set by FinishConstruction just before Communicate.OnIssue is raised with this room, so
        /// the prompt data is ready when the event runs.
        /// </summary>
        public CallbackParam Param { get; private set; }

        public void OnCallback(string marker)
        {
            // INTENTIONALLY LEFT EMPTY
        }

        /// <summary>
        /// First camera of the current tier, with the same fallback as CurrentTierCamera.
        /// </summary>
        public CutsceneCamera CameraFocusDefault => CurrentTierCamera(0);

        /// <summary>
        /// Takes the camera at the index from the tier's own list when that list is long enough,
        /// otherwise from cameraFociOther at the same index, otherwise null. For example, at tier 1
        /// with one T2 camera, index 1 falls through to cameraFociOther[1]. Any tier outside -1..2
        /// throws.
        /// </summary>
        private CutsceneCamera CurrentTierCamera(int index)
        {
            switch (UpgradeTier)
            {
                case -1:
                    return cameraFociT0 != null && cameraFociT0.Count > index ? cameraFociT0[index] : (cameraFociOther != null && cameraFociOther.Count >index ? cameraFociOther[index] : null);
                case 0:
                    return cameraFociT1 != null && cameraFociT1.Count > index ? cameraFociT1[index] : (cameraFociOther != null && cameraFociOther.Count >index ? cameraFociOther[index] : null);
                case 1:
                    return cameraFociT2 != null && cameraFociT2.Count > index ? cameraFociT2[index] : (cameraFociOther != null && cameraFociOther.Count >index ? cameraFociOther[index] : null);
                case 2:
                    return cameraFociT3 != null && cameraFociT3.Count > index ? cameraFociT3[index] : (cameraFociOther != null && cameraFociOther.Count >index ? cameraFociOther[index] : null);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns null for indices outside cameraFociSpecial rather than throwing.
        /// </summary>
        public CutsceneCamera GetCustomCameraPoint(int index)
        {
            if (cameraFociSpecial.Count <= index || index < 0)
            {
                return null;
            }

            return cameraFociSpecial[index];
        }

        /// <summary>
        /// Must agree with CurrentTierCamera. A non-empty tier list gives its own count; otherwise
        /// the count of cameraFociOther is used, or 0 when that is null.
        /// </summary>
        private int CurrentTierCameraCount
        {
            get
            {
                switch (UpgradeTier)
                {
                    case -1:
                        return cameraFociT0 != null && cameraFociT0.Count > 0 ? cameraFociT0.Count : (cameraFociOther != null ? cameraFociOther.Count : 0);
                    case 0:
                        return cameraFociT1 != null && cameraFociT1.Count > 0 ? cameraFociT1.Count : (cameraFociOther != null ? cameraFociOther.Count : 0);
                    case 1:
                        return cameraFociT2 != null && cameraFociT2.Count > 0 ? cameraFociT2.Count : (cameraFociOther != null ? cameraFociOther.Count : 0);
                    case 2:
                        return cameraFociT3 != null && cameraFociT3.Count > 0 ? cameraFociT3.Count : (cameraFociOther != null ? cameraFociOther.Count : 0);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public BuildingDamageState DamageState { get; private set; }
        public int Index => Building.FindRoomID(this);
        /// <summary>
        /// With MaxUpgrade at 2 this is true only at tiers -1 and 0.
        /// </summary>
        public bool CanBeUpgraded => UpgradeTier < MaxUpgrade - 1;

        /// <summary>
        /// Starts at -1. Awake moves it to 0 only for rooms with no tier upgrade row that do not
        /// require construction.
        /// </summary>
        public  int UpgradeTier { get; private set; } = -1;

        /// <summary>
        /// Built once, with a length taken from the "max_building_tier" constant. Index i holds
        /// "{buildingID}_t{i+1}", so the entry at UpgradeTier names that tier's Buildings row.
        /// </summary>
        private string[] TIER_NAMES {
            get {
                if(_tier_names == null)
                {
                    _tier_names = new string[GameConsts.Int("max_building_tier")];

                    for (int i = 0; i < _tier_names.Length; i++)
                    {
                        _tier_names[i] = $"{buildingID}_t{i + 1}";
                    }
                }
                return _tier_names;
            }
        }
        /// <summary>
        /// Ordered constructions in progress: upgrade id and accumulated progress. Progress is
        /// compared against GetUpgradeTimeRequired, which is the table time in minutes times 60. An
        /// empty id stands for the base construction.
        /// </summary>
        private List<KeyValuePair<string, float>> _upgrades = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Also a threshold: slots whose RequiredTier is above it count as hidden upgrade slots.
        /// Cloned upgrade slots get 999 for that reason.
        /// </summary>
        public int MaxUpgrade = 2;
        
        /// <summary>
        /// Upgrade ids and special effects applied to this room, duplicates allowed. Entries
        /// starting with "add_" switch on sibling rooms in UpdateRoomVisuals.
        /// </summary>
        private List<string> _roomParams = new List<string>();
        /// <summary>
        /// Numeric modifiers per parameter name. A name that is absent reads as 0 through
        /// GetParamMod.
        /// </summary>
        private Dictionary<string, float> _roomParamsMod = new Dictionary<string, float>();
        
        protected List<ActorHuman> _actorsInside = new List<ActorHuman>();
        /// <summary>
        /// Actors spawned while the effect state is Repairing. Any change of effect state kills all
        /// of them.
        /// </summary>
        private List<ActorHuman> _dummyWorkers = new List<ActorHuman>();

        public BuildingRoom TargetRoom => this;
        public int Owner => Building.Owner;
        
        public bool IsFocused => _cameraFocused;
        public bool RoomInitialized => _tierIsSet;

        /// <summary>
        /// Runs before Initialize. It has to build Slots, the camera lists and _obstacles first,
        /// because SetUpgradeTier indexes and mutates all three.
        /// </summary>
        protected virtual void Awake()
        {
            _tierIsSet = false;
            // When a tier upgrade row exists, the tier stays at its -1 initializer here; the tier
            // upgrades later raise it.
            if (!CheckHaveTierUpgrade())
            {
                UpgradeTier = requiresConstruction ? -1 : 0;
            }

            if (_building == null)
            {
                _building = GetComponentInParent<ActorBuilding>();
            }

            // Copied so spawned slots can be added and surplus ones removed without touching the
            // serialized array.
            Slots = new List<HolderSlot>(slots);
            
            for (var i = 0; i < deactivationObjects.Length; i++)
            {
                deactivationObjects[i].SetActive(false);
            }

            // Includes inactive children. When the room has no cameras of its own, it searches the
            // parent's children instead, which can pick up cameras belonging to sibling rooms.
            var cameraFoci = GetComponentsInChildren<CutsceneCamera>(true);
            if (cameraFoci.Length == 0)
            {
                cameraFoci = transform.parent.GetComponentsInChildren<CutsceneCamera>(true);
            }
            foreach (var cameraFocus in cameraFoci)
            {
                // Checked in T0, T1, T2, T3 order, so a name containing more than one tag lands in
                // the first matching list. Names without a tag go to cameraFociOther.
                if (cameraFocus.gameObject.name.Contains("T0"))
                {
                    cameraFociT0.Add(cameraFocus);
                }
                else if (cameraFocus.gameObject.name.Contains("T1"))
                {
                    cameraFociT1.Add(cameraFocus);
                }
                else if (cameraFocus.gameObject.name.Contains("T2"))
                {
                    cameraFociT2.Add(cameraFocus);
                }
                else if (cameraFocus.gameObject.name.Contains("T3"))
                {
                    cameraFociT3.Add(cameraFocus);
                }
                else
                {
                    cameraFociOther.Add(cameraFocus);
                }
            }

            // Added in Tier_1..Tier_3 order so that _obstacles[tier] lines up with UpgradeTier
            // 0..2.
            _obstacles = new List<List<NavMeshObstacle>>(3);
            AddObstaclesForTier(BuildingVisualState.Tier_1);
            AddObstaclesForTier(BuildingVisualState.Tier_2);
            AddObstaclesForTier(BuildingVisualState.Tier_3);

            // Slot events are keyed on the whole building's holder, so OnActorEnterSlot and
            // OnActorLeaveSlot filter them down to this room's slots.
            ActorHolder buildingSlotHolder = Building.GetComponent<ActorHolder>();
            Events.ActorsHolder.Slot.OnEnter.Subscribe(buildingSlotHolder, OnActorEnterSlot);
            Events.ActorsHolder.Slot.OnLeave.Subscribe(buildingSlotHolder, OnActorLeaveSlot);
        }

        /// <summary>
        /// Gathers NavMeshObstacles under the tier's normal parent and its construction parent.
        /// When the state or its parent is missing, it still adds an empty list so the indices in
        /// _obstacles do not shift.
        /// </summary>
        private void AddObstaclesForTier(BuildingVisualState state)
        {
            if (!FindVisualState(state, out var damageState) || damageState.parent == null)
            {
                _obstacles.Add(new List<NavMeshObstacle>(0));
                return;
            }

            var tierObstacles = new List<NavMeshObstacle>();

            var obstacles = damageState.parent.GetComponentsInChildren<NavMeshObstacle>();
            if (obstacles.Length != 0)
            {
                tierObstacles.AddRange(obstacles);
            }

            // check construction obstacles
            if (damageState.construction_state_parent)
            {
                obstacles = damageState.construction_state_parent.GetComponentsInChildren<NavMeshObstacle>();
                if (obstacles.Length != 0)
                {
                    tierObstacles.AddRange(obstacles);
                }
            }

            _obstacles.Add(tierObstacles);
        }

        /// <summary>
        /// Initialize runs from here only when no ActorBuilding is found among the parents.
        /// Otherwise the building is expected to initialize the room.
        /// </summary>
        private void Start()
        {
            // already initialized from ActorBuilding -- skip this one
            if (Building) return;
            
            Initialize();
        }

        /// <summary>
        /// Computes the starting tier the same way Awake does, but only applies it if no
        /// SetUpgradeTier call has happened yet. Slot budgets and base slots come first through
        /// SetUpgradeTier. Upgrade slots come after: FetchTSVUpgradeSlotCountData counts hidden
        /// upgrade slots that already exist before spawning more, and SetMetadataForTiers then
        /// writes the tier flags.
        /// </summary>
        public void Initialize()
        {
            var upgradeTierToSet = -1;
            if (!CheckHaveTierUpgrade())
            {
                upgradeTierToSet = requiresConstruction ? -1 : 0;
            }

            if (!_tierIsSet)
            {
                SetUpgradeTier(upgradeTierToSet);
            }
            FetchTSVUpgradeSlotCountData();
            SetMetadataForTiers();
            
        }

        /// <summary>
        /// Unsubscribes from the same building holder that Awake subscribed to.
        /// </summary>
        private void OnDestroy()
        {
            var buildingSlotHolder = Building.Holder;
            Events.ActorsHolder.Slot.OnEnter.Unsubscribe(buildingSlotHolder, OnActorEnterSlot);
            Events.ActorsHolder.Slot.OnLeave.Unsubscribe(buildingSlotHolder, OnActorLeaveSlot);
        }

        /// <summary>
        /// Rebuilds slot budgets for the target tier and adds extra slots from upgrades player 0
        /// owns that list this room. It then enables or drops each slot, resets the damage state
        /// and visuals, moves camera focus to the new tier's default, updates the emitter and
        /// building parameters, and pushes loose actors off the new tier's obstacles.
        /// </summary>
        public void SetUpgradeTier(int tier)
        {
            // May clone slots into Slots and fills slotCountData before the loop below reads it.
            FetchTSVBaseSlotCountData();
            var upgradeSlotCountData = ObjectPool.GetFromGenericPool<Dictionary<string,int>>();
            var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            // Read upgrades added to building from TSV
            foreach (var key in Upgrades.Keys)
            {
                // Tier upgrades are skipped here because they change the tier, not slot counts.
                if (IsTierUpgrade(key, out _))
                {
                    continue;
                }

                // Only upgrades whose metadata flag is exactly 1, meaning applied, contribute
                // extra slots.
                if (player.Metadata[key] != 1)
                {
                    continue;
                }
                   
                foreach (var building in Upgrades[key].related_buildings_cell)
                {
                    if (building != BuildingID)
                    {
                        continue;
                    }
                    
                    for (int i = 0; i < Upgrades[key].param_cell.Length; i++)
                    {
                        // Turns a param name into the job of its PoolPairs prefab slot. Params
                        // without a pair give an empty string and are ignored.
                        var slotJobFromPoolPairs = GetSlotJobFromPoolPairs(Upgrades[key].param_cell[i]);
                        if (String.IsNullOrEmpty(slotJobFromPoolPairs))
                        {
                            continue;
                        }
                        // A value that fails to parse leaves slotCount at 0, so it adds nothing.
                        int.TryParse(Upgrades[key].value_cell[i], NumberStyles.Any, GameData.FloatParseInfo, out int slotCount);
                        // When several owned upgrades grant slots for the same job, their counts
                        // are summed under that job.
                        if (!upgradeSlotCountData.ContainsKey(slotJobFromPoolPairs))
                        {
                            upgradeSlotCountData.Add(slotJobFromPoolPairs, slotCount);
                        }
                        else
                        {
                            upgradeSlotCountData[slotJobFromPoolPairs] += slotCount;
                        }
                    }
                }
            }

            _tierIsSet = true;
            // Read before UpgradeTier changes, so that the camera of the old tier is the one
            // switched off and focus can be restored on the new tier afterwards.
            var previousCameraFocus = CurrentTierCamera(_currentCameraIndex);
            var isFocused = previousCameraFocus != null && previousCameraFocus.isActive;
            if (isFocused)
            {
                previousCameraFocus.SetEnabled(false);
            }
            
            // Toggle visible building tiers based on current tier
            UpgradeTier = tier;
            for (var i = 0; i < Slots.Count; i++)
            {
                if (Slots[i] == null)
                {
                    continue;  // Already removed
                }

                // set the room so that the slot's link is populated
                Slots[i].Room = this;
                
                // Electric toggling
                if (slotCountData.Count > 0)
                {
                    // Finds the budget entry whose job is compatible and whose type and tier match
                    // exactly. -1 means the table does not budget this slot, so it is only toggled
                    // by tier.
                    var activeSlotIndex = SlotCountData.GetCompatible(Slots[i].RequiredJob, Slots[i].Type, Slots[i].RequiredTier, slotCountData);
                    
                    if (activeSlotIndex == -1)
                    {
                        ToggleSlotByTier(Slots[i], tier);
                    }
                    else
                    {
                        // The upgrade extra for the job is added to the stored count every time it
                        // is checked. With no extra and a count of 2, the first two matching slots
                        // are enabled (leaving 1, then 0) and any further ones are dropped.
                        var activeCount = 0;
                        // Check if slot job is included in the upgrade slots, add additional count if it is.
                        if (upgradeSlotCountData.ContainsKey(slotCountData[activeSlotIndex].job))
                        {
                            activeCount = upgradeSlotCountData[slotCountData[activeSlotIndex].job];
                        }
                        var slotCount =  slotCountData[activeSlotIndex].count + activeCount;
                        if (slotCount > 0)
                        {
                            ToggleSlotByTier(Slots[i], tier);
                            // decrease the count to keep track when the end of count is reached
                            slotCount -= 1;
                            var data = slotCountData[activeSlotIndex];
                            data.count = slotCount;
                            slotCountData[activeSlotIndex] = data;
                        }
                        else
                        {
                            // Removed spawned buildings and slots from the pool, originals stay for visuals
                            var slot = Slots[i];
                            // Slots that a visualiser owns are kept in place, untouched, for the
                            // visuals. This calls into visualisers, so InitializeVisualisers must
                            // have run before a tier change that drops slots.
                            if (!IsVisualiserSlot(slot))
                            {
                                slot.gameObject.SetActive(false);
                                // Nulled rather than removed so the loop indices stay valid. A
                                // linked slot nulled here is skipped later by the null check and
                                // compacted afterwards.
                                Slots[i] = null;
                                if (slot.LinkedSlot != null && Slots.Contains(slot.LinkedSlot))
                                {
                                    slot.LinkedSlot.gameObject.SetActive(false);
                                    Slots[Slots.IndexOf(slot.LinkedSlot)] = null;
                                }
                            }
                        }
                    }
                }
                // Updates visuals for buildings that don't spawn additional slots. Only add or set tier. Inactive slots, can be active
                else
                {
                    ToggleSlotByTier(Slots[i], tier);
                }
            }
            
            // Clean list from slots destroyed above.
            for (var i = Slots.Count - 1; i >= 0; i--)
            {
                if (Slots[i] == null)
                {
                    Slots.RemoveAt(i);
                }
            }

            // Every tier change resets the damage state to Normal before the visuals are rebuilt.
            DamageState = BuildingDamageState.Normal;
            UpdateVisualState();
            // Switches off the old focus without a reset, then enables the new tier's default
            // camera only if the room was focused before.
            ResetCameraFocus(false);
            _cameraFocusCurrent = CameraFocusDefault;
            ToggleCameraFocus(isFocused, true);
            
            if (InsideEmitter)
            {
                InsideEmitter.SetParameter("BuildingRoomTier", tier, false);
            }

            // Asks the building to reload its table parameters now that the tier name has changed.
            Building.FetchTSVParams();

            // Skipped while a save is still loading and when no players exist.
            if (!GameSave.LoadPending && PlayersManager.PlayersCount > 0)
            {
                // Warp actors inside building
                if (tier >= 0 && tier <= 2)
                {
                    var hits = ObjectPool.GetFromGenericPool<List<Actor>>();
                    var cachedPlayer = Base.PlayersManager.GetPlayerAgent(Building.Owner) as PlayerGameAgent;
                    
                    // Only tiers 0..2 have obstacle lists. Each obstacle gets a rectangle of four
                    // corners, and every loose human inside that rectangle is moved.
                    foreach (var obs in _obstacles[tier])
                    {
                        var corners = ObjectPool.GetFromGenericPool<List<Vector3>>();
                        // expand on the edge to force units to move out, give more space
                        var s = obs.size * 0.65f;
                        var pos = obs.transform.position;
                        var right = obs.transform.right * s.x * obs.transform.lossyScale.x;
                        var forward = obs.transform.forward * s.z * obs.transform.lossyScale.z;
                        corners.Add(pos + right + forward);
                        corners.Add(pos - right + forward);
                        corners.Add(pos - right - forward);
                        corners.Add(pos + right - forward);

                        // The hits list is reused for every obstacle and handed back to the pool
                        // once, after the loop.
                        cachedPlayer.Actors.FilterActorsInArea(corners, ref hits, false, false, false, "", true);
                        foreach (var hit in hits)
                        {
                            // Only humans not held inside a container are moved. Each one is
                            // warped to the first corner that samples onto the NavMesh within 15
                            // units, so all actors displaced by one obstacle can end up at the
                            // same corner.
                            if (hit is ActorHuman human && !human.ActorContaining)
                            {
                                for (var i = 0; i < corners.Count; i++)
                                {
                                    // int.MaxValue as the area mask accepts every NavMesh area.
                                    if (UnityEngine.AI.NavMesh.SamplePosition(corners[i], out var navHit, 15.0f, int.MaxValue))
                                    {
                                        human.Warp(navHit.position);
                                        break;
                                    }
                                }
                            }
                        }

                        ObjectPool.ReturnToGenericPool(corners);
                    }

                    ObjectPool.ReturnToGenericPool(hits);
                }
            }

            ObjectPool.ReturnToGenericPool(upgradeSlotCountData);
            // Cleared so the next SetUpgradeTier rebuilds the budgets from the tables rather than
            // reusing spent counts.
            slotCountData.Clear();
            Events.Actors.States.OnVisualStateChange.Invoke(Building);
        }

        /// <summary>
        /// Returns an empty string when the slot name has no PoolPairs entry, which SetUpgradeTier
        /// treats as nothing to add.
        /// </summary>
        private string GetSlotJobFromPoolPairs(string slotName)
        {
            var slot = GetSlotFromPairs(slotName);
            if (slot == null)
            {
                return "";
            }
            return slot.RequiredJob;
        }

        /// <summary>
        /// Keyed by upgrade id, and also by id + "_empty" as read in InitializeRoomOnSaveLoad.
        /// Every visualiser under the room, inactive ones included, receives the room through
        /// Initialize after the dictionary is created empty.
        /// </summary>
        public Dictionary<string, List<BuildingRoomUpgradeVisualiser>> visualisers; 
        public void InitializeVisualisers()
        {
            var visualiserComponents = GetComponentsInChildren<BuildingRoomUpgradeVisualiser>(true);
            visualisers = new Dictionary<string, List<BuildingRoomUpgradeVisualiser>>();
            foreach (var visual in visualiserComponents)
            {
                visual.Initialize(this);
            }
        }
        
        /// <summary>
        /// Activity is decided against the UpgradeTier already stored, so cloned upgrade slots at
        /// tier 999 stay hidden at any tier. The slot itself is told the tier only when the room is
        /// built (tier 0 or higher).
        /// </summary>
        private void ToggleSlotByTier(HolderSlot slot, int targetTier)
        {
            if(slot.LinkedSlot != null)
            {
                slot.LinkedSlot.gameObject.SetActive(slot.RequiredTier <= UpgradeTier);
            }
            slot.gameObject.SetActive(slot.RequiredTier <= UpgradeTier);
            if (UpgradeTier >= 0)
            {
                slot.SetUpgradeTier(targetTier);
            }
        }

        /// <summary>
        /// Looks through the Upgrades rows whose "param" is "tier" and whose first related building
        /// is this room. Rows for tiers already reached get metadata 1 and the rest get 0. At tier
        /// 1, rows with values 1, 2 and 3 (tiers 0, 1, 2) are set to 1, 1 and 0.
        /// </summary>
        public void SetMetadataForTiers()
        {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            var pairs = ObjectPool.GetFromGenericPool<List<KeyValuePair<string, string>>>();
            var matches = ObjectPool.GetFromGenericPool<List<string>>();
            pairs.Add(new KeyValuePair<string, string>("param", "tier"));
            
            Upgrades.GetAllMatches(pairs, ref matches);

            var currentTierMax = 0;
            string upgradeToActivate = "";

            foreach (var key in matches)
            {
                if (Upgrades[key].related_buildings_cell[0] != BuildingID)
                {
                    continue;
                }
                
                // Table tier values are 1-based, so subtracting one matches UpgradeTier.
                var thisUpgradeTier = Upgrades[key].value_1_int - 1;
                //check if the tier is smaller than calculated by tsv
                if (thisUpgradeTier <= UpgradeTier) 
                {
                    //assuming blueprint includes multiple upgrades, take the upgrade with the greatest tier as the upgrade to activate event.
                    if (thisUpgradeTier > currentTierMax)
                    {
                        upgradeToActivate = key;
                    }
                    player.Metadata[key] = 1;
                }
                else
                {
                    player.Metadata[key] = 0;
                }
            }

            // Raised only when some reached tier above 0 was chosen, so a fresh tier-0 room fires
            // no finish event here.
            if (!string.IsNullOrEmpty(upgradeToActivate))
            {
                Events.Building.Upgrade.OnFinish.Invoke(this, upgradeToActivate);
            }
            
            ObjectPool.ReturnToGenericPool(pairs);
            ObjectPool.ReturnToGenericPool(matches);
        }

        /// <summary>
        /// Spawns base slots and records budgets. For each tier row and each slot type it takes
        /// that tier's table count minus the previous tier's count, doubles it for medics, and
        /// clones the shortfall against slots already set to that tier. With counts 2 and 3, tier 1
        /// needs 1 more slot; with none existing at tier 1, one is spawned.
        /// </summary>
        private void FetchTSVBaseSlotCountData()
        {
            if (slotCountData == null)
            {
                slotCountData = new List<SlotCountData>();
            }
            // With no PoolPairs nothing is rebuilt, and slotCountData keeps whatever it holds.
            // After an earlier SetUpgradeTier that is an empty list, which turns off budgeting.
            if (PoolPairs.Count <= 0)
            {
                return;
            }
            
            slotCountData.Clear();

            for (var i = 0; i < TIER_NAMES.Length; i++)
            {
                // As we are not doing mutliple upgrades for buildings and everything they have already exists in prefab, we need to compare previous building and it's slots to current building to see what's new.
                for (var j = 0; j < Buildings[TIER_NAMES[i]].slot_type_cell.Length; j++)
                {
                    if (!TryGetAdditionalSlotForJob(Buildings[TIER_NAMES[i]].slot_type_cell[j], out var holder))
                    {
                        continue;
                    }

                    var slotInPrefab = holder.GetComponentInChildren<HolderSlot>();
                    if (slotInPrefab == null)
                    {
                        continue;
                    }
                    
                    var previousTierCount = 0;
                    if (i > 0)
                    {
                        // Assumes that column j means the same slot type in both tier rows.
                        // int.Parse throws on a non-numeric cell.
                        previousTierCount = int.Parse(Buildings[TIER_NAMES[i - 1]].slot_count_cell[j]);
                    }
                    // Get count from already available slots of type per tier
                    var countOfSlotsOfCurrentTier = GetCountOfSlotForTier(slotInPrefab, i);
                    // Get count of slot from TSV
                    var countOfSlotsPerTier = int.Parse(Buildings[TIER_NAMES[i]].slot_count_cell[j]) - previousTierCount;
                   
                    // double the count of medic slots because in TSV medic count = doctor count
                    if (slotInPrefab.RequiredJob == "medic")
                    {
                        countOfSlotsPerTier = countOfSlotsPerTier * 2;
                    }
                    
                    // Get the difference between TSV and count of already available active slots
                    var newSlotsCount = countOfSlotsPerTier - countOfSlotsOfCurrentTier;
                    
                    // Save info about slot to pull from when spawning/claiming new slots
                    slotCountData.Add( new SlotCountData {job = slotInPrefab.RequiredJob, type = slotInPrefab.Type, tier = i, count = countOfSlotsPerTier});
                    
                    // If the slot count is already 1.
                    if (countOfSlotsOfCurrentTier == 1)
                    {
                        // and job requires more than 1 actor to work this slot, e.g. bot needs 2 nurses, max count is incremented by the amount of needed slots.
                        var indicatedSlot = GetIndicatedSlot(slotInPrefab.RequiredJob, i);
                        if (indicatedSlot.GetCapacity(false) > 1)
                        {
                            indicatedSlot.SetMaxCap(newSlotsCount + 1);
                            continue;
                        }
                    }
                
                    // Continue if no additional spawn is required.
                    if (newSlotsCount <= 0)
                    {
                        continue;
                    }
                
                    SpawnAdditionalSlots(holder, slotInPrefab, newSlotsCount, false, i);
                }
            }
        }

        /// <summary>
        /// Takes the first pair whose slotType matches.
        /// </summary>
        bool TryGetAdditionalSlotForJob(string slotType, out GameObject slotPrefab)
        {
            foreach (var pair in PoolPairs)
            {
                if (pair.slotType == slotType)
                {
                    slotPrefab = pair.slotObject;
                    return true;
                }
            }
            slotPrefab = null;
            return false;
        }

        /// <summary>
        /// Spawns hidden upgrade slots. It sums, over every Upgrades row that lists this room
        /// (owned or not), the values of params that name a PoolPairs slot type. It doubles the sum
        /// for medics and clones the shortfall against existing hidden upgrade slots. Two rows each
        /// granting "1" of a type, with none existing, spawn two slots at tier 999.
        /// </summary>
        private void FetchTSVUpgradeSlotCountData()
        {
            var idToPrefab = new Dictionary<string, GameObject>();
            var prefabsAndSlotCountDifference = new Dictionary<HolderSlot, int>();
            
            var countPerPrefab = new Dictionary<GameObject, int>();
            
            foreach (var prefab in PoolPairs)
            {
                // slotType values in PoolPairs must be unique, because Dictionary.Add throws on a
                // duplicate key.
                idToPrefab.Add(prefab.slotType, prefab.slotObject);
            }
            
            var upgradeIDs = Upgrades.Keys;
            // Go through upgrades in TSV
            for (var i = 0; i < upgradeIDs.Length; i++)
            {
                string upgradeID = upgradeIDs[i];
                
                var upgradeInstance = Upgrades[upgradeID];
                var related_building = upgradeInstance.related_buildings_cell;
                for (var j = 0; j < related_building.Length; j++)
                {
                    // If upgrade affects current building
                    if (related_building[j] == BuildingID)
                    {
                        // Go through all affected parameters for this building 
                        for (var k = 0; k < upgradeInstance.param_cell.Length; k++)
                        {
                            // Check if affected param is "xx_slot"
                            if (idToPrefab.TryGetValue(upgradeInstance.param_cell[k], out var slotPrefab))
                            {
                                // int.Parse throws when an upgrade value cell for a slot param is
                                // not an integer.
                                var count = int.Parse(upgradeInstance.value_cell[k]);
                                if (countPerPrefab.ContainsKey(slotPrefab))
                                {
                                    countPerPrefab[slotPrefab] += count;
                                }
                                else
                                {
                                    countPerPrefab.Add(slotPrefab, count);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var prefabAndCount in countPerPrefab)
            {
                var slots = prefabAndCount.Key.GetComponentsInChildren<HolderSlot>();

                HolderSlot slotInPrefab;
                var extraSlotCount = prefabAndCount.Value;

                // A prefab without children is a single slot. Otherwise the first HolderSlot
                // returned by GetComponentsInChildren is used.
                if (prefabAndCount.Key.transform.childCount == 0)
                {
                    slotInPrefab = prefabAndCount.Key.GetComponent<HolderSlot>();
                }
                else
                {
                    slotInPrefab = slots[0];
                }
                
                if (slotInPrefab == null)
                {
                    continue;
                }
                
                // double the count of medic slots because in TSV medic count = doctor count
                if (slotInPrefab.RequiredJob == "medic")
                {
                    extraSlotCount = extraSlotCount * 2;
                }
                    
                // Get count of already available upgrade slots of type
                var currentSlotCount = GetCountOfUpgradeSlots(slotInPrefab);
                    
                // Get the difference between TSV and count of already available slots
                var newSlotsCount = extraSlotCount - currentSlotCount;
                    
                if (newSlotsCount <= 0)
                {
                    continue;
                }
                
                SpawnAdditionalSlots(prefabAndCount.Key, slotInPrefab, newSlotsCount, true);
            }
        }
        
        /// <summary>
        /// A childless prefab is handled by cloning the slot component itself under this room;
        /// otherwise the whole prefab object is cloned and every slot inside is registered. Each
        /// slot gets tier 999 for upgrades or the given tier, a name such as "1_Slot(Clone)_T1", a
        /// 5-unit downward offset, this room, and a holder ID. It is then deactivated.
        /// </summary>
        public void SpawnAdditionalSlots(GameObject mainObject, HolderSlot mainSlot, int count, bool isUpgradeSlot, int tier = 0)
        {
            if (mainObject.transform.childCount == 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var additionalSlot = Instantiate(mainSlot, transform);
                    additionalSlot.transform.SetAsLastSibling();
                    additionalSlot.SetRequiredTier(isUpgradeSlot ? 999 : tier);
                    additionalSlot.name = (i + 1).ToString() + "_" + additionalSlot.name
                                          + (isUpgradeSlot ? "_Upgrade" : ("_T" + tier.ToString()));
                    additionalSlot.transform.position += Vector3.down * 5f;
                    Slots.Add(additionalSlot);
                    additionalSlot.Room = this;
                    Building.GetComponent<ActorHolder>().AssignIDForSlot(additionalSlot);
                    additionalSlot.gameObject.SetActive(false);
                }
                return;
            }
            
            for (var i = 0; i < count; i++)
            {
                GameObject extraObject = Instantiate(mainObject, transform);
                extraObject.transform.SetAsLastSibling();
                // The cloned container stays active while its slots are switched off.
                // ToggleSlotByTier or ActivateInvisibleUpgradeSlots turns the slots on later.
                extraObject.SetActive(true);
                HolderSlot[] allSlots = extraObject.GetComponentsInChildren<HolderSlot>();
                extraObject.name = (i + 1).ToString() + "_" + extraObject.name
                                      + (isUpgradeSlot ? "_Upgrade" : ("_T" + tier.ToString()));

                extraObject.transform.position += Vector3.down * 5f;
                
                for (var j = 0; j < allSlots.Length; j++)
                {
                    allSlots[j].SetRequiredTier(isUpgradeSlot ? 999 : tier); 
                    Slots.Add(allSlots[j]);
                    allSlots[j].Room = this;
                    Building.GetComponent<ActorHolder>().AssignIDForSlot(allSlots[j]);
                    allSlots[j].gameObject.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Reveals up to count hidden slots, in Slots order, whose job equals the prefab slot's job
        /// and which no visualiser owns. Setting RequiredTier to 0 keeps them active through later
        /// tier toggles and stops them counting as hidden, so a repeated call moves on to the next
        /// ones. Unknown slot types return without changes.
        /// </summary>
        public void ActivateInvisibleUpgradeSlots(string slotType, int count)
        {
            // All TSV upgrades affects all members of upgrade, but some of them already exist physically in building. We want to toggle their visibility.
            if (count <= 0)
            {
                return;
            }

            int temporaryCount = count;
            
            // Get the prefab from pairs
            var slotPrefab = GetSlotFromPairs(slotType);
            if (!slotPrefab)
            {
                return;
            }
            
            for (var i = 0; i < Slots.Count; i++)
            {
                // Check if the slot is the same type as slot coming from the tsv, and check if slot tier is max by default (invisible), additionally it is not visualiser
                if (Slots[i].RequiredJob == slotPrefab.RequiredJob && Slots[i].RequiredTier > MaxUpgrade &&
                    !IsVisualiserSlot(Slots[i]))
                {
                    
                    Slots[i].SetRequiredTier(0);
                    Slots[i].gameObject.SetActive(true);
                    if (Slots[i].LinkedSlot)
                    {
                        Slots[i].LinkedSlot.SetRequiredTier(0);
                        Slots[i].LinkedSlot.gameObject.SetActive(true);
                    }
                    temporaryCount--;
                    // break loop if we iterate all increments.
                    if (temporaryCount <= 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Asks every registered visualiser. The visualisers dictionary must already exist.
        /// </summary>
        private bool IsVisualiserSlot(HolderSlot slot)
        {
            foreach (var visualGroup in visualisers.Values)
            {
                foreach (var visual in visualGroup)
                {
                    if (visual.IsVisualiserSlot(slot))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For a non-tier upgrade, slots already shown by visualisers registered under that upgrade
        /// id are subtracted first. A request for 3 with one visualiser slot reveals 2 and returns
        /// 2. A result of zero or less reveals nothing and is still returned.
        /// </summary>
        public int ActivateSlotsUpgrade(string upgrade, string slotType, int count)
        {
            int remainingToActivateSlotsCount = count;
            if (!IsTierUpgrade(upgrade, out _))
            {
                // Take visualiser active slots away from the total we are gonna activate first
                foreach (var visual in visualisers)
                {
                    if (visual.Key == upgrade)
                    {
                        foreach (var upgradeVisualiser in visual.Value)
                        {
                            remainingToActivateSlotsCount -= upgradeVisualiser.CountSlotsOfType(GetSlotFromPairs(slotType));
                        }
                    }
                }
            }

            ActivateInvisibleUpgradeSlots(slotType, remainingToActivateSlotsCount);

            return remainingToActivateSlotsCount;
        }

        /// <summary>
        /// Uses the same rule as FetchTSVUpgradeSlotCountData to find a prefab's representative
        /// slot. Returns null when the type has no pair.
        /// </summary>
        private HolderSlot GetSlotFromPairs(string slotType)
        {
            for (int i = 0; i < PoolPairs.Count; i++)
            {
                if (slotType == PoolPairs[i].slotType)
                {
                    var slots = PoolPairs[i].slotObject.GetComponentsInChildren<HolderSlot>();

                    if (PoolPairs[i].slotObject.transform.childCount == 0)
                    {
                        return PoolPairs[i].slotObject.GetComponent<HolderSlot>();
                    }

                    return slots[0];
                }
            }

            return null;
        }

        #region Interactions

        /// <summary>
        /// Disables both the room camera (falling back to the default) and the focused slot's
        /// camera, and leaves _cameraFocused unchanged. Callers reset before enabling so that only
        /// one focus is live.
        /// </summary>
        private void ResetCameraFocus(bool reset = true)
        {
            if (!_cameraFocusCurrent)
            {
                _cameraFocusCurrent = CameraFocusDefault;
            }

            if (_cameraFocusCurrent)
            {
                _cameraFocusCurrent.SetEnabled(false, reset);
            }
            
            if (_focusedSlot && _focusedSlot.CameraFocus)
            {
                _focusedSlot.CameraFocus.SetEnabled(false, reset);
            }
        }

        /// <summary>
        /// When switching off it also forgets the focused slot and goes back to the default camera
        /// and index 0, so the next focus starts from the tier's first camera.
        /// </summary>
        public void ToggleCameraFocus(bool state, bool reset = true)
        {
            _cameraFocused = state;
            ResetCameraFocus(reset);

            if (state)
            {
                // Compute proper focus, with focused slot taking precedence over building
                var focus = _cameraFocusCurrent;
                if (_focusedSlot && _focusedSlot.CameraFocus)
                {
                    focus = _focusedSlot.CameraFocus;
                }
                
                if (focus)
                {
                    focus.SetEnabled(state, reset);
                }
            }
            else
            {
                _focusedSlot = null;
                _cameraFocusCurrent = CameraFocusDefault;
                _currentCameraIndex = 0;
            }
            
            PlayerHuman.ActivateActorVisualsRefreshGracePeriod(0.7f);
        }

        public bool ChangeCameraFocus(bool up)
        {
            var oldCameraIndex = _currentCameraIndex;
            // Calculate the new desired camera focus. Because this is a loop, make sure it doesn't have any negative values in it.
            _currentCameraIndex = (_currentCameraIndex + (up ? 1 : -1) + CurrentTierCameraCount) % CurrentTierCameraCount;
            var possibleFocus = CurrentTierCamera(_currentCameraIndex);
            
            // Go through the camera count. Exit when the camera proper camera was found. If not found, exit when the whole loop was checked for active cameras
            for(var i = 0; i < CurrentTierCameraCount; i++)
            {
                if (possibleFocus.gameObject.activeInHierarchy)
                {
                    break;
                }

                // Calculate the new desired camera focus. Because this is a loop, make sure it doesn't have any negative values in it.
                _currentCameraIndex = (_currentCameraIndex + (up ? 1 : -1) + CurrentTierCameraCount) % CurrentTierCameraCount;
                possibleFocus = CurrentTierCamera(_currentCameraIndex);
            }
            
            // Landing back on the current focus changes nothing and reports false.
            if (_cameraFocusCurrent == possibleFocus)
            {
                return false;
            }

            ResetCameraFocus();
            _cameraFocusCurrent = possibleFocus;
            ToggleCameraFocus(true);
            Base.Events.Generic.Visual.OnDesaturateViewOn.Invoke(_cameraFocusCurrent.DesaturationRoot, _cameraFocusCurrent.DesaturationRadius);
            
            // Reports false when the step wrapped around. With 3 cameras, stepping up from index 2
            // to 0 switches the camera but still returns false.
            if ((up && _currentCameraIndex < oldCameraIndex) || (!up && _currentCameraIndex > oldCameraIndex))
            {
                // return false if the previous index is greater than the current one AND change direction was "right"
                // OR
                // return false if the previous index is smaller than the current one AND change direction was "left"
                return false;
            }
            return true;

        }

        /// <summary>
        /// Looks only in the current tier's own list, without the cameraFociOther fallback. If no
        /// camera has a matching Context, the reset leaves every focus disabled while
        /// _cameraFocused stays as it was.
        /// </summary>
        public void ChangeCameraFocus(GameObject context)
        {
            List<CutsceneCamera> cameras = UpgradeTier switch
            {
                -1 => cameraFociT0,
                0 => cameraFociT1,
                1 => cameraFociT2,
                2 => cameraFociT3,
                _ => throw new ArgumentOutOfRangeException(),
            };

            // Find proper camera, having a matching context
            ResetCameraFocus();
            foreach (var camera in cameras)
            {
                if (camera.Context == context)
                {
                    _cameraFocusCurrent = camera;
                    ToggleCameraFocus(true);
                    
                    Base.Events.Generic.Visual.OnDesaturateViewOn.Invoke(_cameraFocusCurrent.DesaturationRoot, _cameraFocusCurrent.DesaturationRadius);
                    return;
                }
            }
        }

        /// <summary>
        /// Only remembers the slot unless the room is already focused, in which case the view
        /// switches to the slot camera at once.
        /// </summary>
        public void FocusSlot(HolderSlot slot)
        {
            if (slot == null)
            {
                return;
            }
            
            if (_focusedSlot == slot)
            {
                return;
            }

            _focusedSlot = slot;
            if (_cameraFocused)
            {
                ToggleCameraFocus(true);
            }
        }

        /// <summary>
        /// Ignored unless the slot is the one currently focused. The room camera takes over again
        /// when the room is focused.
        /// </summary>
        public void RemoveSlotFocus(HolderSlot slot)
        {
            if (slot == null)
            {
                return;
            }
            
            if (_focusedSlot != slot)
            {
                return;
            }

            ResetCameraFocus();
            _focusedSlot = null;
            if (_cameraFocused)
            {
                ToggleCameraFocus(true);
            }
        }

        /// <summary>
        /// Play and Stop follow the emitter of the current tier only.
        /// </summary>
        public void Select() {
            if (InsideEmitter) InsideEmitter.Play();
        }

        public void Deselect()
        {
            if (InsideEmitter) InsideEmitter.Stop();
        }
        #endregion
        
        // Envronment visuals
        #region Environment Visuals
        private void SetBuildingStateDefault()
        {
            // Shows the current tier's base object and hides every other state object that is
            // tracked.
            var state = GetStateForCurrentTier();
            if (state == null)
            {
                return;
            }

            ActiveState(state.parent, true);
        }

        /// <summary>
        /// Sets the emitter's BuildingState to 1 only while Working. The None state swaps the
        /// tier's base or damaged object and also switches the base tier parents. Working and
        /// Repairing only pick an overlay and leave the base parents as they are.
        /// </summary>
        public void UpdateVisualState()
        {
            if (InsideEmitter) InsideEmitter.SetParameter("BuildingState", effectState == BuildingEffectState.Working ? 1 : 0, false);
            var state = GetStateForCurrentTier();
            if (state == null)
            {
                return;
            }
            switch (effectState)
            {
                case BuildingEffectState.None:
                    if (DamageState == BuildingDamageState.Normal)
                    {
                        ActiveState(state.parent, true);
                    }

                    if (DamageState == BuildingDamageState.Damaged)
                    {
                        ActiveState(state.damage_state_parent, true);
                    }
                    break;
                case BuildingEffectState.Working:
                    ActiveState(state.working_state_parent, false);
                    break;
                case BuildingEffectState.Repairing:
                    ActiveState(state.construction_state_parent, false);
                    break;
            }
        }

        /// <summary>
        /// Maps tiers -1..2 to Tier_Unbuilt..Tier_3. Returns null when no entry matches or the tier
        /// is outside that range.
        /// </summary>
        private DamageStateObject GetStateForCurrentTier()
        {
            foreach (var visualState in visualStateParents)
            {
                switch (UpgradeTier)
                {
                    case -1:
                        if (visualState.state == BuildingVisualState.Tier_Unbuilt)
                        {
                            return visualState;
                        }
                        break;
                    
                    case 0:
                        if (visualState.state == BuildingVisualState.Tier_1)
                        {
                            return visualState;
                        }
                        break;
                    
                    case 1:
                        if (visualState.state == BuildingVisualState.Tier_2)
                        {
                            return visualState;
                        }
                        break;
                    
                    case 2:
                        if (visualState.state == BuildingVisualState.Tier_3)
                        {
                            return visualState;
                        }
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends the colliders of every state, not just the current tier's. The caller's list is
        /// not cleared first.
        /// </summary>
        public void GetCollidersOfStates(ref List<Collider> colliders)
        {
            foreach (var visualState in visualStateParents)
            {
                colliders.AddRange(visualState.colliders);
            }
        }

        /// <summary>
        /// Lets each visualiser append its own colliders. InitializeVisualisers must have run
        /// first.
        /// </summary>
        public void GetCollidersOfVisualisers(ref List<Collider> colliders)
        {
            foreach (var visuals in visualisers.Values)
            {
                foreach (var visual in visuals)
                {
                    visual.GetObjectsColliders(ref colliders);
                }
            }
        }

        /// <summary>
        /// Across all states, each non-null object is switched on only if it is the target. Showing
        /// the Tier_2 working parent therefore turns off every other working, damage and
        /// construction object. Base parents are touched only when includeTier is true.
        /// </summary>
        private void ActiveState(GameObject stateToActive, bool includeTier = false)
        {
            foreach (var visualState in visualStateParents)
            {
                if (visualState.parent != null && includeTier)
                {
                    visualState.parent.SetActive(visualState.parent == stateToActive);
                }
                if (visualState.working_state_parent != null)
                {
                    visualState.working_state_parent.SetActive(visualState.working_state_parent == stateToActive);
                }
                if (visualState.damage_state_parent != null)
                {
                    visualState.damage_state_parent.SetActive(visualState.damage_state_parent == stateToActive);
                }
                if (visualState.construction_state_parent != null)
                {
                    visualState.construction_state_parent.SetActive(visualState.construction_state_parent == stateToActive);
                }
            }
        }

        /// <summary>
        /// Reports the first entry with the requested state.
        /// </summary>
        private bool FindVisualState(BuildingVisualState state, out DamageStateObject obj)
        {
            for (var i = 0; i < visualStateParents.Length; i++)
            {
                if (visualStateParents[i].state == state)
                {
                    obj = visualStateParents[i];
                    return obj != null;
                }
            }

            obj = null;
            return false;
        }
        /// <summary>
        /// Repeating the current state is a no-op, so the visuals are rebuilt only on a real
        /// change.
        /// </summary>
        public void SetDamageState(BuildingDamageState state)
        {
            if (DamageState == state)
            {
                return;
            }
        
            DamageState = state;
            UpdateVisualState();
        }
        #endregion
        
        /// <summary>
        /// Any change disposes the current dummy workers. A fresh set is spawned only when entering
        /// Repairing.
        /// </summary>
        public void SetEffectState(BuildingEffectState state)
        {
            if (effectState == state)
            {
                return;
            }

            effectState = state;
            UpdateVisualState();
            TryDisposeDummyWorkers();
            if (state == BuildingEffectState.Repairing)
            {
                SpawnDummyWorkers();
            }
        }

        #region Dummy workers
        /// <summary>
        /// Creates one worker owned by the menu-dummy player for each unit of free engineer
        /// capacity in VisualWork slots. Workers are not controllable, are flagged "ignore_save"
        /// and play the working idle animation, and each one is placed into its slot through the
        /// building holder. If a worker gets no slot, it is killed and spawning stops.
        /// </summary>
        private void SpawnDummyWorkers()
        {
            // Get instance of main menu player
            var mainMenuPlayerAgent = PlayersManager.FindPlayerAgent<PlayerMenuDummy>();
            if (mainMenuPlayerAgent == null)
            {
                return;
            }
            
            // Check if workers should be spawned
            var job = "engineer";
            var engineerSlots_visualWork = GetCountOfSlotTypeForJob(job, SlotType.VisualWork, true);
            if (engineerSlots_visualWork == 0)
            {
                return;
            }

            // Spawn proper count of workers
            for (var i = 0; i < engineerSlots_visualWork; i++)
            {
                var worker = mainMenuPlayerAgent.Actors.CreateRandomActor(job, false, "", null, true, true, -1, true, false);

                var slot = FindSlotForActor(worker, SlotType.VisualWork);
                if (slot == null)
                {
                    worker.KillActor(true);
                    return;
                }

                worker.Controllable = false;
                worker.SetParamModifier("ignore_save", 1.0f);
                    
                worker.Animator.SetBool("Idle_Working", true);
                worker.Animator.SetFloat(Animator.StringToHash("MovementSpeed"), 1);
                _dummyWorkers.Add(worker);
                Building.Holder.ActorEnter(worker, slot, true);
            }
        }

        private void TryDisposeDummyWorkers()
        {
            if (_dummyWorkers.Count == 0)
            {
                return;
            }
            
            for (var i = 0; i < _dummyWorkers.Count; i++)
            {
                _dummyWorkers[i].KillActor(true);
            }
            
            _dummyWorkers.Clear();
        }
        #endregion

        /// <summary>
        /// Scans slots that are active in the hierarchy and filters them by contents: matchContents
        /// keeps only equal contents, otherwise equal contents are excluded. The first enterable
        /// slot becomes the candidate, and later ones may replace it. Returns null when no slot can
        /// be entered.
        /// </summary>
        public HolderSlot FindSlotForActor(ActorHuman human, SlotType slotType, bool pickRandomSlot = false, string contents = "", bool matchContents = true)
        {
            HolderSlot candidate = null;

            for (int i = 0; i < Slots.Count; i++)
            {
                if (Slots[i].gameObject.activeInHierarchy)
                {
                    if (!string.IsNullOrEmpty(contents))
                    {
                        if (matchContents)
                        {
                            if (Slots[i].SlotContents != contents)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (Slots[i].SlotContents == contents)
                            {
                                continue;
                            }
                        }
                    }

                    if (Slots[i].CanEnter(human, slotType))
                    {
                        if (candidate == null)
                        {
                            candidate = Slots[i];
                            continue;
                        }

                        // Random.Range with ints excludes the maximum, so each later slot has a
                        // 1-in-10 chance to be taken at once, ending the scan.
                        if (pickRandomSlot && Random.Range(0, 10) < 1)
                        {
                            candidate = Slots[i];
                            break;
                        }

                        // An infinite-capacity slot never replaces a finite candidate. Otherwise
                        // any one of the four preferences below is enough to replace it.
                        if (!Slots[i].InfiniteCap || candidate.InfiniteCap)
                        {
                            // Use slot with constrained capacity over infinite one
                            var infiniteReplaced = !Slots[i].InfiniteCap && candidate.InfiniteCap;
                            // Pick the slot which is closer to the requester character
                            var isCloser = Slots[i].IsCloserTo(human.transform.position, candidate);
                            // Use a slot with specific required job over a job-agnostic one
                            var requiredJobReplaced = candidate.RequiredJob == "" && Slots[i].RequiredJob != "";
                            // Use a slot with specific contents over another, if we haven't found one yet
                            var contentsReplaced = string.IsNullOrEmpty(candidate.SlotContents) && !string.IsNullOrEmpty(Slots[i].SlotContents);

                            if (infiniteReplaced || isCloser ||
                                requiredJobReplaced || contentsReplaced)
                            {
                                candidate = Slots[i];
                            }
                        }
                    }
                }
            }

            return candidate;
        }

        /// <summary>
        /// Checks the building holder first, which is a cheap rejection, and then whether any of
        /// this room's slots holds the actor.
        /// </summary>
        public bool IsActorInside(ActorHuman human)
        {
            if (!Building.Holder.IsActorInside(human))
            {
                return false;
            }
            for (int i = 0; i < Slots.Count; i++)
            {
                if (Slots[i].IsActorInside(human))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Actors who are unhealthy or in rehab are not counted. Medic-compatible jobs are halved
        /// with integer division to match the doubled medic slots, so 5 medics count as 2.
        /// </summary>
        public int CountActorsOfJobInside(string job)
        {
            int count = 0;
            foreach (var actor in _actorsInside)
            {
                if (actor.UnhealthyOrInRehab)
                {
                    continue;
                }
                if (actor.IsJob(job))
                {
                    count++;
                }
            }
            if (ActorMovable.IsJobCompatible(job, "medic"))
            {
                count = count / 2;
            }
            return count;
        }

        /// <summary>
        /// A slot counts if its flags share any bit with type.
        /// </summary>
        public int CountActorsInSlotTypes(SlotType type)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if ((slot.Type & type) != 0)
                {
                    count += slot.CountActorsInside();
                }
            }

            return count;
        }

        #region Constructions
        /// <summary>
        /// While a save is loading, nothing is appended because SetConstructionDataAfterGameLoad
        /// restores the list. A tier upgrade whose tier is 0 is the first build: it activates the
        /// room object and creates a "construct" task. Anything else creates an "upgrade" task.
        /// With afterLoad false, a task is created only if player 0's Workers does not already have
        /// it.
        /// </summary>
        public void BeginConstruction(string upgradeID = "", bool afterLoad = true)
        {
            // Add construction in progress
            if (!GameSave.LoadPending)
            {
                _upgrades.Add(new KeyValuePair<string, float>(upgradeID, 0f));
            }

            Events.Gameplay.Workers.OnIssueUpgrade.Invoke(upgradeID);
            // Add building job task
            

            if (IsTierUpgrade(upgradeID, out var upgradeCount) && upgradeCount == 0)
            {
                gameObject.SetActive(true);
                var constructionAdded = afterLoad;

                if (!afterLoad && !(PlayersManager.GetPlayerAgent(0) as PlayerHuman).Workers.CheckIfTaskExists(this, "construct", upgradeID))
                {
                    constructionAdded = true;
                }
                
                if (constructionAdded)
                {
                    Events.Gameplay.Workers.OnTaskCreated.Invoke(this, "construct", upgradeID);
                }
            }
            else
            {
                var upgradeAdded = afterLoad;
                if (!afterLoad && !(PlayersManager.GetPlayerAgent(0) as PlayerHuman).Workers.CheckIfTaskExists(this, "upgrade", upgradeID))
                {
                    upgradeAdded = true;
                }

                if (upgradeAdded)
                {
                    Events.Gameplay.Workers.OnTaskCreated.Invoke(this, "upgrade", upgradeID);
                }
            }

            Events.Building.Upgrade.OnStart.Invoke(this, upgradeID);
        }

        /// <summary>
        /// The normal path needs the upgrade to be queued. It dequeues it, applies it, completes
        /// the matching task ("construct" for tier 0, otherwise "upgrade") and issues a prompt with
        /// the localized name. The forced path applies the upgrade and its unapplied prerequisites
        /// and leaves the queue alone. OnFinish is raised in both paths.
        /// </summary>
        public void FinishConstruction(string upgrade, bool forceRequirements = false)
        {
            if (!forceRequirements)
            {
                var id = FindUpgradeID(upgrade);
                if (id == -1)
                {
                    return;
                }

                _upgrades.RemoveAt(id);

                IsTierUpgrade(upgrade, out var tier);

                ProcessUpgrade(upgrade);

                Events.Gameplay.Workers.OnTaskCompleted.Invoke(this, tier == 0 ? "construct" : "upgrade", upgrade);

                Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.ConstructionFinished, new []{Lang[upgrade]}).Create();
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }
            else
            {
                // If forceRequirements are true, don't remove the upgrade from the queue. It was probably intialized hurrying with materials, so it will be removed as construction task
                CheckConnectedUpgrades(upgrade);
            }
            

            Events.Building.Upgrade.OnFinish.Invoke(this, upgrade);
        }

        public void RepairDamage()
        {
            // The repair task carries no upgrade id.
            Events.Gameplay.Workers.OnTaskCreated.Invoke(this, "repair", null);
        }

        /// <summary>
        /// Progress is not clamped, and the return value is true once progress reaches the required
        /// time. For a 5-minute build (300), progress of 290 plus 15 gives 305, which is about
        /// 1.02, so it returns true. Returns false for upgrades not queued.
        /// </summary>
        public bool IncreaseConstructionProgress(string upgrade, float add)
        {
            var id = FindUpgradeID(upgrade);
            if (id == -1)
            {
                return false;
            }

            var value = _upgrades[id].Value + add;
            _upgrades[id] = new KeyValuePair<string, float>(upgrade, value);
            
            var progressPercent = GetUpgradeProgressPercent(upgrade);
            Events.Building.Upgrade.OnProgress.Invoke(this, upgrade);
            Events.Building.Upgrade.OnButtonUpdate.Invoke(progressPercent, upgrade);

            return progressPercent >= 1f;
        }

        /// <summary>
        /// True when any Upgrades row lists this room and has "tier" as its first param.
        /// </summary>
        private bool CheckHaveTierUpgrade()
        {
            foreach (var key in Upgrades.Keys)
            {
                foreach (var building in Upgrades[key].related_buildings_cell)
                {
                    if (building == BuildingID && Upgrades[key].param_1 == "tier")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The list starts with the upgrade itself, followed by its prerequisites. Metadata is
        /// checked at each step and ProcessUpgrade sets it to 1, so a prerequisite that appears
        /// twice is applied only once.
        /// </summary>
        private void CheckConnectedUpgrades(string upgrade)
        {
            var prerequisites = ObjectPool.GetFromGenericPool<List<string>>();
            prerequisites.Add(upgrade);
            GetPrerequisites(upgrade, ref prerequisites);
            
            var playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            foreach (var key in prerequisites)
            {
                if (playerAgent.Metadata[key] == 0)
                {
                    ProcessUpgrade(key);
                }
            }
            
            ObjectPool.ReturnToGenericPool(prerequisites);
        }

        /// <summary>
        /// Walks depth-first through every chain. Empty entries and entries starting with "-" are
        /// skipped, along with anything beyond them.
        /// </summary>
        private void GetPrerequisites(string startUpgrade, ref List<string> prerequisites)
        {
            foreach (var prerequisite in Upgrades[startUpgrade].prerequisites_cell)
            {
                if (!string.IsNullOrEmpty(prerequisite) && !prerequisite.StartsWith("-"))
                {
                    prerequisites.Add(prerequisite);
                    GetPrerequisites(prerequisite, ref prerequisites);
                } 
            }
        }
        /// <summary>
        /// Params and values are paired by index. For every listed building the room is looked up
        /// in player 0's actors, every effect is applied to it, and the upgrade id is stored as a
        /// room param. Rooms that are not found are skipped, but the upgrade is still marked as
        /// applied in metadata.
        /// </summary>
        private void ProcessUpgrade(string upgrade) 
        {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            var buildings = Upgrades[upgrade].related_buildings_cell;
            var values = Upgrades[upgrade].value_cell;
            var effects = Upgrades[upgrade].param_cell;

            for (var i = 0; i < buildings.Length; i++)
            {
                var b = player.Actors.FindBuildingRoom(buildings[i], true);
                if (b != null)
                {
                    for (var j = 0; j < effects.Length; j++)
                    {
                        ProcessUpgrade(b, upgrade, effects[j], values[j]);
                    }

                    b.AddParam(upgrade);
                }
            }

            player.Metadata[upgrade] = 1;
        }

        /// <summary>
        /// Chooses how one effect changes the room. Slot effects reveal hidden slots, medic slots
        /// being doubled. Capacity effects scale a resource modifier by a percentage, and
        /// capacity_all covers five resources. Unlisted effects are added to a same-named modifier
        /// as plain numbers.
        /// </summary>
        private void ProcessUpgrade(BuildingRoom building, string upgrade, string effect, string value)
        {
            if (string.IsNullOrEmpty(effect))
            {
                return;
            }
            
            switch (effect)
            {
                case "tier":
                    PrecessUpgradeTier(building, value);
                    break;
                case "special_effect":
                    building.AddParam(value);
                    break;
                case "working_slots":
                case "patient_slots":
                case "nurse_slots":
                case "doctor_red_slots":
                case "doctor_green_slots":
                case "doctor_blue_slots":
                case "engineer_slots":
                    ProcessSlotAdditionUpgrade(building, upgrade, effect, value);
                    break;
                case "medic_slots":
                    ProcessSlotAdditionUpgrade(building, upgrade, effect, value, 2);
                    break;
                case "capacity_food":
                    ProcessParamUpgrade(building, "food", value);
                    break;
                case "capacity_red_med":
                    ProcessParamUpgrade(building, "physical_medicine", value);
                    break;
                case "capacity_green_med":
                    ProcessParamUpgrade(building, "chemical_medicine", value);
                    break;
                case "capacity_blue_med":
                    ProcessParamUpgrade(building, "psychological_medicine", value);
                    break;
                case "capacity_freight":
                    ProcessParamUpgrade(building, "freight", value);
                    break;
                case "capacity_alcohol":
                    ProcessParamUpgrade(building, "alcohol", value);
                    break;
                case "capacity_all":
                    ProcessParamUpgrade(building, "food", value);
                    ProcessParamUpgrade(building, "freight", value);
                    ProcessParamUpgrade(building, "physical_medicine", value);
                    ProcessParamUpgrade(building, "chemical_medicine", value);
                    ProcessParamUpgrade(building, "psychological_medicine", value);
                    break;
                case "addRoom": // This is different from others because of room view
                    var _room = building.Building.FindRoom(value, true);
                    if(_room != null)
                        _room.SetUpgradeTier(0);
                    break;
                default:
                    ProcessParamUpgrade(building, effect, value, false);
                    break;
            }
        }

        /// <summary>
        /// Table tiers are 1-based, and the tier is only ever raised. A value of "3" gives tier 2,
        /// which is applied if the room is below it. Non-integer values are ignored.
        /// </summary>
        private void PrecessUpgradeTier(BuildingRoom building, string tierValue)
        {
            if (!int.TryParse(tierValue, out var tier))
            {
                return;
            }

            tier = tier - 1 ;
            
            if (building.UpgradeTier < tier)
            {
                building.SetUpgradeTier(tier);
                building.UpdateRoomVisuals();
            }
        }

        /// <summary>
        /// The effect name is both the PoolPairs key and the modifier name. The modifier
        /// accumulates the number of slots actually revealed, after the visualiser deduction, which
        /// InitializeRoomOnSaveLoad replays on load.
        /// </summary>
        private void ProcessSlotAdditionUpgrade(BuildingRoom building, string upgrade, string effect, string value, int multipleCount = 1)
        {
            var count = 0;
            if (!int.TryParse(value, out count))
            {
                return;
            }

            
            var actualSlotsActivatedCount = building.ActivateSlotsUpgrade(upgrade, effect, count * multipleCount);
            var currentParamMod = building.GetParamMod(effect);
            building.SetParamMod(effect, currentParamMod + actualSlotsActivatedCount);
        }

        private void ProcessCapacityUpgrade(string value, string resource = null)
        {
            if (string.IsNullOrEmpty(resource))
            {
                foreach (var key in Items.Keys)
                {
                    ProcessCapacityUpgrade(value, key);
                }
            }
        }

        /// <summary>
        /// Percent values multiply the modifier, with 0 treated as 1: 20 makes it 1.2, and a second
        /// 20 makes it 1.44. Plain values add. Comma values store (mod + 1) * value - 1, so mod 0.2
        /// with 1.5 gives 0.8.
        /// </summary>
        private void ProcessParamUpgrade(BuildingRoom building, string effect, string value, bool isPercentage = true)
        {
            var combined = value.Contains(",");
            if (!float.TryParse(value, NumberStyles.Any, GameData.FloatParseInfo, out float modifier))
            {
                return;
            }
            var mod = building.GetParamMod(effect);

            if (!combined)
            {
                if (isPercentage)
                {
                    modifier /= 100f;
                    modifier++;
                    mod = Mathf.Approximately(mod, 0) ? 1 : mod;
                    building.SetParamMod(effect, mod * modifier);
                }
                else
                {
                    building.SetParamMod(effect, mod + modifier);
                }
            }
            else
            {
                mod++;
                building.SetParamMod(effect, mod * modifier - 1f);
            }
        }

        /// <summary>
        /// Exact job match on any finite slot, whether it is active or unlocked.
        /// </summary>
        public bool CheckContainingSlotForJob(string job)
        {
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob == job && !slot.InfiniteCap)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Sums capacity (free capacity only when onlyFree is set) of finite slots unlocked at the
        /// current tier. Hidden upgrade slots at 999 are left out until they are revealed. Type
        /// must contain every requested bit, and an empty job matches any job. Medic counts are
        /// halved, so 3 medic capacity gives 1.
        /// </summary>
        public int GetCountOfSlotTypeForJob(string job, SlotType type = 0, bool onlyFree = false, bool ignoreInfiniteSlots = false)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slot.InfiniteCap)
                {
                    continue;
                }
                if (type != 0 && (slot.Type & type) != type)
                {
                    continue;
                }
                if (slot.RequiredTier > UpgradeTier)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(job) && !ActorMovable.IsJobCompatible(slot.RequiredJob, job))
                {
                    continue;
                }
                count += slot.GetCapacity(onlyFree);
            }

            if (ActorMovable.IsJobCompatible(job, "medic"))
            {
                count = count / 2;
            }

            return count;
        }

        /// <summary>
        /// Counts slots with exactly this job, type and tier, active or not.
        /// FetchTSVBaseSlotCountData uses it to avoid cloning slots that already exist.
        /// </summary>
        public int GetCountOfSlotForTier(HolderSlot comparedSlot, int tier)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob == comparedSlot.RequiredJob && slot.Type == comparedSlot.Type &&
                    slot.RequiredTier == tier)
                {
                    count++;
                }
            }

            return count;
        }
        
        /// <summary>
        /// Counts still-hidden upgrade slots of this job and type. Revealed ones, reset to tier 0,
        /// are no longer included.
        /// </summary>
        public int GetCountOfUpgradeSlots(HolderSlot comparedSlot)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob == comparedSlot.RequiredJob && slot.Type == comparedSlot.Type &&
                    slot.RequiredTier > MaxUpgrade)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Unlike GetCountOfSlotTypeForJob, the slot type must match exactly, and every tier up to
        /// the given one counts. Medic counts are halved.
        /// </summary>
        public int GetCountOfJobCapacityForTier(string job, int tier, SlotType slotType = 0)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slotType != 0 && slot.Type != slotType)
                {
                    continue;
                }
                if (!ActorMovable.IsJobCompatible(slot.RequiredJob, job) || slot.RequiredTier > tier ||
                    slot.InfiniteCap)
                {
                    continue;
                }
                count += slot.GetCapacity(false);
            }

            if (ActorMovable.IsJobCompatible(job, "medic"))
            {
                count = count / 2;
            }

            return count;
        }

        /// <summary>
        /// Exact job match up to the tier, infinite slots included, with each slot reporting its
        /// own finite capacity.
        /// </summary>
        public int GetFiniteCountOfJobCapacityForTier(string job, int tier)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob != job || slot.RequiredTier > tier)
                {
                    continue;
                }
                count += slot.GetFiniteCapacity(false);
            }

            return count;
        }
        
        /// <summary>
        /// Same filter as above, using each slot's visible finite capacity.
        /// </summary>
        public int GetFiniteVisibleCountOfJobCapacityForTier(string job, int tier)
        {
            var count = 0;
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob != job || slot.RequiredTier > tier)
                {
                    continue;
                }
                count += slot.GetFiniteVisibleCapacity(false);
            }

            return count;
        }
        
        public int GetCapacitySlotsOfJobForCurrentTier(string job, SlotType slotType = 0)
        {
            return GetCountOfJobCapacityForTier(job, UpgradeTier, slotType);
        }
        
        /// <summary>
        /// Uses each slot's own active flag (activeSelf) and free capacity, with no medic halving.
        /// </summary>
        public int CountSlotsCapacity(string job, SlotType type = 0)
        {
            int count = 0;
            foreach (var slot in Slots)
            {
                if (!slot.gameObject.activeSelf)
                {
                    continue;
                }
                if (type != 0 && slot.Type != type)
                {
                    continue;
                }
                if (!ActorMovable.IsJobCompatible(slot.RequiredJob, job))
                {
                    continue;
                }
                count += slot.GetCapacity(true);
            }
            return count;
        }

        /// <summary>
        /// First slot with this exact job and tier, or null.
        /// </summary>
        public HolderSlot GetIndicatedSlot(string job, int tier)
        {
            HolderSlot indicatedSlot = null;
            foreach (var slot in Slots)
            {
                if (slot.RequiredJob == job && slot.RequiredTier == tier)
                {
                    indicatedSlot = slot;
                    break;
                }
            }

            return indicatedSlot;
        }

        public void GetConstructionDataForGameSave(out StringFloatPair[] data)
        {
            data = new StringFloatPair[_upgrades.Count];
            for (var i = 0; i < _upgrades.Count; i++)
            {
                data[i] = new StringFloatPair(_upgrades[i].Key, _upgrades[i].Value);
            }
        }

        /// <summary>
        /// Only works while a load is pending. It replaces the queue with the saved entries and
        /// keeps the first of any duplicate ids.
        /// </summary>
        public void SetConstructionDataAfterGameLoad(StringFloatPair[] data)
        {
            if (!GameSave.LoadPending)
            {
                return;
            }

            if (_upgrades.Count > 0)
            {
                _upgrades.Clear();
            }
            
            foreach (var upgrade in data)
            {
                if (FindUpgradeID(upgrade.key) <= -1)
                {
                    _upgrades.Add(new KeyValuePair<string, float>(upgrade.key, upgrade.value));
                }
            }
        }

        /// <summary>
        /// Passes afterLoad false, so worker tasks are only created when missing. BeginConstruction
        /// appends entries only when no load is pending.
        /// </summary>
        public void BeginConstructionsAfterLoad()
        {
            foreach (var upgrade in _upgrades)
            {
                BeginConstruction(upgrade.Key, false);
            }
        }
        
        /// <summary>
        /// For each pending construction it looks up the cost in the Upgrades row, falling back to
        /// the Buildings row with the same key when that row lists no cost. The decoded cost is
        /// passed to Spend with -2f, and the queue is then emptied.
        /// </summary>
        public void CancelUpgradesDataAfterGameLoad()
        {
            if (!GameSave.LoadPending)
            {
                return;
            }

            if (_upgrades.Count == 0)
            {
                return;
            }
            
            var playerAgent = PlayersManager.GetPlayerAgent(Building.Owner) as PlayerGameAgent;
            foreach (var upgrade in _upgrades)
            {
                var cost = GameData.Upgrades[upgrade.Key].build_cost_cell;
                if (cost.Length == 0)
                {
                    cost = GameData.Buildings[upgrade.Key].build_cost_cell;
                }

                var resources = PlayerResourcesContainer.DecodeResourceCosts(cost, 0f);
                playerAgent.Resources.Spend(resources, -2f);
            }
            
            _upgrades.Clear();
        }

        /// <summary>
        /// Duplicates are allowed. Every "add_" param is re-applied each time.
        /// </summary>
        public void AddParam(string param)
        {
            _roomParams.Add(param);
            UpdateRoomVisuals();
        }

        /// <summary>
        /// An "add_storage" param would activate the building's room found by FindRoom("storage").
        /// Activating an already active room changes nothing, so the repeated pass is harmless.
        /// </summary>
        private void UpdateRoomVisuals()
        {
            for (var i = 0; i < _roomParams.Count; i++)
            {
                var param = _roomParams[i];

                if (param.StartsWith("add_"))
                {
                    var target = param.Substring("add_".Length, param.Length - "add_".Length);
                    var targetRoom = Building.FindRoom(target, true);
                    targetRoom?.gameObject.SetActive(true);
                }
            }
        }
        
        public bool HasParam(string param)
        {
            return _roomParams.Contains(param);
        }

        public void SetParamMod(string param, float value)
        {
            _roomParamsMod[param] = value;
        }

        /// <summary>
        /// Missing keys give 0, the default for float.
        /// </summary>
        public float GetParamMod(string param)
        {
            _roomParamsMod.TryGetValue(param, out var value);
            return value;
        }

        public void GetParamsForSerialization(out string[] parameters, out StringFloatPair[] parameterModifiers)
        {
            parameters = _roomParams.ToArray();
            parameterModifiers = parameterModifiers = SpecificPairUtility.FromDictionary(_roomParamsMod);
        }

        /// <summary>
        /// Replays each applied upgrade that lists this room. Its visualisers, under the id and
        /// under id + "_empty", reload their state. During a chapter save, upgrades with an
        /// "ambulance_count" param raise OnFinish again. Saved slot modifiers are then turned back
        /// into revealed slots.
        /// </summary>
        public void InitializeRoomOnSaveLoad()
        {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            foreach (var key in Upgrades.Keys)
            {
                foreach (var building in Upgrades[key].related_buildings_cell)
                {
                    if (building != BuildingID)
                    {
                        continue;
                    }

                    if (player.Metadata[key] != 1)
                    {
                        continue;
                    }

                    if (visualisers.ContainsKey(key))
                    {
                        foreach (var visual in visualisers[key])
                        {
                            visual.LoadUpgrade(this);
                        }
                    }

                    if (visualisers.TryGetValue(key + "_empty", out var emptyVisualisers))
                    {
                        foreach (var visual in emptyVisualisers)
                        {
                            visual.LoadUpgrade(this);
                        }
                    }

                    if (ChapterSave.ChapterSaveInProgress 
                        && Array.IndexOf(Upgrades[key].param_cell, "ambulance_count") >= 0)
                    {
                        Events.Building.Upgrade.OnFinish.Invoke(this, key);
                    }
                }
            }

            foreach (var param in _roomParamsMod)
            {
                // Modifier keys written by ProcessSlotAdditionUpgrade are slot type names, so
                // their truncated values say how many hidden slots to reveal again. Other keys
                // have no PoolPairs entry and return early.
                ActivateInvisibleUpgradeSlots(param.Key, (int)param.Value);
            }

            // Workaround to pass tutorial broken building visuals at the start. They need to be hidden and have no collider... which turns after repair.
            if (GetParamMod("TutorialHide") > 0)
            {
                Building.ToggleCollider(false);
                Building.BlockVisualAids = true;
            }
        }

        /// <summary>
        /// Events come from the whole building holder. The actor is recorded only when its slot
        /// belongs to this room, and only once.
        /// </summary>
        private void OnActorEnterSlot(ActorHolder holder, ActorHuman actor)
        {
            if (_actorsInside.Contains(actor))
            {
                return;
            }

            var slot = holder.GetActorsSlot(actor);
            if (Slots.Contains(slot))
            {
                _actorsInside.Add(actor);
                OnEnterRoom(actor);
            }
        }

        /// <summary>
        /// Actors never recorded by this room are ignored.
        /// </summary>
        private void OnActorLeaveSlot(ActorHolder holder, ActorHuman actor)
        {
            if (!_actorsInside.Contains(actor))
            {
                return;
            }

            _actorsInside.Remove(actor);
            OnLeaveRoom(actor);
        }

        protected virtual void OnEnterRoom(ActorHuman actor)
        {
            RefreshActorCountEmitterData();
        }

        protected virtual void OnLeaveRoom(ActorHuman actor)
        {
            RefreshActorCountEmitterData();
        }

        /// <summary>
        /// Maps head counts onto emitter values 0, 1, 2, 2 for 0 to 3 actors and 3 for four or
        /// more, so 5 workers send 3.
        /// </summary>
        private void RefreshActorCountEmitterData()
        {
            if (InsideEmitter == null)
                return;

            var workerCount = CountActorsInSlotTypes(SlotType.Worker);
            var patientCount = CountActorsInSlotTypes(SlotType.Patient);

            // Eh, "simple".
            var workerCountVocOptions = workerCount switch
            {
                0 => 0,
                1 => 1,
                2 => 2,
                3 => 2,// Workaround!
                _ => 3
            };
            
            var patientCountVocOptions = patientCount switch
            {
                0 => 0,
                1 => 1,
                2 => 2,
                3 => 2,// Workaround!
                _ => 3
            };
            
            InsideEmitter.SetParameter("BuildingWorkersInside", workerCountVocOptions, false);
            InsideEmitter.SetParameter("BuildingPatientsInside", patientCountVocOptions, false);
        }

        /// <summary>
        /// Returns the owner only when every actor inside shares it. An empty room or a mix of
        /// owners gives null.
        /// </summary>
        protected PlayerGameAgent GuessOwner()
        {
            var owner = -1;
            for (var i = 0; i < _actorsInside.Count; i++)
            {
                if (owner == -1)
                {
                    owner = _actorsInside[i].Owner;
                }
                else if (owner != _actorsInside[i].Owner)
                {
                    return null;
                }
            }
            return owner == -1 ? null : PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent;
        }

        /// <summary>
        /// Table tier values are 1-based, so a value of 2 gives tierID 1. Non-tier upgrades, and
        /// tier rows with a value below 1, return false with tierID at or below -1.
        /// </summary>
        public static bool IsTierUpgrade(string upgradeKey, out int tierID)
        {
            if (Upgrades[upgradeKey].param_1 == "tier")
            {
                tierID = Upgrades[upgradeKey].value_1_int - 1;
            }
            else
            {
                tierID = -1;
            }

            return tierID >= 0;
        }

        /// <summary>
        /// Linear search returning the first queued entry with this id, or -1.
        /// </summary>
        private int FindUpgradeID(string upgrade)
        {
            for (var i = 0; i < _upgrades.Count; i++)
            {
                if (_upgrades[i].Key == upgrade)
                {
                    return i;
                }
            }

            return -1;
        }

        public bool IsCurrentlyUpgrading(string upgrade) => FindUpgradeID(upgrade) > -1;

        public bool ConstructionPending => _upgrades.Count > 0;

        /// <summary>
        /// True when any queued construction has received some progress.
        /// </summary>
        public bool AnyConstructionAlreadyInProgress
        {
            get
            {
                foreach (var upgrade in _upgrades)
                {
                    if (upgrade.Value > 0f)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// False while loading, with no players, or when player 0 is not a PlayerHuman. Otherwise
        /// it returns the Workers' RoomHaveNoWorkingMembers result for this room.
        /// </summary>
        public bool AnyConstructionHaveWorker
        {
            get
            {
                if (GameSave.LoadPending)
                {
                    return false;
                }

                if (PlayersManager.PlayersCount == 0)
                {
                    return false;
                }

                var playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                if (playerHuman == null)
                {
                    return false;
                }

                return playerHuman.Workers.RoomHaveNoWorkingMembers(this);
            }
        }

        public int GetCurrentUpgradesCount => _upgrades.Count;

        /// <summary>
        /// Returns null once id reaches the queue length.
        /// </summary>
        public string GetCurrentUpgradeById(int id)
        {
            if (_upgrades.Count > id)
            {
                return _upgrades[id].Key;
            }

            return null;
        }

        public float GetUpgradeProgress(string upgrade)
        {
            var id = FindUpgradeID(upgrade);
            if (id == -1)
            {
                return 0f;
            }

            return _upgrades[id].Value;
        }

        public float GetUpgradeProgressPercent(string upgrade)
        {
            float progress = GetUpgradeProgress(upgrade);
            float total = GetUpgradeTimeRequired(upgrade);

            return progress / total;
        }

        /// <summary>
        /// Table times are in minutes and are multiplied by 60 to match progress units. An empty id
        /// uses the first tier row, and a tier upgrade uses its tier's row, so value 2 reads
        /// "{id}_t2". Other upgrades use their own row.
        /// </summary>
        public float GetUpgradeTimeRequired(string upgrade)
        {
            if (string.IsNullOrEmpty(upgrade))
            {
                return Buildings[TIER_NAMES[0]].build_time_float * 60f;
            }

            if (IsTierUpgrade(upgrade, out var upgradeCount))
            {
                return Buildings[TIER_NAMES[upgradeCount]].build_time_float * 60f;
            }

            return Upgrades[upgrade].build_time_float * 60f;
        }

        /// <summary>
        /// Divides the remaining progress by the current workers' speed and truncates. With total
        /// 300, progress 120 and speed 1.5 it returns 120. A speed of zero is treated as 1.
        /// </summary>
        public int GetUpgradeRemainingTimeInMinutes(string upgrade)
        {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            var progress = GetUpgradeProgress(upgrade);
            var total = GetUpgradeTimeRequired(upgrade);

            var workers = ObjectPool.GetFromGenericPool<List<Actor>>();
            player.Workers.GetTaskWorkers(upgrade, ref workers);

            var workerSpeedMod = GetBuildingProgressMod(workers, null, false);
            ObjectPool.ReturnToGenericPool(workers);

            if (Mathf.Approximately(workerSpeedMod, 0f))
            {
                workerSpeedMod = 1f;
            }

            return (int)((total - progress) / workerSpeedMod);
        }

        /// <summary>
        /// Cheat 4 wins outright. Every actor in the list must be an ActorHuman for the cast. The
        /// first counted actor gives 1 / rate. Each further one, after a lerp toward 1 by (1 -
        /// progressAdditionalMod), multiplies by 1 + bonus / rate. Two actors at 0.8 with bonus 0.5
        /// give 1.25 × 1.625 = 2.03. Morale percent and the depot reduction are applied afterwards.
        /// </summary>
        public float GetBuildingProgressMod(
            List<Actor> actors, 
            AIBehaviour restrictBehaviour = null,
            bool restrictBuilding = true, 
            bool includeDepotMod = true,
            float progressAdditionalMod = 1f
            )
        {
            if (DebugConsole.GetCheat("forceisstronk") == 1)
            {
                return 4;
            }
            
            int count = 0;
            float modifier = 1;
            var additionalBonus = GameData.Etc.upgrade_rules.bonus_speed_add_worker_float;
            
            foreach (ActorHuman actor in actors)
            {
                if (actor.IsOnBreak)
                {
                    continue;
                }
                
                if (restrictBehaviour != null && actor.CurrentBehaviour != restrictBehaviour)
                {
                    continue;
                }

                // Do not allow 0f as modifier, at least 1f - base speed of single actor
                var singleMod = actor.GetParam("construction_time");
                singleMod = Mathf.Approximately(singleMod, 0f) ? 1f : singleMod;

                if (restrictBuilding)
                {
                    // Break and behaviour filters come first; this check then drops actors that
                    // are not inside this room's building.
                    if (actor.ActorContaining != Building)
                    {
                        continue;
                    }
                }
                
                count++;
                
                if (count > 1)
                {
                    // This is modified to scale towards 1,0 with more punishing lower-end values. One engineer works at speed 0.7, another one speed 1.05. Get average and just multiply by 2, to compensate for double work.
                    // Original version scaled down to 0,0 with multiple actors.
                    singleMod = UnityEngine.Mathf.Lerp(singleMod, 1, 1 - progressAdditionalMod);
                    singleMod = 1 + (additionalBonus / singleMod);
                    modifier = modifier * singleMod;
                }
                else
                {
                    modifier = modifier / singleMod;
                }
            }

            var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            if (!Mathf.Approximately(modifier, 0f))
            {
                // The morale value is a percentage, so 100 leaves the speed unchanged.
                modifier *= player.Metadata.GetMoraleModifier(GameData.Morale.engineers_building) / 100f;
            }


            if (includeDepotMod && !Mathf.Approximately(upgradeSpeedMod, 0f))
            {
                modifier *= 1f - upgradeSpeedMod;
            }
            
            return modifier;
        }

        /// <summary>
        /// Only while a construction is queued. Reads the first Repair slot of the building holder
        /// and returns its first occupant, or else its first reserver.
        /// </summary>
        public ActorHuman ConstructionWorker
        {
            get
            {
                if (!ConstructionPending)
                {
                    return null;
                }

                var slot = Building.Holder.FindFirstSlotOfType(SlotType.Repair);
                if (slot == null)
                {
                    return null;
                }

                var actor = slot.GetActorInside(0);
                if (actor == null)
                {
                    actor = slot.GetReserver(0);
                }

                return actor;
            }
        }
        #endregion
        
        [Serializable]
        private struct Construction
        {   
            public string name;
            public GameObject constructionObject;
        }
        [Serializable]
        private struct JobTier
        {   
            public int tier;
            public int count;
        }
        
        /// <summary>
        /// Pairs the table slot-type name with the prefab cloned for it.
        /// </summary>
        [Serializable]
        private struct SlotTypePair
        {   
            public string slotType;
            public GameObject slotObject;
        }

        /// <summary>
        /// Spendable slot budget for one job, slot type and tier, rebuilt on each SetUpgradeTier.
        /// </summary>
        private struct SlotCountData
        {
            public string job;
            public SlotType type;
            public int tier;
            public int count;

            /// <summary>
            /// Job compatibility is tested with the slot's job first. Type and tier must match
            /// exactly, and the first match wins.
            /// </summary>
            public static int GetCompatible(string job, SlotType type, int tier, List<SlotCountData> data)
            {
                for (var i = 0; i < data.Count; i++)
                {
                    if (ActorMovable.IsJobCompatible(job, data[i].job) && data[i].type == type && data[i].tier == tier)
                    {
                        return i;
                    }
                }

                return -1;
            }
        }
    }
}
