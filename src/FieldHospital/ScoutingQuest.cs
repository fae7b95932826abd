/*
 * Runs the scouting world map as a scene singleton: it keeps the mission lists, supply depots and
 * lootable locations, tracks which scouts and trucks are out on the map, and draws their pooled
 * icons and path lines. Game events subscribed in Awake drive most changes: scouts entering the
 * scout tent, trucks sent to, cancelled at or fetched from depots, trucks going idle or dying, and
 * the map opening or closing. Most static helpers reach the single Instance, and many also need
 * the root region, which Start resolves. Paths between segments come from a cached best-first
 * search that also feeds travel-time estimates, and Serialize/Deserialize carry finished missions,
 * depots, loot and region states across saves.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Base;
using Random = System.Random;
using System;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine.Scripting;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    /// <summary>
    /// Static members reach state through MonoSingleton&lt;GlobalMapManager&gt;.Instance; only some
    /// of them check it for null and return an empty result instead.
    /// </summary>
    public class GlobalMapManager: MonoSingleton<GlobalMapManager>
    {
        /// <summary>
        /// Plain value record of one mission; List.Contains and equality compare every field, so
        /// two quests with the same id but a different wait time count as different.
        /// </summary>
        [Serializable]
        public struct ScoutingQuest
        {

            public string id;
            public string desc;
            public string locKey;
            public int minScouts;
            public bool requiresDog;
            public string region;
            public string segment;
            public float waitTime;

            /// <summary>
            /// Parameter order puts locKey before desc, unlike the field order; waitTime defaults
            /// to 0.
            /// </summary>
            public ScoutingQuest(string id, string locKey, string desc, int minScouts, bool requiresDog, string region, string segment, float waitTime = 0)
            {
                this.id = id;
                this.desc = desc;
                this.locKey = locKey;
                this.minScouts = minScouts;
                this.requiresDog = requiresDog;
                this.region = region;
                this.segment = segment;
                this.waitTime = waitTime;
            }
        }

        /// <summary>
        /// Depot record located by region and segment name; the daily amounts are stored, returned
        /// and saved, but nothing in this class reads them.
        /// </summary>
        [Serializable]
        public struct GlobalMapDepot
        {
            public string name;
            public string description;
            public string region;
            public string segment;
            public int dailyFreight;
            public int dailyFood;
            public int dailyAlcohol;
            public int dailyPhysMed;
            public int dailyChemMed;
            public int dailyPsychMed;

            public GlobalMapDepot(string name, string description, string region, string segment, int dailyFreight, int dailyFood, int dailyAlcohol, int dailyPhysMed, int dailyChemMed, int dailyPsychMed)
            {
                this.name = name;
                this.description = description;
                this.region = region;
                this.segment = segment;
                this.dailyFreight = dailyFreight;
                this.dailyFood = dailyFood;
                this.dailyAlcohol = dailyAlcohol;
                this.dailyPhysMed = dailyPhysMed;
                this.dailyChemMed = dailyChemMed;
                this.dailyPsychMed = dailyPsychMed;
            }

            /// <summary>
            /// A default instance, such as the one TryFindDepotIn returns on a miss, has a null
            /// region and so reports false.
            /// </summary>
            public bool IsValid => !string.IsNullOrEmpty(region);
        }

        /// <summary>
        /// Used as a key in lootingLocations, so its hash and equality come from all of its fields;
        /// changing any amount makes a different key, which is why Loot removes and re-adds it.
        /// </summary>
        [Serializable]
        public struct GlobalMapLootingLocation
        {
            public string name;
            public string description;
            public string region;
            public string segment;

            public int freight;
            public int food;
            public int alcohol;
            public int physMed;
            public int chemMed;
            public int psychMed;

            public GlobalMapLootingLocation(string name, string description, string region, string segment, int freight, int food, int alcohol, int physMed, int chemMed, int psychMed)
            {
                this.name = name;
                this.description = description;
                this.region = region;
                this.segment = segment;
                this.freight = freight;
                this.food = food;
                this.alcohol = alcohol;
                this.physMed = physMed;
                this.chemMed = chemMed;
                this.psychMed = psychMed;
            }
            /// <summary>
            /// A default instance, such as the one TryFindLootIn returns on a miss, has a null
            /// region and so reports false.
            /// </summary>
            public bool IsValid => !string.IsNullOrEmpty(region);
        }

        /// <summary>
        /// Pairs a building with its outbound and return splines; GetBestDummyDestinationID chooses
        /// which entry a region uses.
        /// </summary>
        [Serializable]
        private struct DummyDestination
        {
            public ActorBuilding building;
            public BezierSpline4PointWide splineIn;
            public BezierSpline4PointWide splineOut;
        }

        /// <summary>
        /// Missions move between these lists: UnlockMission adds to availableMissions,
        /// MarkMissionAsStarted moves one to currentMissions, and FinishMission moves one from
        /// either into finishedMission. allMissions only grows and is what GetMissionDetails and,
        /// by default, FindMissionInArea search.
        /// </summary>
        private List<ScoutingQuest> availableMissions = new List<ScoutingQuest> { };
        private List<ScoutingQuest> currentMissions = new List<ScoutingQuest> { };
        private List<ScoutingQuest> finishedMission = new List<ScoutingQuest> { };
        private List<ScoutingQuest> allMissions = new List<ScoutingQuest> { };
        private List<GlobalMapDepot> depots = new List<GlobalMapDepot> { };
        /// <summary>
        /// Maps each loot location to whether it is offered; a key's position in enumeration is the
        /// index FindLoot returns and ElementAt consumes, so an index is only meaningful until the
        /// dictionary next changes.
        /// </summary>
        private Dictionary<GlobalMapLootingLocation, bool> lootingLocations = new Dictionary<GlobalMapLootingLocation, bool> { };

        /// <summary>
        /// Pool names passed to ObjectPool.GetFromPool: human scouts draw from the first, every
        /// other actor from the second.
        /// </summary>
        [SerializeField] private string scoutHandlePool;
        [SerializeField] private string truckHandlePool;
        /// <summary>
        /// Must hold at least one entry: GetBestDummyDestinationID returns index 0 when nothing
        /// beats it, and callers index this array with the result directly.
        /// </summary>
        [SerializeField] private DummyDestination[] dummyDestinations;

        [SerializeField]
        private Sprite missionSprite;

        [SerializeField]
        private Sprite depotSprite;

        [SerializeField]
        private Sprite locationSprite;

        public const float IDLE_SCOUT_ICON_OFFSET_IN_METERS = 0.6f;

        private GlobalMapRegion[] _regions;
        private GlobalMapRegion _rootRegion;
        /// <summary>
        /// True while the map is open; it gates RefreshRegions, RefreshIcons, the input
        /// subscriptions and the input timer.
        /// </summary>
        private bool _toggled;
        /// <summary>
        /// Filled lazily: Update sets it while the map is open and TrucksOnGlobalMap sets it when
        /// null; OnInput and OnAxis return early until it is set.
        /// </summary>
        private PlayerHuman _player;
        private List<HUDMapMarkerConnection> _connections = new List<HUDMapMarkerConnection> { };
        /// <summary>
        /// Counts down in unscaled time while the map is open; OnAxis sets it to 0.5 and ignores
        /// stick input while it is still above 0.
        /// </summary>
        private float _inputBlockTimer;

        /// <summary>
        /// Reused "00:00" template; OnFetchFromDepot overwrites characters 0-1 with minutes and 3-4
        /// with seconds, leaving the colon at index 2.
        /// </summary>
        private StringBuilder builder = new StringBuilder("00:00");

        /// <summary>
        /// Segments queued by QueueSegmentActivation; Update switches them on in its next run and
        /// rebuilds the icons around that.
        /// </summary>
        private List<GlobalMapRegionSegment> _segmentsToActivate = new List<GlobalMapRegionSegment>();

        /// <summary>
        /// IsActive and the sprite getters tolerate a missing instance, returning false or null
        /// instead of throwing.
        /// </summary>
        public static bool IsActive => MonoSingleton<GlobalMapManager>.Instance != null && MonoSingleton<GlobalMapManager>.Instance._toggled;
        public static Sprite MissionSprite => MonoSingleton<GlobalMapManager>.Instance == null ? null : MonoSingleton<GlobalMapManager>.Instance.missionSprite;
        public static Sprite DepotSprite => MonoSingleton<GlobalMapManager>.Instance == null ? null : MonoSingleton<GlobalMapManager>.Instance.depotSprite;
        public static Sprite LocationSprite => MonoSingleton<GlobalMapManager>.Instance == null ? null : MonoSingleton<GlobalMapManager>.Instance.locationSprite;

        /// <summary>
        /// Resolves the root region on first use; if no region contains the root segment,
        /// _rootRegion stays null and the final line throws a NullReferenceException.
        /// </summary>
        public static GlobalMapRegionSegment RootSegment
        {
            get
            {
                if (MonoSingleton<GlobalMapManager>.Instance == null)
                {
                    return null;
                }

                MonoSingleton<GlobalMapManager>.Instance.FindRootRegionIfNeeded();
                return MonoSingleton<GlobalMapManager>.Instance._rootRegion.RootSegment;
            }
        }

        /// <summary>
        /// Set from outside this class; the next Cancel press consumes it, clearing the flag
        /// instead of toggling the map camera.
        /// </summary>
        public static bool BlockExitInput { get; set; }

        private AIBehaviourScoutingLoop _scouting;
        /// <summary>
        /// _scoutHandles and _truckHandles own pooled handles until RemoveScoutIcons disposes and
        /// returns them; _actorsOnGlobalMap holds each scout once, filled by OnActorEnterHolder and
        /// MarkMissionAsStartedInternal.
        /// </summary>
        private List<GlobalMapScoutHandle> _scoutHandles = new List<GlobalMapScoutHandle>();
        private List<GlobalMapScoutHandle> _truckHandles = new List<GlobalMapScoutHandle>();
        private List<ActorHuman> _actorsOnGlobalMap = new List<ActorHuman>();
        /// <summary>
        /// Per-segment counters for MarkIconOffset; a list of pairs is used, and Update resets
        /// every count to 0 each frame while keeping the entries.
        /// </summary>
        private List<KeyValuePair<GlobalMapRegionSegment, int>> _iconOffsets = new List<KeyValuePair<GlobalMapRegionSegment, int>>();
        /// <summary>
        /// Finds the scout tent's behaviour lazily; while there is no player, no tent, or the
        /// behaviour is not a scouting loop, it returns null and retries on the next read. Once
        /// found it stays cached and is not looked up again.
        /// </summary>
        public AIBehaviourScoutingLoop Scouting
        {
            get
            {
                if (this._scouting == null && PlayersManager.PlayersCount > 0)
                {
                    // Player 0 must be a PlayerGameAgent here, or the cast yields null and the
                    // call throws.
                    ActorBuilding building = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuilding("scout_tent");
                    if (building)
                    {
                        this._scouting = building.CurrentBehaviour as AIBehaviourScoutingLoop;
                    }
                }

                return this._scouting;
            }
        }

        public List<ScoutingQuest> AllMissions => allMissions;
        /// <summary>
        /// Null until TrucksOnGlobalMap is first read; after that, SendToDepot, OnActorIdle and
        /// OnActorDeath keep it in step with the trucks.
        /// </summary>
        private Dictionary<ActorVehicle, GlobalMapRegionSegment> _trucksOnGlobalMap;

        /// <summary>
        /// Built once from the player's "truck" vehicles that carry scout side data, each mapped to
        /// its current segment or to RootSegment when it has none. Later reads return the same
        /// dictionary without rescanning, so trucks spawned elsewhere appear only if added through
        /// SendToDepot.
        /// </summary>
        public Dictionary<ActorVehicle, GlobalMapRegionSegment> TrucksOnGlobalMap
        {
            get
            {
                if (_trucksOnGlobalMap != null)
                {
                    return _trucksOnGlobalMap;
                }
                
                _trucksOnGlobalMap = new Dictionary<ActorVehicle, GlobalMapRegionSegment>();
                if (_player == null)
                {
                    _player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                }
                    
                // Scratch list from the generic pool; it goes back to the pool before the getter
                // returns so it can be handed out again.
                var trucksOnTheGlobalMap = ObjectPool.GetFromGenericPool<List<Actor>>();
                _player.Actors.FindVehicles("truck", ref trucksOnTheGlobalMap);
                foreach (var globalMapTruck in trucksOnTheGlobalMap)
                {
                    var vehicle = globalMapTruck as ActorVehicle;
                    if (vehicle == null)
                    {
                        continue;
                    }

                    var sideData = vehicle.GetSideData<ActorSideDataScout>();
                    if (!sideData)
                    {
                        continue;
                    }
                    
                    var segmentTruckIsAt =
                        sideData.CurrentSegment != null ? sideData.CurrentSegment : GlobalMapManager.RootSegment;
                    _trucksOnGlobalMap.Add(vehicle, segmentTruckIsAt);
                }
                    
                ObjectPool.ReturnToGenericPool(trucksOnTheGlobalMap);
                return _trucksOnGlobalMap;
            }
        }

        /// <summary>
        /// Collects every GlobalMapRegion child, including inactive ones, and subscribes the
        /// gameplay handlers; OnDestroy removes the same set. Input handlers are not subscribed
        /// here but only while the map is open, through Toggle.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            Events.ActorsHolder.OnEnter += OnActorEnterHolder;
            _regions = GetComponentsInChildren<GlobalMapRegion>(true);

            Events.Gameplay.Scouting.OnDepotSendTruck += OnSendToDepot;
            Events.Gameplay.Scouting.OnDepotCancelTruck += OnCancelDepot;
            Events.Gameplay.Scouting.OnDepotFetchTruck += OnFetchFromDepot;
            Events.Gameplay.Scouting.OnDepotTruckArrived += OnDepotTruckArrived;
            Events.Gameplay.Scouting.OnDepotTruckReturned += OnDepotTruckReturned;
            Events.Gameplay.Scouting.OnLocationReached += OnLocationReached;
            Events.Gameplay.Map.OnGlobalMapToggle += Toggle;

            Events.Actors.States.OnBecomeIdle += OnActorIdle;
            Events.Actors.States.OnDeath += OnActorDeath;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _actorsOnGlobalMap.Clear();

            Events.ActorsHolder.OnEnter -= OnActorEnterHolder;
            Events.Gameplay.Scouting.OnDepotSendTruck -= OnSendToDepot;
            Events.Gameplay.Scouting.OnDepotCancelTruck -= OnCancelDepot;
            Events.Gameplay.Scouting.OnDepotFetchTruck -= OnFetchFromDepot;
            Events.Gameplay.Scouting.OnDepotTruckArrived -= OnDepotTruckArrived;
            Events.Gameplay.Scouting.OnDepotTruckReturned -= OnDepotTruckReturned;
            Events.Gameplay.Scouting.OnLocationReached -= OnLocationReached;
            Events.Gameplay.Map.OnGlobalMapToggle -= Toggle;

            Events.Actors.States.OnBecomeIdle -= OnActorIdle;
            Events.Actors.States.OnDeath -= OnActorDeath;
        }

        /// <summary>
        /// Runs after Awake, so _regions is filled when the root region is searched; FindSegment
        /// reads _rootRegion directly and needs this done first.
        /// </summary>
        private void Start()
        {
            FindRootRegionIfNeeded();
        }

        private void Update()
        {
            // Missions started before the scout tent's behaviour existed are recorded here once
            // Scouting resolves; the pending list is cleared only after that, so nothing is
            // dropped while Scouting is null.
            if (_missionsPendingToMarkAsStarted.Count > 0 && Scouting != null)
            {
                foreach (string pendingMission in _missionsPendingToMarkAsStarted)
                {
                    MarkMissionAsStartedInternal(pendingMission);
                }
                
                _missionsPendingToMarkAsStarted.Clear();
            }

            if (_segmentsToActivate.Count > 0)
            {
                // Icons are removed before the segments switch on and re-added after, so the whole
                // set of icons is rebuilt once per batch of activations.
                RemoveScoutIcons();

                _segmentsToActivate.OrderBy((GlobalMapRegionSegment segment) => segment.Depth);

                foreach (GlobalMapRegionSegment segmentToActivate in _segmentsToActivate)
                    segmentToActivate.gameObject.SetActive(true);

                _segmentsToActivate.Clear();

                AddScoutIcons();
            }

            // Offsets are per frame: every counter returns to 0, so MarkIconOffset calls in the
            // following frame number from 0 again.
            for (int i = 0; i < _iconOffsets.Count; i++)
                _iconOffsets[i] = new KeyValuePair<GlobalMapRegionSegment, int>(_iconOffsets[i].Key, 0);

            // Only while the map is open is the player cached and the navigation debounce run
            // down; Time.unscaledDeltaTime keeps the timer running when the game is paused or
            // time-scaled.
            if (this._toggled)
            {
                if (this._player == null)
                    this._player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                this._inputBlockTimer -= Time.unscaledDeltaTime;
            }
        }

        /// <summary>
        /// Hands out a running slot number per segment within a frame: the first caller for a
        /// segment gets 0, the next 1, and so on. Example: three handles on one segment in one
        /// frame get 0, 1 and 2; after Update resets the entry, the next frame starts at 0 again.
        /// </summary>
        public int MarkIconOffset(GlobalMapRegionSegment segment)
        {
            for (int i = 0; i < _iconOffsets.Count; i++)
            {
                KeyValuePair<GlobalMapRegionSegment, int> entry = _iconOffsets[i];

                if (entry.Key != segment)
                    continue;

                // KeyValuePair is immutable, so the whole entry is replaced; the value from before
                // the increment is returned.
                _iconOffsets[i] = new KeyValuePair<GlobalMapRegionSegment, int>(entry.Key, entry.Value + 1);
                return entry.Value;
            }
            
            _iconOffsets.Add(new KeyValuePair<GlobalMapRegionSegment, int>(segment, 1));
            return 0;
        }

        /// <summary>
        /// Picks the first region reporting ContainsRootSegment and enables it; once found it is
        /// never searched again, and if none matches the search repeats on every call.
        /// </summary>
        private void FindRootRegionIfNeeded()
        {
            if (this._rootRegion != null)
            {
                return;
            }

            foreach (GlobalMapRegion region in this._regions)
            {
                if (region.ContainsRootSegment)
                {
                    this._rootRegion = region;
                    break;
                }
            }

            if (this._rootRegion)
            {
                this._rootRegion.SetState(GlobalMapRegion.State.Enabled);
            }
        }

        /// <summary>
        /// A call with the current state does nothing, which keeps the input handlers from being
        /// subscribed twice. Closing unsubscribes input, returns all icons to their pools and
        /// removes every path line; opening subscribes input and refreshes region visibility but
        /// does not rebuild icons itself.
        /// </summary>
        public void Toggle(bool state)
        {
            if (state == this._toggled)
            {
                return;
            }
            this._toggled = state;
            if (!state)
            {
                Events.UI.Input.OnAction -= this.OnInput;
                Events.UI.Input.OnAxis -= this.OnAxis;
                this.RemoveScoutIcons();
                this.HidePaths();
                return;
            }
            Events.UI.Input.OnAction += this.OnInput;
            Events.UI.Input.OnAxis += this.OnAxis;
            this.RefreshRegions(false);
        }

        /// <summary>
        /// Skipped while the map is closed unless forced; changes made while closed are picked up
        /// when Toggle opens the map, since that refreshes every region.
        /// </summary>
        private void RefreshRegions(bool force = false)
        {
            if (!force && !this._toggled)
            {
                return;
            }
            foreach (GlobalMapRegion region in this._regions)
            {
                region.RefreshSegmentsVisibility();
            }
        }

        /// <summary>
        /// Counts a scout as on the map only when it enters a dummy scout spot or the scout tent
        /// with the scout_t1 job; any other holder, building or job is ignored. Entering the scout
        /// tent also moves the scout's inventory into player 0's resources.
        /// </summary>
        private void OnActorEnterHolder(ActorHolder holder, ActorHuman actor)
        {
            ActorBuilding building = holder.Building;
            if (building == null || (!building.IsType("dummy_scout_spot") && !building.IsType("scout_tent")) ||
                actor.Job != GameData.Units.scout_t1.id)
            {
                return;
            }

            // The Contains check keeps a scout from being listed twice when it enters again.
            if (!this._actorsOnGlobalMap.Contains(actor))
            {
                this._actorsOnGlobalMap.Add(actor);
            }
            
            if (building.IsType("scout_tent"))
            {
                (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Resources.TakeActorsInventory(actor);
            }
        }

        /// <summary>
        /// Reading TrucksOnGlobalMap here builds the truck dictionary if this is its first use;
        /// each AddScoutIcon call does nothing while Scouting is null.
        /// </summary>
        private void AddScoutIcons()
        {
            foreach (ActorHuman actorOnGlobalMap in this._actorsOnGlobalMap)
            {
                this.AddScoutIcon(actorOnGlobalMap);
            }
            
            foreach (var truckOnGlobalMap in TrucksOnGlobalMap)
            {
                AddScoutIcon(truckOnGlobalMap.Key);
            }
        }

        /// <summary>
        /// Each handle is disposed before it goes back to the pool; both lists are then emptied so
        /// no handle is returned twice.
        /// </summary>
        private void RemoveScoutIcons()
        {
            foreach (GlobalMapScoutHandle handle in this._scoutHandles)
            {
                handle.Dispose();
                ObjectPool.ReturnToPool(handle);
            }

            this._scoutHandles.Clear();
            
            foreach (GlobalMapScoutHandle handle in _truckHandles)
            {
                handle.Dispose();
                ObjectPool.ReturnToPool(handle);
            }

            this._truckHandles.Clear();
        }
        
        /// <summary>
        /// Rebuilds every icon from scratch, but only while the map is open unless forced.
        /// </summary>
        private void RefreshIcons(bool force = false)
        {
            if (!force && !this._toggled)
            {
                return;
            }

            this.RemoveScoutIcons();
            this.AddScoutIcons();
        }

        /// <summary>
        /// Counts scouts recorded on the map; trucks are not included.
        /// </summary>
        public int GetSquadCount()
        {
            return _actorsOnGlobalMap.Count;
        }

        /// <summary>
        /// No icon is made until the scout tent's scouting behaviour exists. Humans draw from
        /// scoutHandlePool and go into _scoutHandles; vehicles draw from truckHandlePool and go
        /// into _truckHandles.
        /// </summary>
        private void AddScoutIcon(ActorMovable actor)
        {
            if (this.Scouting == null)
            {
                return;
            }

            GlobalMapScoutHandle handle = ObjectPool.GetFromPool(actor is ActorHuman ? this.scoutHandlePool : this.truckHandlePool).GetComponent<GlobalMapScoutHandle>();
            handle.Initialize(actor);

            if (actor is ActorHuman)
            {
                _scoutHandles.Add(handle);
            }
            else if (actor is ActorVehicle)
            {
                _truckHandles.Add(handle);
            }
        }

        /// <summary>
        /// Clears any lines already drawn for the same pair, then draws one pooled connection per
        /// path edge under the HUD connection parent and marks the end segment's region as
        /// selected. Null ends mean the root segment; equal ends or an unreachable end draw
        /// nothing.
        /// </summary>
        public void ShowPath(GlobalMapRegionSegment start, GlobalMapRegionSegment end)
        {
            this.HidePath(start, end);
            if (start == end)
            {
                return;
            }

            if (start == null)
            {
                start = GlobalMapManager.RootSegment;
            }

            if (end == null)
            {
                end = GlobalMapManager.RootSegment;
            }

            List<GlobalMapRegionSegment> path = GlobalMapManager.FindPathBetweenSegments(start, end);
            if (path == null)
            {
                return;
            }

            // The path runs end-first, so for [End, Mid, Start] this makes Mid→Start at i = 1 and
            // End→Mid at i = 0, each connection starting at path[i]; HidePath matches the same
            // orientation.
            for (int i = path.Count - 2; i >= 0; i--)
            {
                HUDMapMarkerConnection connection = ObjectPool.GetFromPool("HUD_IconConnectionMapMarkerPath").GetComponent<HUDMapMarkerConnection>();
                connection.transform.SetParent(MonoSingleton<HUDIcons>.Instance.customCameraStateParent.connections);
                connection.Initialize(path[i].transform, path[i + 1].transform);
                this._connections.Add(connection);
            }

            end.ParentRegion.MakeSelected(true, start.transform.position, end.transform.position);
        }

        /// <summary>
        /// Removes only the connections whose start and end match consecutive path segments,
        /// walking backwards so RemoveAt does not shift items not yet visited; then deselects the
        /// end's region. Equal ends return before anything is deselected.
        /// </summary>
        public void HidePath(GlobalMapRegionSegment start, GlobalMapRegionSegment end)
        {
            if (start == end)
            {
                return;
            }
            start = start == null ? RootSegment : start;
            end = end == null ? RootSegment : end;
            List<GlobalMapRegionSegment> path = GlobalMapManager.FindPathBetweenSegments(start, end);

            for (int i = this._connections.Count - 1; i >= 0; i--)
            {
                HUDMapMarkerConnection connection = this._connections[i];
                bool onPath = false;
                for (int j = 0; path != null && j < path.Count - 1; j++)
                    onPath |= connection.Start == path[j].transform && connection.End == path[j + 1].transform;
                if (onPath)
                {
                    connection.Dispose();
                    this._connections.RemoveAt(i);
                }
            }

            end.ParentRegion.MakeSelected(false, default, default);
        }

        /// <summary>
        /// Disposes every connection regardless of which path drew it and deselects every region.
        /// </summary>
        public void HidePaths()
        {
            foreach (HUDMapMarkerConnection connection in this._connections)
                connection.Dispose();
            this._connections.Clear();
            foreach (GlobalMapRegion regions in this._regions)
                regions.MakeSelected(false, default, default);
        }

        /// <summary>
        /// The names are resolved through FindSegment, so an empty region name sends the truck
        /// toward the root segment.
        /// </summary>
        private void OnSendToDepot(string region, string segment)
        {
            GlobalMapRegionSegment seg = FindSegment(region, segment);
            SendToDepot(seg);
        }

        /// <summary>
        /// Spawns a new truck crewed by an engineer, sets depot_work to 1 and gives it a depot
        /// behaviour aimed at the segment. The truck is recorded at RootSegment; TryAdd leaves an
        /// existing entry alone.
        /// </summary>
        private void SendToDepot(GlobalMapRegionSegment segment)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            ActorVehicle truck = player.Actors.CreateVehicle("truck", "engineer");
            truck.SetParamModifier("depot_work", 1f);

            player.Orders.CreateBehaviour(BehaviourType.GlobalMapDepot, truck, null, null, segment);
            TrucksOnGlobalMap.TryAdd(truck, RootSegment);
            RefreshIcons();
        }

        /// <summary>
        /// Delegates to the scouting behaviour and does nothing without it; icons are rebuilt only
        /// if the map is open.
        /// </summary>
        private void SendToLocation(string region, GlobalMapRegionSegment segment, ActorHuman squad, string description, int waitTime = 0, bool cancelBlocked = false)
        {
            if (Scouting == null)
            {
                return;
            }

            Scouting.SendToLocation(region, segment, squad, description, waitTime, cancelBlocked);
            RefreshIcons();
        }

        /// <summary>
        /// Prefers a truck already recorded at the depot and falls back to one whose target is that
        /// depot. Either way depot_work becomes 0, which OnActorIdle reads as no further trip and
        /// OnDepotTruckReturned as the cue to drop the depot income quest.
        /// </summary>
        private void OnCancelDepot(string region, string segment)
        {
            ActorVehicle inDepot = FindVehicleInDepot(region, segment);
            
            if (!inDepot)
            {
                // truck on the way, stop truck with depot work set back to false
                inDepot = FindTruckOnTheWay(region, segment);
                if (inDepot)
                {
                    inDepot.PurgeBehavioursOfType(BehaviourType.GlobalMapMove);
                }
            }

            if (!inDepot)
            {
                return;
            }

            inDepot.SetParamModifier("depot_work", 0f);
        }

        /// <summary>
        /// Only a truck recorded at that depot can be fetched; the prompt shows the travel time
        /// from the depot back to the root segment, and depot_work becomes 2.
        /// </summary>
        private void OnFetchFromDepot(string region, string segment)
        {
            ActorVehicle inDepot = FindVehicleInDepot(region, segment);
            if (!inDepot)
            {
                return;
            }

            // Worked example: a movement time of 135.7 truncates to 135, giving 2 minutes and 15
            // seconds written into the template.
            float movementTime = GlobalMapManager.CalculateMovementTimeTo(FindSegment(region, segment), GlobalMapManager.RootSegment);
            var mins = (int)movementTime / 60;
            var secs = (int)movementTime % 60;
            TextUtility.FillIntToStringBuilder(builder, mins, 0, 1, appendThousandsSeparator: false);
            TextUtility.FillIntToStringBuilder(builder, secs, 3, 4, appendThousandsSeparator: false);

            SimpleNotification notification = new SimpleNotification(CallbackParamBuilder.Prepare.PromptCenter(
                    type: CommunicateType.TruckDepotSendBack,
                    new[] { GameData.Lang[region], builder.ToString()}
                ).Create()
            );
            Base.Events.Generic.Communicate.OnIssue.Invoke(notification);

            inDepot.SetParamModifier("depot_work", 2f);
        }

        private void OnDepotTruckArrived(string segment)
        {
            SimpleNotification notification = new SimpleNotification(CallbackParamBuilder.Prepare.PromptCenter(
                    type: CommunicateType.TruckArrivedDepot,
                    new[] { GameData.Lang[segment] }
                ).Create()
            );
            Base.Events.Generic.Communicate.OnIssue.Invoke(notification);
        }

        /// <summary>
        /// No arrival prompt is raised when the segment is the root segment's own name. A
        /// depot_work of 0, the value OnCancelDepot sets, disposes the depot income quest.
        /// </summary>
        private void OnDepotTruckReturned(string segment, ActorVehicle vehicle)
        {
            if (segment != RootSegment.name)
            {
                SimpleNotification notification = new SimpleNotification(CallbackParamBuilder.Prepare.PromptCenter(
                        type: CommunicateType.TruckArrivedHospital,
                        new[] { GameData.Lang[segment] }
                    ).Create()
                );
                Base.Events.Generic.Communicate.OnIssue.Invoke(notification);
            }

            if (vehicle.GetParam("depot_work") == 0f)
            {
                MonoSingleton<HUDQuestManager>.Instance.DisposeQuest("HUD_DepotIncome");
            }
        }

        /// <summary>
        /// HUD quests are named by region here; the one for the region of the actor's current
        /// segment is disposed, provided the side data, the segment and the quest manager all
        /// exist.
        /// </summary>
        private void OnLocationReached(Actor actor)
        {
            var sideData = actor.GetSideData<ActorSideDataScout>();
            if (sideData != null && sideData.CurrentSegment != null && MonoSingleton<HUDQuestManager>.Instance != null)
                MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(sideData.CurrentSegment.ParentRegion.name);
        }

        /// <summary>
        /// Handles a truck that went idle: only vehicles already in the truck dictionary count, and
        /// checking the field first avoids building the dictionary just to answer this. While a
        /// save load is pending nothing happens. Otherwise cargo goes to the player, the truck is
        /// killed and unlisted, and a non-zero depot_work dispatches a fresh truck to the segment
        /// recorded for it.
        /// </summary>
        private void OnActorIdle(Actor actor)
        {
            ActorVehicle vehicle = actor as ActorVehicle;

            if (vehicle == null)
            {
                return;
            }
                
            if (_trucksOnGlobalMap == null || !TrucksOnGlobalMap.ContainsKey(vehicle))
            {
                return;
            }

            if (GameSave.LoadPending)
            {
                return;
            }

            PlayersManager.FindPlayerAgent<PlayerHuman>().Resources.TakeActorsInventory(vehicle);
            GlobalMapRegionSegment destinationSegment = TrucksOnGlobalMap[vehicle];

            // depot_work is read and rounded before KillActor; 1 from a send and 2 from a fetch
            // both count as non-zero, and only 0 from a cancel ends the cycle.
            int action = Mathf.RoundToInt(vehicle.GetParam("depot_work"));
            actor.KillActor(true);
            // Dictionary.Remove just returns false if the entry is already gone.
            TrucksOnGlobalMap.Remove(vehicle);

            if (action != 0)
            {
                this.SendToDepot(destinationSegment);
            }
        }

        /// <summary>
        /// Unlike OnActorIdle this reads the property, so the first vehicle death builds the truck
        /// dictionary before the lookup.
        /// </summary>
        private void OnActorDeath(Actor actor, bool dispose)
        {
            ActorVehicle vehicle = actor as ActorVehicle;
            if (vehicle == null)
            {
                return;
            }
                
            if (!TrucksOnGlobalMap.ContainsKey(vehicle))
            {
                return;
            }

            TrucksOnGlobalMap.Remove(vehicle);
            this.RefreshIcons();
        }

        /// <summary>
        /// Gives the squad every amount stored at the location matched by region and segment, then
        /// empties that location; unknown places are ignored. Looting the same place again hands
        /// out zero amounts.
        /// </summary>
        public static void Loot(string region, string segment, ActorHuman squad)
        {
            int id = FindLoot(region, segment);
            if (id < 0)
                return;
            // ElementAt walks the keys to the index FindLoot found; nothing changes the dictionary
            // in between, so the position still matches.
            GlobalMapLootingLocation loc = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.ElementAt(id);

            squad.AddItemToInventory(GameData.Items.physical_medicine.id, loc.physMed);
            squad.AddItemToInventory(GameData.Items.chemical_medicine.id, loc.chemMed);
            squad.AddItemToInventory(GameData.Items.psychological_medicine.id, loc.psychMed);
            squad.AddItemToInventory(GameData.Items.food.id, loc.food);
            squad.AddItemToInventory(GameData.Items.freight.id, loc.freight);
            squad.AddItemToInventory(GameData.Items.alcohol.id, loc.alcohol);

            // loc is a copy and the key's fields decide its hash, so zeroing the copy cannot alter
            // the stored key: the old key is removed and a zeroed one added with the same
            // availability flag.
            bool available = MonoSingleton<GlobalMapManager>.Instance.lootingLocations[loc];
            MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Remove(loc);
            loc.physMed = 0;
            loc.chemMed = 0;
            loc.psychMed = 0;
            loc.food = 0;
            loc.freight = 0;
            loc.alcohol = 0;
            MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Add(loc, available);
        }

        /// <summary>
        /// Activation is deferred to Update, which turns the queued segments on together and
        /// rebuilds icons once; the same segment may be queued more than once.
        /// </summary>
        public static void QueueSegmentActivation(GlobalMapRegionSegment segment)
        {
            MonoSingleton<GlobalMapManager>.Instance._segmentsToActivate.Add(segment);
        }

        /// <summary>
        /// A null or empty name means the root region; otherwise the first exact name match is
        /// returned, or null.
        /// </summary>
        public static GlobalMapRegion FindRegion(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                MonoSingleton<GlobalMapManager>.Instance.FindRootRegionIfNeeded();
                return MonoSingleton<GlobalMapManager>.Instance._rootRegion;
            }
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance._regions.Length; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance._regions[i].name == name)
                    return MonoSingleton<GlobalMapManager>.Instance._regions[i];
            }

            return null;
        }

        /// <summary>
        /// Compares by reference against the scouts recorded by OnActorEnterHolder and
        /// MarkMissionAsStartedInternal.
        /// </summary>
        public static bool IsSquadOnMap(ActorHuman squad)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance._actorsOnGlobalMap.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance._actorsOnGlobalMap[i] == squad)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The direction search in GetBestDummyDestinationID runs again on every call.
        /// </summary>
        public static ActorBuilding GetDummyDestinationForMission(string region)
        {
            return MonoSingleton<GlobalMapManager>.Instance.dummyDestinations[GetBestDummyDestinationID(region)].building;
        }

        /// <summary>
        /// isReturning picks splineIn, the way back; otherwise splineOut, the way out.
        /// </summary>
        public static BezierSpline4PointWide GetSplineToDummyDestination(string region, bool isReturning = false)
        {
            if (isReturning) return MonoSingleton<GlobalMapManager>.Instance.dummyDestinations[GetBestDummyDestinationID(region)].splineIn;
            else return MonoSingleton<GlobalMapManager>.Instance.dummyDestinations[GetBestDummyDestinationID(region)].splineOut;
        }

        /// <summary>
        /// Returns the first truck whose recorded segment equals the resolved segment; enumeration
        /// order decides between several.
        /// </summary>
        public static ActorVehicle FindVehicleInDepot(string region, string segment)
        {
            GlobalMapRegionSegment segm = FindSegment(region, segment);
            foreach (KeyValuePair<ActorVehicle, GlobalMapRegionSegment> entry in MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap)
            {
                if (entry.Value == segm)
                    return entry.Key;
            }

            return null;
        }

        /// <summary>
        /// Matches on the truck's target segment and that segment's region name, not the recorded
        /// segment; trucks without a target are skipped, and every truck must carry scout side
        /// data.
        /// </summary>
        public static ActorVehicle FindTruckOnTheWay(string region, string segment)
        {
            foreach (KeyValuePair<ActorVehicle, GlobalMapRegionSegment> entry in MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap)
            {
                var sideData = entry.Key.GetSideData<ActorSideDataScout>();
                if (sideData.TargetSegment != null && sideData.TargetSegment.ParentRegion.name == region && sideData.TargetSegment.name == segment)
                    return entry.Key;
            }

            return null;
        }

        /// <summary>
        /// A truck counts as returning when it targets that region and segment, its depot_work
        /// truncates to 0, and it is recorded at a segment named like the root segment.
        /// </summary>
        public static ActorVehicle FindTruckReturning(string region, string segment)
        {
            foreach (var entry in MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap)
            {
                var depotWork = (int)entry.Key.GetParam("depot_work");
                var sideData = entry.Key.GetSideData<ActorSideDataScout>();
                if (sideData.TargetSegment != null && sideData.TargetSegment.ParentRegion.name == region && sideData.TargetSegment.name == segment &&
                    depotWork == 0 && entry.Value.name == RootSegment.name)
                {
                    return entry.Key;
                }
            }

            return null;
        }

        public static int CountTrucksInUse()
        {
            return MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap.Count;
        }

        /// <summary>
        /// Chooses the dummy building whose direction from the admission tent lies closest in angle
        /// to the direction from the root segment to the region. Example: region due east, building
        /// 0 due north (90°) and building 1 east-north-east (22.5°) gives 1; a later entry wins
        /// only on a strictly smaller angle, so ties keep the lower index.
        /// </summary>
        private static int GetBestDummyDestinationID(string regionName)
        {
            GlobalMapRegion reg = FindRegion(regionName);
            GlobalMapRegionSegment root = RootSegment;
            Vector3 missionDirection = (reg.transform.position - root.transform.position).normalized;
            Vector3 adminTentPosition = PlayersManager.FindPlayerAgent<PlayerHuman>().Actors.FindBuilding("admission_tent").transform.position;
            int ret = 0;

            // Starts at 1 because entry 0 is the initial best; with a single entry the loop is
            // skipped and 0 is returned.
            for (int i = 1; i < MonoSingleton<GlobalMapManager>.Instance.dummyDestinations.Length; i++)
            {
                Vector3 checkedMissionDirection = (MonoSingleton<GlobalMapManager>.Instance.dummyDestinations[i].building.transform.position - adminTentPosition).normalized;
                Vector3 bestMissionDirection = (MonoSingleton<GlobalMapManager>.Instance.dummyDestinations
                    [ret].building.transform.position - adminTentPosition).normalized;

                if (Vector3.Angle(missionDirection, checkedMissionDirection) < Vector3.Angle(missionDirection, bestMissionDirection))
                    ret = i;
            }

            return ret;
        }

        /// <summary>
        /// Linear search by id; the first match wins and -1 means none. The two searches below work
        /// the same way on their own lists.
        /// </summary>
        private static int FindMission(string name)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.AllMissions.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.AllMissions[i].id == name)
                    return i;
            }
            return -1;
        }

        private static int FindAvailableMission(string name)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.availableMissions.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.availableMissions[i].id == name)
                    return i;
            }
            return -1;
        }

        private static int FindCurrentMission(string name)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.currentMissions.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.currentMissions[i].id == name)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Matches on both region and segment; SpawnDepot uses this to keep one depot per pair.
        /// </summary>
        private static int FindDepot(string region, string segment)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.depots.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.depots[i].region == region && MonoSingleton<GlobalMapManager>.Instance.depots[i].segment == segment)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the key's position in dictionary enumeration, which callers pass to ElementAt
        /// before any further change.
        /// </summary>
        private static int FindLoot(string region, string segment)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.ElementAt(i).region == region &&
                    MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.ElementAt(i).segment == segment)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Needs Scouting to be non-null and the mission known to it; the mission's main actor is
        /// recorded once as being on the map.
        /// </summary>
        private static void MarkMissionAsStartedInternal(string mission)
        {
            ActorHuman actor = MonoSingleton<GlobalMapManager>.Instance.Scouting.FindMission(mission).GetMainActor() as ActorHuman;
            if (!MonoSingleton<GlobalMapManager>.Instance._actorsOnGlobalMap.Contains(actor))
            {
                MonoSingleton<GlobalMapManager>.Instance._actorsOnGlobalMap.Add(actor);
            }
        }
        
        /// <summary>
        /// Mission ids started while Scouting was still null; Update drains them once it resolves.
        /// </summary>
        private List<string> _missionsPendingToMarkAsStarted = new List<string>();

        /// <summary>
        /// Ignores a quest whose id is already available; only available ids are checked, so a
        /// started or finished mission can be unlocked again. AllMissions gains it only if no
        /// field-for-field equal quest is already there.
        /// </summary>
        public static void UnlockMission(ScoutingQuest quest)
        {
            if (FindAvailableMission(quest.id) >= 0)
                return;
            MonoSingleton<GlobalMapManager>.Instance.availableMissions.Add(quest);
            if (!MonoSingleton<GlobalMapManager>.Instance.AllMissions.Contains(quest))
                MonoSingleton<GlobalMapManager>.Instance.AllMissions.Add(quest);
            MonoSingleton<GlobalMapManager>.Instance.RefreshRegions();
        }

        /// <summary>
        /// The first depot per region and segment wins and later ones are dropped; no region
        /// refresh follows, unlike loot removal.
        /// </summary>
        public static void SpawnDepot(GlobalMapDepot depot)
        {
            if (FindDepot(depot.region, depot.segment) > -1)
                return;
            MonoSingleton<GlobalMapManager>.Instance.depots.Add(depot);
        }

        /// <summary>
        /// New locations start available; a second one for the same region and segment is dropped.
        /// </summary>
        public static void SpawnLootingLocation(GlobalMapLootingLocation lootingLocation)
        {
            if (FindLoot(lootingLocation.region, lootingLocation.segment) > -1)
                return;
            MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Add(lootingLocation, true);
        }

        public static void DespawnDepot(string region, string segment)
        {
            int id = FindDepot(region, segment);
            if (FindDepot(region, segment) < 0)
                return;
            MonoSingleton<GlobalMapManager>.Instance.depots.Remove(MonoSingleton<GlobalMapManager>.Instance.depots[id]);
        }

        /// <summary>
        /// Removes the key at FindLoot's index and refreshes regions if the map is open; unknown
        /// pairs are ignored.
        /// </summary>
        public static void DespawnLootingLocation(string region, string segment)
        {
            int id = FindLoot(region, segment);
            if (FindLoot(region, segment) < 0)
                return;
            MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Remove(MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.ElementAt(id));
            MonoSingleton<GlobalMapManager>.Instance.RefreshRegions();
        }

        /// <summary>
        /// Assigning through the indexer replaces the flag of the existing key without removing it.
        /// </summary>
        public static void MarkLocationAvailable(string region, string segment, bool available)
        {
            int id = FindLoot(region, segment);
            if (FindLoot(region, segment) < 0)
                return;
            var key = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.ElementAt(id);
            MonoSingleton<GlobalMapManager>.Instance.lootingLocations[key.Key] = available;
            MonoSingleton<GlobalMapManager>.Instance.RefreshRegions();
        }

        /// <summary>
        /// Reports false both for an unknown place and for one marked unavailable.
        /// </summary>
        public static bool IsLocationAvailable(string region, string segment)
        {
            int id = FindLoot(region, segment);
            if (FindLoot(region, segment) < 0)
                return false;
            var key = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.ElementAt(id);
            return MonoSingleton<GlobalMapManager>.Instance.lootingLocations[key.Key];
        }

        /// <summary>
        /// Resolves the names through FindSegment first, so an empty region name targets the root
        /// segment.
        /// </summary>
        public static void SendToLocation(string region, string segment, ActorHuman squad, string description, int waitTime = 0, bool cancelBlocked = false)
        {
            var seg = FindSegment(region, segment);
            MonoSingleton<GlobalMapManager>.Instance.SendToLocation(region, seg, squad, description, waitTime, cancelBlocked);
        }

        /// <summary>
        /// On a miss the out value is a default depot whose IsValid is false.
        /// </summary>
        public static bool TryFindDepotIn(string region, string segment, out GlobalMapDepot depot)
        {
            int id = FindDepot(region, segment);
            if (id == -1)
            {
                depot = new GlobalMapDepot();
                return false;
            }
            else
            {
                depot = MonoSingleton<GlobalMapManager>.Instance.depots[id];
                return true;
            }
        }

        /// <summary>
        /// Returns the location whatever its availability flag; only IsLocationAvailable reports
        /// that.
        /// </summary>
        public static bool TryFindLootIn(string region, string segment, out GlobalMapLootingLocation lootingLocation)
        {
            int id = FindLoot(region, segment);
            if (id == -1)
            {
                lootingLocation = new GlobalMapLootingLocation();
                return false;
            }
            else
            {
                var key = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.ElementAt(id);
                lootingLocation = key.Key;
                return true;
            }
        }

        /// <summary>
        /// Only an available mission moves to currentMissions; any other id only triggers the
        /// region refresh at the end. The mission's actor is recorded now, or queued for Update
        /// when Scouting is still null, and with the map open the mission's region is selected for
        /// the player.
        /// </summary>
        public static void MarkMissionAsStarted(string mission)
        {
            int id = FindAvailableMission(mission);
            if (id >= 0)
            {
                MonoSingleton<GlobalMapManager>.Instance.currentMissions.Add(MonoSingleton<GlobalMapManager>.Instance.availableMissions[id]);
                MonoSingleton<GlobalMapManager>.Instance.availableMissions.RemoveAt(id);

                if (MonoSingleton<GlobalMapManager>.Instance.Scouting != null)
                {
                    MarkMissionAsStartedInternal(mission);
                }
                else
                {
                    // add to _missionsPendingToMarkAsStarted to MarkMissionAsStartedInternal after Scouting instantiated
                    MonoSingleton<GlobalMapManager>.Instance._missionsPendingToMarkAsStarted.Add(mission);
                }
                    

                if (MonoSingleton<GlobalMapManager>.Instance._toggled)
                {
                    // GetMissionDetails searches AllMissions; an unknown id gives a null region,
                    // which matches no region and selects nothing.
                    string region = GetMissionDetails(mission).region;
                    for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance._regions.Length; i++)
                    {
                        if (MonoSingleton<GlobalMapManager>.Instance._regions[i].name == region)
                        {
                            (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.Select(MonoSingleton<GlobalMapManager>.Instance._regions[i]);
                            break;
                        }
                    }
                }
            }
            MonoSingleton<GlobalMapManager>.Instance.RefreshRegions();
        }

        /// <summary>
        /// Looks in availableMissions first, then currentMissions, moving the first match into
        /// finishedMission; an unknown id moves nothing but still refreshes regions.
        /// </summary>
        public static void FinishMission(string mission)
        {
            int id = FindAvailableMission(mission);
            if (id >= 0)
            {
                MonoSingleton<GlobalMapManager>.Instance.finishedMission.Add(MonoSingleton<GlobalMapManager>.Instance.availableMissions[id]);
                MonoSingleton<GlobalMapManager>.Instance.availableMissions.RemoveAt(id);
            }
            else
            {
                int id2 = FindCurrentMission(mission);
                if (id2 >= 0)
                {
                    MonoSingleton<GlobalMapManager>.Instance.finishedMission.Add(MonoSingleton<GlobalMapManager>.Instance.currentMissions[id2]);
                    MonoSingleton<GlobalMapManager>.Instance.currentMissions.RemoveAt(id2);
                }
            }
            MonoSingleton<GlobalMapManager>.Instance.RefreshRegions();
        }

        /// <summary>
        /// Linear search by id over finishedMission, which is also what Serialize saves.
        /// </summary>
        public static bool IsMissionFinished(string mission)
        {
            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance.finishedMission.Count; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance.finishedMission[i].id == mission)
                    return true;
            }
            return false;
        }

        public static bool IsMissionAvailable(string mission)
        {
            return FindAvailableMission(mission) > -1;
        }

        public static bool IsMissionInProgress(string mission)
        {
            return FindCurrentMission(mission) > -1;
        }

        /// <summary>
        /// Returns the live list itself, so unlocking or starting a mission while a caller
        /// enumerates it makes the enumerator throw InvalidOperationException.
        /// </summary>
        public static IEnumerable<ScoutingQuest> GetUnlockedMissions()
        {
            return MonoSingleton<GlobalMapManager>.Instance.availableMissions;
        }

        /// <summary>
        /// Fills the caller's list with the region's available missions that the scouting behaviour
        /// does not report active and that are not finished; Scouting must be non-null.
        /// </summary>
        public static void GetCurrentMissionsForRegion(ref List<ScoutingQuest> missions, string region)
        {
            missions.Clear();
            foreach (ScoutingQuest mission in MonoSingleton<GlobalMapManager>.Instance.availableMissions)
            {
                if (mission.region != region)
                    continue;

                if (MonoSingleton<GlobalMapManager>.Instance.Scouting.IsMissionActive(mission.id))
                    continue;

                if (IsMissionFinished(mission.id))
                    continue;

                missions.Add(mission);
            }
        }

        /// <summary>
        /// Returns the live depot list rather than a copy.
        /// </summary>
        public static IEnumerable<GlobalMapDepot> GetUnlockedDepots()
        {
            return MonoSingleton<GlobalMapManager>.Instance.depots;
        }

        /// <summary>
        /// Clears and refills the caller's list; the ref is never reassigned.
        /// </summary>
        public static void GetUnlockedDepotsForRegion(ref List<GlobalMapDepot> depots, string region)
        {
            depots.Clear();
            foreach (GlobalMapDepot depot in MonoSingleton<GlobalMapManager>.Instance.depots)
            {
                if (depot.region != region)
                    continue;
                depots.Add(depot);
            }
        }

        /// <summary>
        /// Builds a new list on each call holding only locations flagged available.
        /// </summary>
        public static IEnumerable<GlobalMapLootingLocation> GetUnlockedLootingLocations()
        {
            List<GlobalMapLootingLocation> locs = new List<GlobalMapLootingLocation>();
            foreach (var entry in MonoSingleton<GlobalMapManager>.Instance.lootingLocations)
            {
                if (entry.Value)
                    locs.Add(entry.Key);
            }
            return locs;
        }

        /// <summary>
        /// Same availability filter as GetUnlockedLootingLocations, narrowed to one region and
        /// written into the caller's cleared list.
        /// </summary>
        public static void GetUnlockedLootingLocationsForRegion(ref List<GlobalMapLootingLocation> lootingLocations, string region)
        {
            lootingLocations.Clear();
            foreach (GlobalMapLootingLocation location in MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys)
            {
                if (location.region != region)
                    continue;
                if (MonoSingleton<GlobalMapManager>.Instance.lootingLocations[location])
                    lootingLocations.Add(location);
            }
        }

        /// <summary>
        /// Returns every region found in Awake, whatever its state.
        /// </summary>
        public static IEnumerable<GlobalMapRegion> GetUnlockedRegions()
        {
            return MonoSingleton<GlobalMapManager>.Instance._regions;
        }

        /// <summary>
        /// Searches AllMissions by default, which includes started and finished missions;
        /// onlyAvailable narrows the search to unlocked, unstarted ones. Returns the first matching
        /// id or null.
        /// </summary>
        public static string FindMissionInArea(string region, string segment, bool onlyAvailable = false)
        {
            if (MonoSingleton<GlobalMapManager>.Instance == null)
            {
                return null;
            }

            List<ScoutingQuest> missions = onlyAvailable ? MonoSingleton<GlobalMapManager>.Instance.availableMissions :
                MonoSingleton<GlobalMapManager>.Instance.AllMissions;
            for (int i = 0; i < missions.Count; i++)
            {
                if (missions[i].region == region && missions[i].segment == segment)
                    return missions[i].id;
            }
            return null;
        }

        /// <summary>
        /// Region state decides what counts: QuestOnly regions show only missions, Traversable and
        /// Disabled show nothing, and any other state also counts depots and loot still flagged
        /// available. An unknown region name gives false; an empty one means the root region.
        /// </summary>
        public static bool AnyMissionInArea(string region, string segment)
        {
            GlobalMapRegion reg = FindRegion(region);
            if (reg == null)
                return false;
            if (reg.CurrentState == GlobalMapRegion.State.QuestOnly)
                return FindMissionInArea(region, segment) != null;
            else if (reg.CurrentState == GlobalMapRegion.State.Traversable ||
                reg.CurrentState == GlobalMapRegion.State.Disabled)
                return false;
            else
                return FindMissionInArea(region, segment) != null || FindDepot(region, segment) > -1 ||
                    IsLocationAvailable(region, segment);
        }

        /// <summary>
        /// An unknown id yields a default quest whose id and region are null.
        /// </summary>
        public static ScoutingQuest GetMissionDetails(string mission)
        {
            int id = FindMission(mission);
            if (id >= 0)
            {
                return MonoSingleton<GlobalMapManager>.Instance.AllMissions[id];
            }
            return new ScoutingQuest();
        }

        /// <summary>
        /// A null or empty region, or the root region's name, returns the root segment whatever
        /// segment name is passed. This branch reads _rootRegion directly, so Start or RootSegment
        /// must have resolved it first; an unknown region gives null.
        /// </summary>
        public static GlobalMapRegionSegment FindSegment(string region, string segment)
        {
            if (MonoSingleton<GlobalMapManager>.Instance == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(region) || region == MonoSingleton<GlobalMapManager>.Instance._rootRegion.name)
            {
                return RootSegment;
            }

            for (int i = 0; i < MonoSingleton<GlobalMapManager>.Instance._regions.Length; i++)
            {
                if (MonoSingleton<GlobalMapManager>.Instance._regions[i].name == region)
                {
                    return MonoSingleton<GlobalMapManager>.Instance._regions[i].FindSegment(segment);
                }
            }
            return null;
        }

        public static void Serialize(out ScoutingQuest[] missions, out StringIntPair[] regionStates, out GlobalMapDepot[] depots, out GlobalMapLootingLocation[] lootingLocations, out bool[] lootingAvailable)
        {
            if (MonoSingleton<GlobalMapManager>.Instance == null)
            {
                // With no instance every out array is empty rather than null.
                missions = new ScoutingQuest[0];
                regionStates = new StringIntPair[0];
                depots = new GlobalMapDepot[0];
                lootingLocations = new GlobalMapLootingLocation[0];
                lootingAvailable = new bool[0];
                return;
            }

            // Only finished missions are written; available and started ones are not. Keys and
            // Values come from the same unchanged dictionary, and those collections enumerate in
            // matching order, so lootingAvailable[i] belongs to lootingLocations[i].
            missions = MonoSingleton<GlobalMapManager>.Instance.finishedMission.ToArray();
            depots = MonoSingleton<GlobalMapManager>.Instance.depots.ToArray();
            lootingLocations = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Keys.ToArray();
            lootingAvailable = MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Values.ToArray();
            // Region states are saved by name as the integer value of their enum.
            regionStates = new StringIntPair[MonoSingleton<GlobalMapManager>.Instance._regions.Length];

            for (int i = 0; i < regionStates.Length; i++)
            {
                regionStates[i] = new StringIntPair(MonoSingleton<GlobalMapManager>.Instance._regions[i].name, (int)MonoSingleton<GlobalMapManager>.Instance._regions[i].CurrentState);
            }
        }

        /// <summary>
        /// Appends to the current collections instead of replacing them: finished missions go into
        /// both finishedMission and AllMissions, and depots skip the SpawnDepot duplicate check.
        /// Dictionary.Add throws if a location equal in every field is already held. Region states
        /// are matched by name, and names with no region are skipped.
        /// </summary>
        public static void Deserialize(ScoutingQuest[] missions, StringIntPair[] regionStates, GlobalMapDepot[] depots, GlobalMapLootingLocation[] lootingLocations, bool[] lootingAvailable)
        {
            if (MonoSingleton<GlobalMapManager>.Instance == null)
            {
                return;
            }

            MonoSingleton<GlobalMapManager>.Instance.finishedMission.AddRange(missions);
            MonoSingleton<GlobalMapManager>.Instance.AllMissions.AddRange(missions);

            MonoSingleton<GlobalMapManager>.Instance.depots.AddRange(depots);
            for (int i = 0; i < lootingLocations.Length; i++)
            {
                // A save made before availability was kept brings every location back available.
                MonoSingleton<GlobalMapManager>.Instance.lootingLocations.Add(lootingLocations[i], lootingAvailable == null || i >= lootingAvailable.Length || lootingAvailable[i]);
            }
            

            foreach (StringIntPair state in regionStates)
            {
                GlobalMapRegion reg = MonoSingleton<GlobalMapManager>.Instance._regions.FirstOrDefault(r => r.name == state.key);
                if (reg == null)
                {
                    continue;
                }
                reg.SetState((GlobalMapRegion.State)state.value);
            }
        }

        /// <summary>
        /// Needs _player to be set, as it is while the map is open.
        /// </summary>
        private void HighlightRegion(GlobalMapRegion region)
        {
            _player.Selection.Select(region);
        }

        private void SelectSegment(GlobalMapRegionSegment segment)
        {
            if (segment == null)
            {
                return;
            }
        }

        /// <summary>
        /// Selects the first scout handle, if any; truck handles are never picked.
        /// </summary>
        public void SelectAnySquad()
        {
            foreach (GlobalMapScoutHandle handle in this._scoutHandles)
            {
                this.SelectSquad(handle);
                return;
            }
        }

        private void SelectSquad(GlobalMapScoutHandle squad)
        {
            if (squad == null)
            {
                return;
            }

            _player.Selection.Select(squad);
        }

        /// <summary>
        /// Acts only on performed actions, with the player cached and no decision view showing.
        /// </summary>
        private void OnInput(string input, InputAction.CallbackContext context)
        {
            if (_player == null)
            {
                return;
            }

            if (!context.performed)
            {
                return;
            }

            if (HUDView.Current is HUDDecisionViewBase)
            {
                return;
            }

            ISelectable selected = _player.Selection.GetSelected();

            switch (input)
            {
                // Action with nothing selected selects the root region.
                case "Action":
                {
                    if (selected == null)
                    {
                        _player.Selection.Select(_rootRegion);
                    }
                    break;
                }
                // A set BlockExitInput swallows one Cancel; otherwise Cancel with nothing selected
                // toggles the GlobalMap camera state. In every case the selection is then cleared
                // and all path lines are removed.
                case "Cancel":
                {
                    if (BlockExitInput)
                    {
                        BlockExitInput = false;
                    }
                    else if (selected == null)
                    {
                        RTSCamera.ToggleCustomState("GlobalMap");
                    }

                    _player.Selection.ClearSelection();
                    HidePaths();
                    break;
                }
                case "OtherInput1":
                {
                    this.SelectAnySquad();
                    break;
                }
                case "SwitchLeft":
                {
                    this.RotateSquad(false);
                    break;
                }
                case "SwitchRight":
                {
                    this.RotateSquad(true);
                    break;
                }
            }
        }

        /// <summary>
        /// Cycles the selection through scout handles, wrapping at both ends, and needs _player
        /// set. Adding Count before the modulo keeps the index non-negative: with 3 handles,
        /// previous from 0 gives (0+3-1)%3 = 2. If the selection is not in the list, IndexOf gives
        /// -1, so next picks (-1+3+1)%3 = 0 and previous picks 1.
        /// </summary>
        public void RotateSquad(bool next)
        {
            ISelectable selected = this._player.Selection.GetSelected();
            if (_scoutHandles.Count == 0)
            {
                return;
            }

            if (selected is GlobalMapScoutHandle currentSquad)
            {
                int index = this._scoutHandles.IndexOf(currentSquad);
                this.SelectSquad(this._scoutHandles[(index + this._scoutHandles.Count + (next ? 1 : -1)) % this._scoutHandles.Count]);
            }
            else
            {
                this.SelectSquad(this._scoutHandles[0]);
            }
        }

        /// <summary>
        /// Only performed gamepad stick input counts. A squared magnitude under 0.5, a length under
        /// about 0.71, is ignored as a dead zone, and each accepted NavigateAnalog push starts a
        /// 0.5 second unscaled block even when no region is selected.
        /// </summary>
        private void OnAxis(string axis, InputAction.CallbackContext context)
        {
            if (!context.performed)
            {
                return;
            }

            if (!PlayerAgentBase.GamepadInUse)
            {
                return;
            }

            if (this._player == null)
            {
                return;
            }

            Vector2 direction = context.ReadValue<Vector2>();
            if (direction.sqrMagnitude < 0.5f)
            {
                return;
            }

            if (this._inputBlockTimer > 0f)
            {
                return;
            }

            direction = direction.normalized;

            ISelectable selected = _player.Selection.GetSelected();
            if (axis == "NavigateAnalog")
            {
                _inputBlockTimer = 0.5f;
                if (selected is GlobalMapRegion region)
                {
                    TryNavigateRegion(region, direction);
                }
            }
        }

        /// <summary>
        /// Casts a ray from the region centre along the stick direction on the ground plane, with
        /// stick y mapped to world z, up to 1000 units. RaycastNonAlloc returns hits in no set
        /// order, so each other region hit is compared by flat squared distance from this centre to
        /// its closest point, and the nearest is highlighted.
        /// </summary>
        private void TryNavigateRegion(GlobalMapRegion region, Vector2 input)
        {
            // Shared pooled hit buffer; RaycastNonAlloc stores at most its length in hits.
            RaycastHit[] hits = ObjectPool.hitsPool;

            int hitCount = Physics.RaycastNonAlloc(new Ray(region.Center, new Vector3(input.x, 0f, input.y)), hits, 1000f);
            GlobalMapRegion closestRegion = null;
            ISelectable selectable = default;
            for (int i = 0; i < hitCount; i++)
            {
                ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.GetMatch(hits[i].collider, out selectable);

                if (selectable is GlobalMapRegion regionToCheck && regionToCheck != region)
                {
                    if (closestRegion == null)
                    {
                        closestRegion = regionToCheck;
                    }
                    else
                    {
                        float current = region.Center.FlatSqrDistanceTo(closestRegion.GetClosestPoint(region.Center));
                        float towardsCheck = region.Center.FlatSqrDistanceTo(regionToCheck.GetClosestPoint(region.Center));
                        if (towardsCheck < current)
                        {
                            closestRegion = regionToCheck;
                        }
                    }
                }
            }

            if (closestRegion)
            {
                this.HighlightRegion(closestRegion);
            }
        }

        /// <summary>
        /// Best-first search over segment Neighbors with straight-line edge costs; the returned
        /// path runs from the end back to the start. Results are cached per exact start and end
        /// pair and the same list instance goes to every caller, so callers must not change it. A
        /// failed search returns null and is not cached, so it runs again next time.
        /// </summary>
        public static List<GlobalMapRegionSegment> FindPathBetweenSegments(GlobalMapRegionSegment startSegment,
            GlobalMapRegionSegment endSegment)
        {
            var pathKeyValue = new KeyValuePair<GlobalMapRegionSegment, GlobalMapRegionSegment>
                (startSegment, endSegment);
            if (pathCache.TryGetValue(pathKeyValue, out var path))
            {
                return path;
            }

            // The open set and score maps are static scratch space cleared at the start of every
            // search, so two searches must not run at once.
            OpenSet.Clear();
            OpenSet.Add(startSegment);
            
            CameFrom.Clear();
            GScore.Clear();
            GScore.Add(startSegment, 0f);
            
            FScore.Clear(); 
            FScore.Add(startSegment, 0f);
            
            while (OpenSet.Count > 0)
            {
                // Takes the open segment with the lowest F score; the scan keeps the earlier of
                // equal scores.
                var current = OpenSet.FirstOrDefault();
                if (current == null)
                {
                    break;
                }
                
                foreach (GlobalMapRegionSegment segment in OpenSet)
                {
                    if (FScore[segment] < FScore[current])
                    {
                        current = segment;
                    }
                }
                

                if (current == endSegment)
                {
                    var newPath = ReconstructPath(CameFrom, current);
                    pathCache.Add(pathKeyValue, newPath);
                    return newPath;
                }
                
                OpenSet.Remove(current); 

                foreach (GlobalMapRegionSegment neighbor in current.Neighbors)
                {
                    // G is the summed edge distance from the start. A neighbour's first F equals
                    // its G; a later, shorter route sets F to G plus the straight-line distance
                    // from the start segment.
                    float tempGScore = GScore[current] + Vector3.Distance(current.transform.position, neighbor.transform.position);
                    if (!GScore.ContainsKey(neighbor) || tempGScore < GScore[neighbor])
                    {
                        CameFrom[neighbor] = current;
                        GScore[neighbor] = tempGScore;
                        if (FScore.ContainsKey(neighbor))
                        {
                            FScore[neighbor] = tempGScore + Vector3.Distance(startSegment.transform.position, neighbor.transform.position); // Simple heuristic
                        }
                        else
                        {
                            FScore.Add(neighbor, tempGScore);
                        }
                        if (!OpenSet.Contains(neighbor))
                        {
                            OpenSet.Add(neighbor);
                        }
                    }
                }
                
                // Sorting puts the lowest F first, which FirstOrDefault picks next before the scan
                // confirms it.
                OpenSet.Sort(CompareByFValue);
            }
            return null;
        }

        private static readonly List<GlobalMapRegionSegment> OpenSet = new List<GlobalMapRegionSegment>();
        private static readonly Dictionary<GlobalMapRegionSegment, GlobalMapRegionSegment> CameFrom = new Dictionary<GlobalMapRegionSegment, GlobalMapRegionSegment>();
        private static readonly Dictionary<GlobalMapRegionSegment, float> GScore = new Dictionary<GlobalMapRegionSegment, float>();
        private static readonly Dictionary<GlobalMapRegionSegment, float> FScore = new Dictionary<GlobalMapRegionSegment, float>();
        /// <summary>
        /// Keyed by the pair of segment references; entries are never removed in this class.
        /// </summary>
        private static Dictionary<KeyValuePair<GlobalMapRegionSegment, GlobalMapRegionSegment>, List<GlobalMapRegionSegment>> pathCache = new ();
        
        /// <summary>
        /// Every open segment has an F entry, since both are added together, so these lookups do
        /// not miss.
        /// </summary>
        private static int CompareByFValue(GlobalMapRegionSegment segment1, GlobalMapRegionSegment segment2)
        {
            return GlobalMapManager.FScore[segment1].CompareTo(GlobalMapManager.FScore[segment2]);
        }

        /// <summary>
        /// Scratch list reused by CalculateMovementTimeTo on every call.
        /// </summary>
        private static readonly List<Vector3> Route = new List<Vector3>();
        /// <summary>
        /// Equal segments cost 0, a null source means the root, and an unreachable target gives
        /// infinity. Otherwise the path length in world units is multiplied by the per-unit
        /// scouting time and by 1 plus the scout tent room's quest_length modifier, and that room
        /// must exist. Example: legs of 3 and 4 units, a per-unit time of 10 and a modifier of 0.2
        /// give 7 × 10 × 1.2 = 84.
        /// </summary>
        public static float CalculateMovementTimeTo(GlobalMapRegionSegment source, GlobalMapRegionSegment target)
        {
            if (target == source)
            {
                return 0f;
            }
                
            GlobalMapRegionSegment globalMapRegionSegment = RootSegment;
            List<GlobalMapRegionSegment> pathToTheTarget = FindPathBetweenSegments(source != null ? source : globalMapRegionSegment, target);
            if (pathToTheTarget == null) // path not found
            {
                return Mathf.Infinity;
            }
                
            Route.Clear();
            // Points are stored relative to the root segment, which cancels out in the differences
            // below. Reversing puts the start first; the appended target equals the last point and
            // adds a zero-length leg.
            for (int i = pathToTheTarget.Count - 1; i >= 0; i--)
            { 
                Route.Add(pathToTheTarget[i].transform.position - globalMapRegionSegment.transform.position);
            }
                
            Route.Add(target.transform.position - globalMapRegionSegment.transform.position);

            float distanceToTheTarget = 0f;
            for (int i = 1; i < GlobalMapManager.Route.Count; i++)
            {
                distanceToTheTarget += Vector3.Distance(GlobalMapManager.Route[i], GlobalMapManager.Route[i - 1]);
            }
                
            float travelTime = GameData.Etc.scouting.time_for_1_unit_float;
            BuildingRoom scoutTentRoom = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuildingRoom("scout_tent");
                
            float multiplier = (1f + scoutTentRoom.GetParamMod("quest_length"));
            return distanceToTheTarget * travelTime * multiplier;
        }

        /// <summary>
        /// Scales the base time plus additionalTimeForCalculation by the dog modifier once per dog,
        /// so the extra time is scaled too; DogsCount is truncated to an int. Example: 2 dogs with
        /// a modifier of 0.9 give a factor of 0.81, and 0 dogs leave it at 1.
        /// </summary>
        public static float CalculateMovementTimeToForActor(Actor actor, GlobalMapRegionSegment source, GlobalMapRegionSegment target, 
            float additionalTimeForCalculation = 0f)
        {
            float calculatedLength;
            int dogsCount = (int)actor.GetParam("DogsCount");
            
            calculatedLength = CalculateMovementTimeTo(source, target) + additionalTimeForCalculation;
            
            float dogModifier = 1f;
            for (int i = 0; i < dogsCount; i++)
            {
                dogModifier *= GameData.Etc.dog_scout_mod.quest_lenght_float;
            }

            return calculatedLength * dogModifier;
        }

        /// <summary>
        /// Follows predecessor links from the goal until a segment has none; the start has G 0, so
        /// with non-negative distances it never gains a predecessor and the walk ends there.
        /// </summary>
        static List<GlobalMapRegionSegment> ReconstructPath(Dictionary<GlobalMapRegionSegment, GlobalMapRegionSegment> cameFrom, 
            GlobalMapRegionSegment current)
        {
            List<GlobalMapRegionSegment> path = new List<GlobalMapRegionSegment> { current };
            while (cameFrom.ContainsKey(current))
            {
                current = cameFrom[current];
                path.Add(current);
            }

            return path;
        }

        private void TryNavigateSegment(GlobalMapRegionSegment segment, Vector2 input)
        {
            Vector2 origin = new Vector2(segment.transform.position.x, segment.transform.position.z);
            GlobalMapRegionSegment closestSegment = null;
            float smallestAngle = 0f;
            foreach (GlobalMapRegionSegment neighbor in segment.Neighbors)
            {
                if (!neighbor.gameObject.activeSelf)
                {
                    continue;
                }

                Vector2 direction = (new Vector2(neighbor.transform.position.x, neighbor.transform.position.z) - origin).normalized;
                float angle = Vector2.Angle(input, direction);
                if (closestSegment == null || smallestAngle > angle)
                {
                    closestSegment = neighbor;
                    smallestAngle = angle;
                }
            }

            if (segment.IsRootSegment)
            {
                foreach (ScoutingQuest quest in AllMissions)
                {
                    GlobalMapRegionSegment child = FindSegment(quest.region, quest.segment);
                    if (child.Depth == 1 || child.FindParentClosestTo(segment.transform.position) != null)
                    {
                        continue;
                    }

                    Vector2 direction = (new Vector2(child.transform.position.x, child.transform.position.z) - origin).normalized;
                    float angle = Vector2.Angle(input, direction);
                    if (closestSegment == null || smallestAngle > angle)
                    {
                        closestSegment = child;
                        smallestAngle = angle;
                    }
                }
            }
            else
            {
                if (segment.FindParentClosestTo(RootSegment.transform.position) == null)
                {
                    Vector2 direction =
                        (new Vector2(RootSegment.transform.position.x, RootSegment.transform.position.z) - origin)
                        .normalized;
                    float angle = Vector2.Angle(input, direction);
                    if (closestSegment == null || smallestAngle > angle)
                    {
                        closestSegment = RootSegment;
                        smallestAngle = angle;
                    }
                }
            }

            if (closestSegment && smallestAngle < 60f)
            {
                this.SelectSegment(closestSegment);
            }
        }

        private void TryNavigateSquad(GlobalMapScoutHandle squad, Vector2 input)
        {
            Vector2 origin = new Vector2(squad.transform.position.x, squad.transform.position.z);
            GlobalMapScoutHandle closestSquad = null;
            float smallestAngle = 0f;
            foreach (GlobalMapScoutHandle other in _scoutHandles)
            {
                if (other == squad)
                {
                    continue;
                }

                Vector2 direction = (new Vector2(other.transform.position.x, other.transform.position.z) - origin).normalized;
                float angle = Vector2.Angle(input, direction);
                if (closestSquad == null || smallestAngle > angle)
                {
                    closestSquad = other;
                    smallestAngle = angle;
                }
            }

            if (closestSquad && smallestAngle < 60f)
            {
                this.SelectSquad(closestSquad);
            }
        }

        /// <summary>
        /// Matches by segment name alone, ignoring region and availability, and returns the region
        /// of the first match in enumeration order, or null.
        /// </summary>
        public static string FindRegionOfLootingLocationBySegment(string segment)
        {
            if (!MonoSingleton<GlobalMapManager>.Instance)
            {
                return null;
            }

            return (from entry in MonoSingleton<GlobalMapManager>.Instance.lootingLocations where entry.Key.segment == segment select entry.Key.region).FirstOrDefault();
        }
    }
}
