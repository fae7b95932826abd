using System;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // The global map as the level scene holds it: the manager with a root region and one more region, each with segments.
    internal static class J30Map
    {
        public static GlobalMapManager Build()
        {
            GameObject root = new GameObject("GlobalMap");
            root.SetActive(false);
            Region(root, "Camp", ("Root", true));
            Region(root, "North", ("Farm", false), ("Mill", false));
            GlobalMapManager manager = root.AddComponent<GlobalMapManager>();
            root.SetActive(true);
            return manager;
        }

        private static void Region(GameObject map, string name, params (string name, bool root)[] segments)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(map.transform);
            go.AddComponent<BoxCollider>();
            go.AddComponent<GlobalMapRegion>();
            foreach ((string seg, bool isRoot) in segments)
            {
                GameObject s = new GameObject(seg);
                s.transform.SetParent(go.transform);
                s.AddComponent<BoxCollider>();
                GlobalMapRegionSegment segment = s.AddComponent<GlobalMapRegionSegment>();
                PlayerLoop.SetField(segment, "isRoot", isRoot);
            }
        }
    }

    // J30 Scouting and the global map: missions unlock, start and finish on GlobalMapManager; depots and looting locations spawn and are controlled.
    public class J30ScoutingGlobalMapTests : IDisposable
    {
        private readonly PlayerHuman player;

        public J30ScoutingGlobalMapTests()
        {
            player = J31World.Start();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        [Fact]
        public void Missions_unlock_start_and_finish_and_depots_and_loot_spawn_on_the_global_map()
        {
            J30Map.Build();
            PlayerLoop.Run(2);
            var farm = new GlobalMapManager.ScoutingQuest("farm_scout", "loc_farm", "desc_farm", 1, false, "North", "Farm", 30);
            var mill = new GlobalMapManager.ScoutingQuest("mill_scout", "loc_mill", "desc_mill", 2, true, "North", "Mill", 60);
            GlobalMapManager.UnlockMission(farm);
            GlobalMapManager.UnlockMission(mill);
            GlobalMapManager.UnlockMission(farm); // unlocked twice: the second is ignored
            Debug.Log("[J30] unlocked " + string.Join(",", GlobalMapManager.GetUnlockedMissions().Select(m => m.id)) + "; in North/Farm: " + GlobalMapManager.FindMissionInArea("North", "Farm"));
            Assert.Equal(new[] { "farm_scout", "mill_scout" }, GlobalMapManager.GetUnlockedMissions().Select(m => m.id));
            Assert.Equal("farm_scout", GlobalMapManager.FindMissionInArea("North", "Farm"));
            Assert.Equal("Farm", GlobalMapManager.FindSegment("North", "Farm").name);
            Assert.True(GlobalMapManager.RootSegment.IsRootSegment);

            GlobalMapManager.MarkMissionAsStarted("farm_scout");
            Assert.True(GlobalMapManager.IsMissionInProgress("farm_scout"));
            Assert.False(GlobalMapManager.IsMissionAvailable("farm_scout"));
            GlobalMapManager.FinishMission("farm_scout");
            GlobalMapManager.FinishMission("mill_scout"); // finished without being started
            Debug.Log("[J30] farm finished " + GlobalMapManager.IsMissionFinished("farm_scout") + ", mill finished " + GlobalMapManager.IsMissionFinished("mill_scout") + ", still unlocked " + GlobalMapManager.GetUnlockedMissions().Count());
            Assert.True(GlobalMapManager.IsMissionFinished("farm_scout"));
            Assert.True(GlobalMapManager.IsMissionFinished("mill_scout"));
            Assert.Empty(GlobalMapManager.GetUnlockedMissions());

            GlobalMapManager.SpawnDepot(new GlobalMapManager.GlobalMapDepot("Depot", "d", "North", "Mill", 5, 4, 0, 3, 2, 1));
            GlobalMapManager.SpawnDepot(new GlobalMapManager.GlobalMapDepot("Depot2", "d", "North", "Mill", 9, 9, 9, 9, 9, 9)); // same place: ignored
            GlobalMapManager.SpawnLootingLocation(new GlobalMapManager.GlobalMapLootingLocation("Barn", "b", "North", "Farm", 10, 20, 0, 0, 0, 0));
            Assert.True(GlobalMapManager.TryFindDepotIn("North", "Mill", out var depot));
            Assert.Equal(5, depot.dailyFreight);
            Assert.True(GlobalMapManager.IsLocationAvailable("North", "Farm"));
            GlobalMapManager.MarkLocationAvailable("North", "Farm", false);
            Assert.False(GlobalMapManager.IsLocationAvailable("North", "Farm"));
            Assert.Equal("North", GlobalMapManager.FindRegionOfLootingLocationBySegment("Farm"));
            GlobalMapManager.DespawnDepot("North", "Mill");
            GlobalMapManager.DespawnLootingLocation("North", "Farm");
            Assert.False(GlobalMapManager.TryFindDepotIn("North", "Mill", out _));
            Assert.False(GlobalMapManager.TryFindLootIn("North", "Farm", out _));
            PlayerLoop.Run(2);
        }
    }
}
