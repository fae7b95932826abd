/*
 * Tests for the scouting missions and the global map. J30Map builds a small map, sets private
 * fields through reflection and PlayerLoop.SetField, and only then activates the root. The tests
 * then drive the static GlobalMapManager API, the scouting loop, level graphs read from JSON, the
 * HUD scouting views, and save/load round trips. Each test starts from J09World.Start in the
 * constructor, and Dispose resets PlayerLoop and flushes the players. Game time moves only through
 * PlayerLoop.Run, RunSeconds and Frame, so waits are bounded loops that poll a condition.
 */
using System;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using FSM;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // The global map as the level scene holds it: the manager with a root region and one more region, each with segments.
    internal static class J30Map
    {
        /// <summary>
        /// Builds the map in this shape: a Camp region with one root segment, and a North region
        /// with the Farm and Mill segments. Camp's segment links to Farm and Farm links to Mill, so
        /// Mill is reached only through Farm. Each building passed in becomes one dummy destination
        /// with its own road. Returns the manager after the root has been activated.
        /// </summary>
        public static GlobalMapManager Build(params ActorBuilding[] dummyDestinations)
        {
            GameObject root = new GameObject("GlobalMap");
            // The root stays inactive while it is filled, so the manager and the region components
            // added under it get Awake and OnEnable only at the activation below, with their
            // fields already set.
            root.SetActive(false);
            // Camp has a single segment, so the first element is its root segment, placed at the
            // origin.
            GlobalMapRegionSegment camp = Region(root, "Camp", Vector3.zero, ("Root", true))[0];
            // Segments are placed one unit apart along x from the region's position, so Farm sits
            // at (0,0,1) and Mill at (1,0,1).
            GlobalMapRegionSegment[] north = Region(root, "North", new Vector3(0, 0, 1), ("Farm", false), ("Mill", false));
            Link(camp, north[0]);
            Link(north[0], north[1]);
            GlobalMapManager manager = root.AddComponent<GlobalMapManager>();
            // DummyDestination is a non-public nested type, so it is found by name. Its instances
            // and fields are then set through reflection.
            Type destination = typeof(GlobalMapManager).GetNestedType("DummyDestination", System.Reflection.BindingFlags.NonPublic);
            // The array has the nested type as its element type, so it fits the manager's private
            // field of that type. Its length matches the buildings passed in, so Build() with no
            // arguments gives an empty array.
            Array destinations = Array.CreateInstance(destination, dummyDestinations.Length);
            for (int i = 0; i < dummyDestinations.Length; i++)
            {
                object d = Activator.CreateInstance(destination);
                // The building may be null, as in DepotLevel, which passes one null building.
                destination.GetField("building").SetValue(d, dummyDestinations[i]);
                // The road a depot's truck drives out to it and back by.
                BezierSpline4PointWide road = new GameObject("DummyRoad" + i).AddComponent<BezierSpline4PointWide>();
                // One Bezier part running straight along x = -80 from z = 0 to z = 90. Its end
                // points are cast to Vector5 as the part's constructor takes them.
                PlayerLoop.SetField(road, "parts", new[] { new BezierSpline4PointWide.BezierPartWide((Vector5)new Vector3(-80, 0, 0), new Vector3(-80, 0, 30), new Vector3(-80, 0, 60), (Vector5)new Vector3(-80, 0, 90)) });
                destination.GetField("splineOut").SetValue(d, road);
                // The same road is used for both directions, out and back.
                destination.GetField("splineIn").SetValue(d, road);
                destinations.SetValue(d, i);
            }
            PlayerLoop.SetField(manager, "dummyDestinations", destinations);
            // The squads' figures on the open map.
            GameObject handle = new GameObject("MAP_ScoutHandle");
            // The handle is registered inactive as the pool's prefab. The name it is registered
            // under is the one the manager is given as scoutHandlePool on the next lines.
            handle.SetActive(false);
            handle.AddComponent<BoxCollider>();
            J17HospitalLevel.Wire(handle.AddComponent<GlobalMapScoutHandle>());
            ObjectPool.RegisterPrefab("MAP_ScoutHandle", handle);
            PlayerLoop.SetField(manager, "scoutHandlePool", "MAP_ScoutHandle");
            // Activating the root now runs the components' start-up with the regions, links,
            // destinations and pool name all in place.
            root.SetActive(true);
            return manager;
        }

        /// <summary>
        /// Adds each segment to the other's private neighbors list, creating the list when it is
        /// still null. Both directions are added, so the graph can be walked either way.
        /// </summary>
        private static void Link(GlobalMapRegionSegment a, GlobalMapRegionSegment b)
        {
            foreach ((GlobalMapRegionSegment from, GlobalMapRegionSegment to) in new[] { (a, b), (b, a) })
            {
                var list = (System.Collections.Generic.List<GlobalMapRegionSegment>)typeof(GlobalMapRegionSegment).GetField("neighbors", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(from);
                if (list == null)
                {
                    list = new System.Collections.Generic.List<GlobalMapRegionSegment>();
                    PlayerLoop.SetField(from, "neighbors", list);
                }
                list.Add(to);
            }
        }

        /// <summary>
        /// Creates a region object under the map, carrying a collider, Selection, Outlinable and
        /// GlobalMapRegion, with one child segment per entry. Each segment gets a collider and its
        /// isRoot flag. Returns the segments in the order given.
        /// </summary>
        private static GlobalMapRegionSegment[] Region(GameObject map, string name, Vector3 at, params (string name, bool root)[] segments)
        {
            var made = new System.Collections.Generic.List<GlobalMapRegionSegment>();
            GameObject go = new GameObject(name);
            go.transform.SetParent(map.transform);
            go.transform.position = at;
            go.AddComponent<BoxCollider>();
            go.AddComponent<Selection>();
            go.AddComponent<EPOOutline.Outlinable>();
            go.AddComponent<GlobalMapRegion>();
            foreach ((string seg, bool isRoot) in segments)
            {
                GameObject s = new GameObject(seg);
                s.transform.SetParent(go.transform);
                s.AddComponent<BoxCollider>();
                GlobalMapRegionSegment segment = s.AddComponent<GlobalMapRegionSegment>();
                PlayerLoop.SetField(segment, "isRoot", isRoot);
                // The position is set after parenting, as a world position: the region's position
                // plus the segment's index along x. For example, the second segment of North lands
                // at (1,0,1).
                s.transform.position = at + new Vector3(made.Count, 0, 0);
                made.Add(segment);
            }
            return made.ToArray();
        }
    }

    // J30 Scouting and the global map: missions unlock, start and finish on GlobalMapManager; depots and looting locations spawn and are controlled.
    public class J30ScoutingGlobalMapTests : IDisposable
    {
        private readonly PlayerHuman player;

        public J30ScoutingGlobalMapTests()
        {
            // Each test gets a fresh world and its player; Dispose undoes this after every test.
            player = J09World.Start();
        }

        public void Dispose()
        {
            // Resets the simulated loop and flushes the players, so state does not carry into the
            // next test.
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        [Fact]
        public void Missions_unlock_start_and_finish_and_depots_and_loot_spawn_on_the_global_map()
        {
            J30Map.Build();
            // Two frames let the map finish starting before missions are unlocked.
            PlayerLoop.Run(2);
            var farm = new GlobalMapManager.ScoutingQuest("farm_scout", "loc_farm", "desc_farm", 1, false, "North", "Farm", 30);
            var mill = new GlobalMapManager.ScoutingQuest("mill_scout", "loc_mill", "desc_mill", 2, true, "North", "Mill", 60);
            GlobalMapManager.UnlockMission(farm);
            GlobalMapManager.UnlockMission(mill);
            GlobalMapManager.UnlockMission(farm); // unlocked twice: the second is ignored
            Debug.Log("[J30] unlocked " + string.Join(",", GlobalMapManager.GetUnlockedMissions().Select(m => m.id)) + "; in North/Farm: " + GlobalMapManager.FindMissionInArea("North", "Farm"));
            // The unlocked list keeps the order of unlocking and holds the duplicate Farm unlock
            // only once.
            Assert.Equal(new[] { "farm_scout", "mill_scout" }, GlobalMapManager.GetUnlockedMissions().Select(m => m.id));
            Assert.Equal("farm_scout", GlobalMapManager.FindMissionInArea("North", "Farm"));
            Assert.Equal("Farm", GlobalMapManager.FindSegment("North", "Farm").name);
            // RootSegment is expected to be Camp's segment, the only one built with isRoot true.
            Assert.True(GlobalMapManager.RootSegment.IsRootSegment);

            GlobalMapManager.MarkMissionAsStarted("farm_scout");
            Assert.True(GlobalMapManager.IsMissionInProgress("farm_scout"));
            // A started mission counts as in progress and is no longer offered as available.
            Assert.False(GlobalMapManager.IsMissionAvailable("farm_scout"));
            GlobalMapManager.FinishMission("farm_scout");
            GlobalMapManager.FinishMission("mill_scout"); // finished without being started
            Debug.Log("[J30] farm finished " + GlobalMapManager.IsMissionFinished("farm_scout") + ", mill finished " + GlobalMapManager.IsMissionFinished("mill_scout") + ", still unlocked " + GlobalMapManager.GetUnlockedMissions().Count());
            Assert.True(GlobalMapManager.IsMissionFinished("farm_scout"));
            Assert.True(GlobalMapManager.IsMissionFinished("mill_scout"));
            // Finished missions leave the unlocked list, whether or not they were started.
            Assert.Empty(GlobalMapManager.GetUnlockedMissions());

            GlobalMapManager.SpawnDepot(new GlobalMapManager.GlobalMapDepot("Depot", "d", "North", "Mill", 5, 4, 0, 3, 2, 1));
            // A second depot on the same region and segment is ignored. The lookup below therefore
            // returns the first depot, with its 5.
            GlobalMapManager.SpawnDepot(new GlobalMapManager.GlobalMapDepot("Depot2", "d", "North", "Mill", 9, 9, 9, 9, 9, 9)); // same place: ignored
            GlobalMapManager.SpawnLootingLocation(new GlobalMapManager.GlobalMapLootingLocation("Barn", "b", "North", "Farm", 10, 20, 0, 0, 0, 0));
            Assert.True(GlobalMapManager.TryFindDepotIn("North", "Mill", out var depot));
            Assert.Equal(5, depot.dailyFreight);
            // A newly spawned looting location counts as available until it is marked otherwise.
            Assert.True(GlobalMapManager.IsLocationAvailable("North", "Farm"));
            GlobalMapManager.MarkLocationAvailable("North", "Farm", false);
            Assert.False(GlobalMapManager.IsLocationAvailable("North", "Farm"));
            // The region is found from the segment name alone.
            Assert.Equal("North", GlobalMapManager.FindRegionOfLootingLocationBySegment("Farm"));
            GlobalMapManager.DespawnDepot("North", "Mill");
            GlobalMapManager.DespawnLootingLocation("North", "Farm");
            Assert.False(GlobalMapManager.TryFindDepotIn("North", "Mill", out _));
            Assert.False(GlobalMapManager.TryFindLootIn("North", "Farm", out _));
            // Two more frames run after the depot and looting location are despawned.
            PlayerLoop.Run(2);
        }

        [Fact]
        public void Scouts_sent_on_missions_move_wait_and_finish_them_and_a_blocked_scout_keeps_its_mission()
        {
            ScoutScene();
            ActorHuman first = player.Actors.CreateActor("scout_t1", null, null, null, "");
            ActorHuman second = player.Actors.CreateActor("scout_t1", null, null, null, "");
            // Two seconds of game time let the new scouts settle before they are sent out.
            PlayerLoop.RunSeconds(2f);
            var started = new System.Collections.Generic.List<string>();
            var finished = new System.Collections.Generic.List<string>();
            // The handlers are kept in locals so the same delegates can be removed from the static
            // events at the end. Otherwise they would keep running in later tests.
            Action<AIBehaviourScout> onStart = b => started.Add(b.Mission);
            Action<string> onFinish = m => finished.Add(m);
            Events.Gameplay.Scouting.OnStart += onStart;
            Events.Gameplay.Scouting.OnFinish += onFinish;
            GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest("farm_scout", "loc_farm", "desc_farm", 1, false, "North", "Farm", 1));
            GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest("mill_scout", "loc_mill", "desc_mill", 1, false, "North", "Mill", 20));
            AIBehaviourScoutingLoop loop = GlobalMapManager.Instance.Scouting;
            loop.SendToMission("farm_scout", first);
            // The second scout is sent with cancelBlocked, which the next send is expected to
            // respect.
            loop.SendToMission("mill_scout", second, cancelBlocked: true);
            loop.SendToMission("farm_scout", second); // the blocked scout can't be taken off its mission
            // Exactly two starts are recorded, so the third send raised no OnStart and changed
            // nothing.
            Assert.Equal(new[] { "farm_scout", "mill_scout" }, started);
            Assert.Equal("mill_scout", second.GetSideData<ActorSideDataScout>().CurrentMission);
            // Allows at most 30 steps of 10 seconds, 300 seconds of game time, and stops as soon
            // as both missions have finished.
            for (int s = 0; s < 30 && finished.Count < 2; s++)
            {
                PlayerLoop.RunSeconds(10f);
                Debug.Log("[J30] t=" + (s * 10) + " first " + first.CurrentBehaviour?.Type + "/" + first.CurrentBehaviour?.CurrentPartName + ", second " + second.CurrentBehaviour?.Type + "/" + second.CurrentBehaviour?.CurrentPartName + "; finished " + string.Join(",", finished));
            }
            Events.Gameplay.Scouting.OnStart -= onStart;
            Events.Gameplay.Scouting.OnFinish -= onFinish;
            // Farm is expected to finish before Mill.
            Assert.Equal(new[] { "farm_scout", "mill_scout" }, finished);
            Assert.True(GlobalMapManager.IsMissionFinished("farm_scout") && GlobalMapManager.IsMissionFinished("mill_scout"));
            // Once its mission is finished, the scout is no longer held uncancellable.
            Assert.False(second.GetSideData<ActorSideDataScout>().Uncancellable);
        }

        // A level graph: a scout node unlocks a mission; when the squad reaches it, the squad gets scouts and dogs (more than allowed: clamped).
        private const string ScoutGraph = @"{
  ""nodes"": [
    { ""type"": ""ScoutQuestNode"", ""name"": ""farm_q"", ""values"": [ { ""key"": ""title"", ""value"": ""loc_farm"" }, { ""key"": ""description"", ""value"": ""desc_farm"" }, { ""key"": ""minScouts"", ""value"": ""1"" }, { ""key"": ""region"", ""value"": ""North"" }, { ""key"": ""segment"", ""value"": ""Farm"" } ] },
    { ""type"": ""SetSquadScoutCountNode"", ""name"": ""more_scouts"", ""values"": [ { ""key"": ""EnumValue"", ""value"": ""0"" }, { ""key"": ""count"", ""value"": ""9"" } ] },
    { ""type"": ""SetSquadDogCountNode"", ""name"": ""dogs"", ""values"": [ { ""key"": ""EnumValue"", ""value"": ""1"" }, { ""key"": ""count"", ""value"": ""1"" } ] }
  ],
  ""links"": [
    { ""from"": ""farm_q"", ""output"": ""OnDestinationReached"", ""to"": ""more_scouts"", ""input"": ""in"" },
    { ""from"": ""more_scouts"", ""output"": ""out"", ""to"": ""dogs"", ""input"": ""in"" },
    { ""from"": ""farm_q"", ""output"": """", ""to"": ""more_scouts"", ""input"": ""squad"" },
    { ""from"": ""farm_q"", ""output"": """", ""to"": ""dogs"", ""input"": ""squad"" }
  ],
  ""start"": [ ""farm_q"" ]
}";

        // The scout tent, the admission tent, the scouts' spot and the global map over them.
        private static void ScoutScene()
        {
            // The tents stand at x = 40 and at the origin, and the scout spot at (80,0,80). The
            // spot becomes the map's single dummy destination, with the road built in J30Map.
            J09World.HumanPrefab("Scout_A");
            J11Scene.Place(J11Scene.Building("ScoutTent", "scout_tent", BehaviourType.ScoutingLoop, new Vector3(40, 0, 0), sceneID: 40));
            J11Scene.Place(J11Scene.Building("Admission", "admission_tent", BehaviourType.AdmissionTentLoop, new Vector3(0, 0, 0), sceneID: 41));
            ActorBuilding spot = J11Scene.Place(J11Scene.Building("ScoutSpot", "dummy_scout_spot", BehaviourType.Null, new Vector3(80, 0, 80), sceneID: 42));
            FieldHospitalHost.Program.QuestList();
            J30Map.Build(spot);
        }

        [Fact]
        public void A_scout_node_unlocks_its_mission_and_when_the_squad_reaches_it_the_squad_counts_change()
        {
            ScoutScene();
            ActorHuman scout = player.Actors.CreateActor("scout_t1", null, null, null, "");
            PlayerLoop.RunSeconds(2f);
            ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
            JsonUtility.FromJsonOverwrite(ScoutGraph, graph);
            graph.name = "J30Scouting";
            ParentNode node = graph.GetNode();
            // Starts the graph at its farm_q node, which unlocks the mission.
            NodeThread.GetThread().FireThreadByName(node, "farm_q");
            // Single also checks that the node unlocked exactly one mission.
            string mission = GlobalMapManager.GetUnlockedMissions().Single().id;
            Debug.Log("[J30] node unlocked " + mission + " in " + GlobalMapManager.GetMissionDetails(mission).region + "/" + GlobalMapManager.GetMissionDetails(mission).segment + "; scouts " + scout.GetParam("ScoutsCount") + " dogs " + scout.GetParam("DogsCount"));
            Assert.Equal("Farm", GlobalMapManager.GetMissionDetails(mission).segment);
            GlobalMapManager.Instance.Scouting.SendToMission(mission, scout);
            // Allows at most 20 steps of 10 seconds, 200 seconds of game time, until the mission
            // is finished.
            for (int s = 0; s < 20 && !GlobalMapManager.IsMissionFinished(mission); s++)
            {
                PlayerLoop.RunSeconds(10f);
            }
            // One more second of game time runs before the squad counts are read.
            PlayerLoop.RunSeconds(1f);
            Debug.Log("[J30] finished " + GlobalMapManager.IsMissionFinished(mission) + "; scouts " + scout.GetParam("ScoutsCount") + " dogs " + scout.GetParam("DogsCount"));
            Assert.True(GlobalMapManager.IsMissionFinished(mission));
            // The graph asked for 9 scouts. The count is expected to equal the configured maximum
            // instead, the clamp that the graph's comment names.
            Assert.Equal(GameData.Etc.scouting.max_scout_count_int, (int)scout.GetParam("ScoutsCount"));
            Assert.Equal(1, (int)scout.GetParam("DogsCount"));
        }

        [Fact]
        public void Opening_the_global_map_and_picking_a_mission_marker_lists_the_idle_squads_and_assigns_the_chosen_one()
        {
            // The host's level with its scout tent and camera rig; the global map and its scout spot added.
            J03Level.Host(graph: "{\"nodes\":[],\"links\":[],\"start\":[]}");
            // This local shadows the field, because the host level made here has its own player at
            // index 0.
            PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            J30Map.Build(J11Scene.Place(J11Scene.Building("ScoutSpot", "dummy_scout_spot", BehaviourType.Null, new Vector3(80, 0, 80), sceneID: 42)));
            ActorHuman first = player.Actors.CreateActor("scout_t1", null, null, null, "");
            ActorHuman second = player.Actors.CreateActor("scout_t1", null, null, null, "");
            ActorHuman alone = player.Actors.CreateActor("scout_t1", null, null, null, "");
            // Members have joined the first two squads; the third has none and is below the mission's minimum.
            first.SetParamModifier("ScoutsCount", 1);
            second.SetParamModifier("ScoutsCount", 2);
            // The camera object stays inactive until its controller has the state name
            // "GlobalMap", the name that ToggleCustomState opens further down.
            GameObject mapCamera = J07Rig.Inactive("GlobalMapCamera");
            PlayerLoop.SetField(mapCamera.AddComponent<GlobalMapController>(), "stateName", "GlobalMap");
            mapCamera.SetActive(true);

            // The HUD's scouting view: the missions list, the squad assignment, the depot and the looting location.
            GameObject entry = new GameObject("HUD_ScoutEntry", typeof(RectTransform));
            entry.SetActive(false);
            entry.AddComponent<Button>();
            entry.AddComponent<HUDButton>();
            J17HospitalLevel.Wire(entry.AddComponent<HUDScoutingActorEntry>());
            ObjectPool.RegisterPrefab("HUD_ScoutEntry", entry);
            GameObject missionEntry = new GameObject("HUD_ScoutMission", typeof(RectTransform));
            missionEntry.SetActive(false);
            missionEntry.AddComponent<Button>();
            missionEntry.AddComponent<HUDButton>();
            J17HospitalLevel.Wire(missionEntry.AddComponent<HUDScrollElementScoutingMission>(), deep: true);
            ObjectPool.RegisterPrefab("HUD_ScoutMission", missionEntry);
            GameObject regionEntry = new GameObject("HUD_ScoutRegion", typeof(RectTransform));
            regionEntry.SetActive(false);
            J17HospitalLevel.Wire(regionEntry.AddComponent<HUDScrollElementScoutingRegion>(), deep: true);
            ObjectPool.RegisterPrefab("HUD_ScoutRegion", regionEntry);
            HUDIcons icons = J32HUDListsTests.Icons();
            J32HUDListsTests.IconPrefab("HUD_MapMarker");
            // The prefab for the lines drawn between map markers; the connections counted further
            // down come from it.
            GameObject path = new GameObject("HUD_IconConnectionMapMarkerPath", typeof(RectTransform));
            path.SetActive(false);
            path.AddComponent<RawImage>();
            path.AddComponent<HUDMapMarkerConnection>();
            ObjectPool.RegisterPrefab("HUD_IconConnectionMapMarkerPath", path);
            GameObject hud = J07Rig.HudRoot();
            HUDScoutingMissionsView missions = J07Rig.Inactive("Missions").AddComponent<HUDScoutingMissionsView>();
            PlayerLoop.SetField(missions, "scrollView", J20WardsTests.ScrollView(missions.transform));
            PlayerLoop.SetField(missions, "elementPool", "HUD_ScoutMission");
            PlayerLoop.SetField(missions, "regionsPool", "HUD_ScoutRegion");
            J17HospitalLevel.Wire(missions, deep: true);
            HUDScoutingMissionAssignView assign = J07Rig.Inactive("Assign").AddComponent<HUDScoutingMissionAssignView>();
            PlayerLoop.SetField(assign, "scrollView", J20WardsTests.ScrollView(assign.transform));
            PlayerLoop.SetField(assign, "personelElementPool", "HUD_ScoutEntry");
            J17HospitalLevel.Wire(assign, deep: true);
            HUDScoutingDepotView depot = J17HospitalLevel.Wire(J07Rig.Inactive("Depot").AddComponent<HUDScoutingDepotView>(), deep: true);
            HUDScoutingLootingLocationView looting = J17HospitalLevel.Wire(J07Rig.Inactive("Looting").AddComponent<HUDScoutingLootingLocationView>(), deep: true);
            HUDScoutingView scouting = J07Rig.View<HUDScoutingView>("ScoutingView", hud.transform, missions, assign, depot, looting);
            PlayerLoop.SetField(scouting, "missionsView", missions);
            PlayerLoop.SetField(scouting, "missionView", assign);
            PlayerLoop.SetField(scouting, "depotView", depot);
            PlayerLoop.SetField(scouting, "lootingLocationView", looting);
            // The HUD prefab loads with its views shown; they are initialized, then hidden until opened.
            HUDView[] views = { scouting, missions, assign, depot, looting };
            // Each view is shown for one frame so it initializes, then hidden. Thirty seconds then
            // pass before the map is used.
            Array.ForEach(views, v => v.gameObject.SetActive(true));
            PlayerLoop.Frame();
            Array.ForEach(views, v => v.gameObject.SetActive(false));
            PlayerLoop.RunSeconds(30f);

            GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest("farm_scout", "loc_farm", "desc_farm", 1, false, "North", "Farm", 30));
            // Opens the global map through the camera state that the controller above listens for.
            RTSCamera.ToggleCustomState("GlobalMap");
            PlayerLoop.Run(3);
            GlobalMapRegionSegment farm = GlobalMapManager.FindSegment("North", "Farm");
            Debug.Log("[J30] map open " + GlobalMapManager.IsActive + ", farm shown " + farm.gameObject.activeSelf + " marker " + farm.MarkerType);
            Assert.True(GlobalMapManager.IsActive);
            // Farm carries a mission marker because a mission was unlocked on that segment.
            Assert.Equal(MarkerType.Mission, farm.MarkerType);

            // Selecting the segment is expected to open the assign view for its mission and fill
            // the squad list.
            farm.OnSelect();
            PlayerLoop.Frame();
            var entries = assign.ScrollView.Elements.Cast<HUDScoutingActorEntry>().ToList();
            Debug.Log("[J30] assign view " + assign.gameObject.activeSelf + " mission " + assign.Mission + " lists " + string.Join(", ", entries.Select(e => e.Human.ToStringShort() + " " + PlayerLoop.GetField<TMP_Text>(e, "walkTime").text)));
            Assert.Equal("farm_scout", assign.Mission);
            // Only the two squads with members are listed; the third is left out. Both sides are
            // sorted by Index, so the list order does not matter.
            Assert.Equal(new[] { first, second }.OrderBy(h => h.Index), entries.Select(e => e.Human).OrderBy(h => h.Index));
            // The first listed squad is the preselected one.
            Assert.Same(entries[0].Human, assign.Actor);

            // The player clicks the other squad than the first listed, then the assign button.
            HUDScoutingActorEntry picked = entries.Single(e => e.Human == second);
            picked.OnSelect();
            assign.OnPersonelClick(picked);
            Assert.Same(second, assign.Actor);
            Transform drawn = icons.customCameraStateParent.connections;
            // With the second squad picked, exactly one connection is active, from Camp to Farm
            // along the linked segments.
            Assert.Equal(1, drawn.Cast<Transform>().Count(t => t.gameObject.activeSelf)); // the camp to the farm
            assign.AssignMission();
            PlayerLoop.Frame();
            Debug.Log("[J30] second on " + second.GetSideData<ActorSideDataScout>().CurrentMission + ", first on " + first.GetSideData<ActorSideDataScout>().CurrentMission + "; missions view " + missions.gameObject.activeSelf);
            Assert.Equal("farm_scout", second.GetSideData<ActorSideDataScout>().CurrentMission);
            Assert.True(string.IsNullOrEmpty(first.GetSideData<ActorSideDataScout>().CurrentMission));
            Assert.True(string.IsNullOrEmpty(alone.GetSideData<ActorSideDataScout>().CurrentMission));
            Assert.True(GlobalMapManager.IsMissionInProgress("farm_scout"));
            // Assigning closes the assign view.
            Assert.False(assign.gameObject.activeSelf);

            // Toggling the same state again closes the map.
            RTSCamera.ToggleCustomState("GlobalMap");
            PlayerLoop.Frame();
            Assert.False(GlobalMapManager.IsActive);
        }

        // A level graph: a depot node spawns its depot on the map; when the truck sent to it starts production or is fetched, the graph goes on.
        private const string DepotGraph = @"{
  ""nodes"": [
    { ""type"": ""SpawnGlobalMapDepotNode"", ""name"": ""mill_depot"", ""values"": [ { ""key"": ""name"", ""value"": ""Depot"" }, { ""key"": ""description"", ""value"": ""d"" }, { ""key"": ""region"", ""value"": ""North"" }, { ""key"": ""segment"", ""value"": ""Mill"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""producing"", ""values"": [ { ""key"": ""scenario"", ""value"": ""producing"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""fetched"", ""values"": [ { ""key"": ""scenario"", ""value"": ""fetched"" } ] }
  ],
  ""links"": [
    { ""from"": ""mill_depot"", ""output"": ""OnProductionStart"", ""to"": ""producing"", ""input"": ""in"" },
    { ""from"": ""mill_depot"", ""output"": ""OnTruckFetch"", ""to"": ""fetched"", ""input"": ""in"" }
  ],
  ""start"": [ ""mill_depot"" ]
}";

        // The host's level with the depot graph as its level graph, the global map with the road to and from its camp,
        // and the truck prefab; a save loads this scene back.
        private static void DepotLevel()
        {
            // Clears the world that the constructor set up, since these tests load their own
            // scene.
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            J05Level.Graph("J30Depot", DepotGraph);
            // Saves go through the game's own save worker, so SaveAndLoad writes and reads real
            // game state.
            Singleton<GameSave>.Instance.AssignWorker(new FHGameSaveWorker());
            // The factory runs on every load of "Level", including the one LoadGameState triggers,
            // so the map and truck prefab are rebuilt after each load.
            PlayerLoop.RegisterScene("Level", () =>
            {
                FieldHospitalHost.Program.BuildLevelScene();
                GameObject truck = FieldHospitalHost.Program.AmbulancePrefab();
                truck.AddComponent<ActorSideDataScout>();
                ObjectPool.RegisterPrefab("Truck", truck);
                // Casting null picks the params form with one null element, not a null array. The
                // map therefore gets exactly one dummy destination, with no building but with a
                // road.
                J30Map.Build((ActorBuilding)null);
            });
            // The level graph is loaded by this name. The same value also serves as the sentinel
            // that RunUntilTheGraphGoesOn watches.
            TempData.SetString("LevelToLoad", "J30Depot");
            SceneLoader.LoadScene("Level");
            PlayerLoop.Run(5);
        }

        // Runs the game until the graph goes on (300 seconds at most) and says where it went; the level to load is the level again.
        private static string RunUntilTheGraphGoesOn()
        {
            // The scenario nodes in the depot graph write their scenario into LevelToLoad, so a
            // change there shows which output fired. The loop allows at most 30 steps of 10
            // seconds.
            for (int s = 0; s < 30 && TempData.GetString("LevelToLoad") == "J30Depot"; s++)
            {
                PlayerLoop.RunSeconds(10f);
            }
            string next = TempData.GetString("LevelToLoad");
            // Restores the value so a later call can see the next change, and so a load after this
            // still loads the level.
            TempData.SetString("LevelToLoad", "J30Depot");
            return next;
        }

        // Saves the game to a slot and loads it back.
        private static void SaveAndLoad()
        {
            GameSave.SaveGameState("j30_depot");
            GameSave.LoadGameState("j30_depot");
            // Runs frames until the load has finished.
            J05Level.RunWhile(() => GameSave.LoadPending);
        }

        [Fact]
        public void After_a_save_and_load_the_depot_node_still_knows_its_truck_and_hears_it_fetched()
        {
            DepotLevel();
            // Sends the truck out to the Mill depot, as the HUD would.
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            Assert.Equal("producing", RunUntilTheGraphGoesOn());
            SaveAndLoad();
            // The fetch is checked with no frames run after the event, so the reloaded node must
            // answer it at once.
            Events.Gameplay.Scouting.OnDepotFetchTruck.Invoke("North", "Mill");
            Assert.Equal("fetched", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void A_depot_node_hears_the_truck_sent_after_the_first_was_called_back_on_its_way()
        {
            DepotLevel();
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            // The truck is called back while still on its way. The loop then waits, at most 300
            // seconds, until no truck is in use before sending the next one.
            Events.Gameplay.Scouting.OnDepotCancelTruck.Invoke("North", "Mill");
            for (int s = 0; s < 30 && GlobalMapManager.CountTrucksInUse() > 0; s++)
            {
                PlayerLoop.RunSeconds(10f);
            }
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            Assert.Equal("producing", RunUntilTheGraphGoesOn());
        }

        [Fact]
        public void A_depot_node_loaded_before_any_truck_was_sent_hears_the_first_truck_sent()
        {
            DepotLevel();
            // The save is taken before any truck is sent, so the reloaded node must pick up the
            // first send.
            SaveAndLoad();
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            Assert.Equal("producing", RunUntilTheGraphGoesOn());
        }

        [Fact]
        public void A_depot_node_loaded_with_its_truck_at_work_hears_it_called_back_and_the_next_truck_sent()
        {
            DepotLevel();
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            Assert.Equal("producing", RunUntilTheGraphGoesOn());
            // A save and load on each side of the call-back, so the node is reloaded both with the
            // truck at work and with it returning.
            SaveAndLoad();
            Events.Gameplay.Scouting.OnDepotCancelTruck.Invoke("North", "Mill");
            SaveAndLoad();
            for (int s = 0; s < 30 && GlobalMapManager.CountTrucksInUse() > 0; s++)
            {
                PlayerLoop.RunSeconds(10f);
            }
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke("North", "Mill");
            Assert.Equal("producing", RunUntilTheGraphGoesOn());
        }

        [Fact]
        public void A_looting_location_a_squad_is_on_its_way_to_stays_unavailable_after_a_save_and_load()
        {
            DepotLevel();
            GlobalMapManager.SpawnLootingLocation(new GlobalMapManager.GlobalMapLootingLocation("Barn", "b", "North", "Farm", 10, 20, 0, 0, 0, 0));
            // The Mill location stays available and serves as the control case: after the load,
            // availability must come back per location, not as one value for all.
            GlobalMapManager.SpawnLootingLocation(new GlobalMapManager.GlobalMapLootingLocation("Mill", "m", "North", "Mill", 5, 0, 0, 0, 0, 0));
            GlobalMapManager.MarkLocationAvailable("North", "Farm", false);
            SaveAndLoad();
            // The Farm location still exists after the load, and it is still unavailable.
            Assert.True(GlobalMapManager.TryFindLootIn("North", "Farm", out _));
            Assert.False(GlobalMapManager.IsLocationAvailable("North", "Farm"));
            Assert.True(GlobalMapManager.IsLocationAvailable("North", "Mill"));
        }
    }
}
