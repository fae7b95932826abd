using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using FieldHospitalHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // The level scene's people, as the host's level scene holds them: the unit and ambulance prefabs under the Units
    // sheet's pool names, the staff presets, the staff's start position and the ambulance's roads, and buildings with
    // their slots and door (the chapter's graph builds their rooms).
    internal static class J03People
    {
        public static void Build()
        {
            foreach (string prefab in new[] { "Medic_A", "Medic_B", "Doctor_A", "Doctor_B", "Nurse_A", "Nurse_B", "Engineer_A", "Soldier_A", "Soldier_B" })
            {
                ObjectPool.RegisterPrefab(prefab, J12Level.UnitPrefab(prefab));
            }
            ObjectPool.RegisterPrefab("Ambulance", Program.AmbulancePrefab());
            Program.RegisterActorGenerator();
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(0f, 0f, 10f);
            Program.Road("Ambulance_Entry", new Vector3(-80f, 0f, -200f), new Vector3(-80f, 0f, 10f));
            Program.Road("Ambulance_Exit", new Vector3(-80f, 0f, 10f), new Vector3(200f, 0f, -200f));
            int index = 0;
            J03Level.Build(furnish: (building, room) =>
            {
                int workers = room.BuildingID == "staff_lodging" ? 8 : 4;
                int patients = room.BuildingID == "admission_tent" || room.BuildingID == "hospital_surgical_ward" ? 4 : 0;
                HolderSlot[] slots = new HolderSlot[workers + patients];
                for (int i = 0; i < slots.Length; i++)
                {
                    GameObject slot = new GameObject("slot" + i);
                    slot.transform.SetParent(room.transform, false);
                    slots[i] = slot.AddComponent<HolderSlot>();
                    slots[i].transform.localPosition = new Vector3(i, 0f, 2f);
                    PlayerLoop.SetField(slots[i], "type", i < workers ? SlotType.Worker : SlotType.Patient);
                }
                PlayerLoop.SetField(room, "slots", slots);
                PlayerLoop.SetField(building.GetComponent<ActorBuilding>(), "mainRoom", room);
                GameObject doorObject = new GameObject("Door");
                doorObject.transform.SetParent(building.transform, false);
                HolderDoor door = doorObject.AddComponent<HolderDoor>();
                door.transform.localPosition = new Vector3(0f, 0f, -3f);
                PlayerLoop.SetField(door, "entryPoint", door.transform);
                PlayerLoop.SetField(door, "areaSize", new Vector2(3f, 3f));
                building.transform.position = new Vector3(20f * index++ - 60f, 0f, 20f);
            });
            GameObject.Find("HumanHouse").GetComponent<BoxCollider>().size = new Vector3(400f, 50f, 400f);
        }

        public static List<ActorHuman> People() => UnityEngine.Object.FindObjectsOfType<ActorHuman>().ToList();
    }

    public class J03LevelStaffTests : IDisposable
    {
        private readonly Xunit.Abstractions.ITestOutputHelper output;

        public J03LevelStaffTests(Xunit.Abstractions.ITestOutputHelper output)
        {
            this.output = output;
            J03Level.ResetWorld();
            Debug.unityLogger.logEnabled = true;
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
        }

        [Fact]
        public void Chapter_1_spawns_its_staff_at_their_start_and_an_ambulance_whose_wounded_are_carried_to_admission()
        {
            J03People.Build();
            Base.Events.Scene.OnLoadPreFinish.Invoke();
            PlayerLoop.Run(3);
            List<ActorHuman> staff = J03People.People();
            Assert.Equal(new[] { "doctor_t1", "medic_t1", "medic_t1", "nurse_t1" }, staff.Select(a => a.Job).OrderBy(j => j));
            ActorHuman medic = staff.First(a => a.FirstName == "Tom");
            Assert.Equal("Reed", medic.LastName);
            Assert.NotNull(medic.GetSideData<ActorSideDataMedicTeam>().Partner);
            Assert.Contains(staff, a => a.Job == "doctor_t1" && a.FirstName == "John" && a.LastName == "Watson");
            // The graph builds the chapter's rooms through their first-tier construction, sets morale in the middle band and
            // the trait counts, so each of the staff spawns with traits.
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            foreach (string construction in new[] { "HSW_U0", "ADM_U0", "FKT_U0", "WH_U0", "SL_U0" })
            {
                Assert.Equal(0, human.Actors.FindBuildingRoom(GameData.Upgrades[construction].related_buildings).UpgradeTier);
                Assert.Equal(1, human.Metadata[construction]);
            }
            Assert.Equal(PlayerMetadataContainer.MoraleTreshold.Average, human.Metadata.GetMoraleTreshold());
            Assert.All(staff, a => Assert.NotEmpty(a.Traits));

            // Ten seconds in, the ambulance comes up its road with two wounded; the medics carry them into the admission tent.
            ActorBuilding admission = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding("admission_tent");
            List<ActorHuman> wounded = null;
            for (int second = 0; second < 600 && (wounded == null || wounded.Any(w => w.ActorContaining != admission)); second += 10)
            {
                PlayerLoop.Run(30, 1f / 3f);
                wounded = J03People.People().Where(a => a.Job == "soldier_t1").ToList();
                output.WriteLine(second + ": " + string.Join("; ", J03People.People().Select(a => $"{a.name} {a.CurrentBehaviour?.Type}:{a.CurrentBehaviour?.CurrentPart} in {a.ActorContaining?.name} at {a.transform.position} e {a.EnergyPercentage}")));
            }
            Assert.Equal(2, wounded.Count);
            Assert.All(wounded, w => Assert.Same(admission, w.ActorContaining));
            Assert.All(wounded, w => Assert.Equal(1f, w.GetParam("wound_identified")));
            // a wounded man dying in the tent lowers the morale
            int morale = human.Metadata["globalMorale"];
            wounded[0].KillActor();
            Assert.True(human.Metadata["globalMorale"] < morale);
        }

        [Fact]
        public void A_spawn_node_naming_a_position_the_level_lacks_reports_it_and_removes_the_actor_it_created()
        {
            J03People.Build();
            Base.Events.Scene.OnLoadPreFinish.Invoke();
            PlayerLoop.Run(3);
            const string json = @"{ ""nodes"": [ { ""type"": ""FieldHospital.SpawnActorSpecificAtPosNode"", ""name"": ""lost_doctor"", ""values"": [
                { ""key"": ""jobTier"", ""value"": ""doctor_t1"" }, { ""key"": ""name"", ""value"": ""Lost"" }, { ""key"": ""pos"", ""value"": ""Nowhere"" } ] } ],
                ""links"": [], ""start"": [ ""lost_doctor"" ] }";
            string log = J27LevelScriptTests.Scene.Log(() => FSM.NodeThread.GetThread().FireThread(J27LevelScriptTests.Scene.Graph("Lost", json).GetNode()));
            PlayerLoop.Run(3);
            output.WriteLine(log);
            Assert.Contains("Found no event position Nowhere", log);
            Assert.Contains("failed to create actor doctor_t1", log);
            ActorHuman lost = J03People.People().Find(a => a.FirstName == "Lost");
            Assert.Equal(0, lost.Health);
        }
    }
}
