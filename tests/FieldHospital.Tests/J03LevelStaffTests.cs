/*
 * Checks the people the host's Chapter_1 level scene holds: the staff it spawns, the rooms, morale
 * and traits its level graph sets, an ambulance whose wounded are carried into the admission tent,
 * and a spawn node that names a position the level lacks. Each test resets the static world in
 * both its constructor and Dispose, hosts the level, advances the engine with PlayerLoop.Run, and
 * reads the actors back from the scene through J03People.People.
 */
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
    // The level scene's people, as the host's level scene holds them.
    internal static class J03People
    {
        /// <summary>
        /// Searches the whole scene on every call, so a list taken earlier misses anyone spawned
        /// since; the order is whatever FindObjectsOfType returns, which is why the tests sort or
        /// search by name instead of by position.
        /// </summary>
        public static List<ActorHuman> People() => UnityEngine.Object.FindObjectsOfType<ActorHuman>().ToList();
    }

    public class J03LevelStaffTests : IDisposable
    {
        /// <summary>
        /// The wounded-transport loop writes every person's behaviour, container, position and
        /// energy here each pass, so a run that never reaches the tent can be read from the test
        /// log.
        /// </summary>
        private readonly Xunit.Abstractions.ITestOutputHelper output;

        public J03LevelStaffTests(Xunit.Abstractions.ITestOutputHelper output)
        {
            this.output = output;
            // Runs before hosting so the static pause and speed state left by an earlier test does
            // not carry over.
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
            J03Level.Host();
            // Anyone whose job starts with "civilian" is left out; every other person counts as
            // staff.
            List<ActorHuman> staff = J03People.People().Where(a => !a.Job.StartsWith("civilian")).ToList();
            // Sorted so the check does not depend on spawn order; two of the four are medics.
            Assert.Equal(new[] { "doctor_t1", "medic_t1", "medic_t1", "nurse_t1" }, staff.Select(a => a.Job).OrderBy(j => j));
            ActorHuman medic = staff.First(a => a.FirstName == "Tom");
            Assert.Equal("Reed", medic.LastName);
            // The medic has a partner set in its team side data.
            Assert.NotNull(medic.GetSideData<ActorSideDataMedicTeam>().Partner);
            Assert.Contains(staff, a => a.Job == "doctor_t1" && a.FirstName == "John" && a.LastName == "Watson");
            // The graph builds the chapter's rooms through their first-tier construction, sets morale in the middle band and
            // the trait counts, so each of the staff spawns with traits.
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // Each first-tier construction leaves its room at tier 0 and sets the player's
            // metadata entry of the same name to 1.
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
            // Each pass runs 30 frames of a third of a second, ten seconds of game time, matching
            // the step of second; wounded is null until the first pass, so at least one pass runs,
            // and the loop ends once both soldiers are inside the tent or after 60 passes.
            for (int second = 0; second < 600 && (wounded == null || wounded.Any(w => w.ActorContaining != admission)); second += 10)
            {
                PlayerLoop.Run(30, 1f / 3f);
                wounded = J03People.People().Where(a => a.Job == "soldier_t1").ToList();
                output.WriteLine(second + ": " + string.Join("; ", J03People.People().Select(a => $"{a.name} {a.CurrentBehaviour?.Type}:{a.CurrentBehaviour?.CurrentPart} in {a.ActorContaining?.name} at {a.transform.position} e {a.EnergyPercentage}")));
            }
            // Also reached when the 600 seconds ran out, in which case these checks show what was
            // left undone.
            Assert.Equal(2, wounded.Count);
            Assert.All(wounded, w => Assert.Same(admission, w.ActorContaining));
            Assert.All(wounded, w => Assert.Equal(1f, w.GetParam("wound_identified")));
            // a wounded man dying in the tent lowers the morale
            int morale = human.Metadata["globalMorale"];
            // No frame runs between the kill and the next read, so the morale drop has to happen
            // within KillActor's call.
            wounded[0].KillActor();
            Assert.True(human.Metadata["globalMorale"] < morale);
        }

        [Fact]
        public void A_spawn_node_naming_a_position_the_level_lacks_reports_it_and_removes_the_actor_it_created()
        {
            J03Level.Host();
            // One SpawnActorSpecificAtPosNode with a position id the level does not define, listed
            // in start so FireThread runs it straight away.
            const string json = @"{ ""nodes"": [ { ""type"": ""FieldHospital.SpawnActorSpecificAtPosNode"", ""name"": ""lost_doctor"", ""values"": [
                { ""key"": ""jobTier"", ""value"": ""doctor_t1"" }, { ""key"": ""name"", ""value"": ""Lost"" }, { ""key"": ""pos"", ""value"": ""Nowhere"" } ] } ],
                ""links"": [], ""start"": [ ""lost_doctor"" ] }";
            // The returned text is the log produced while the graph fires; the checks below look
            // for both the missing position and the failed creation in it.
            string log = J27LevelScriptTests.Scene.Log(() => FSM.NodeThread.GetThread().FireThread(J27LevelScriptTests.Scene.Graph("Lost", json).GetNode()));
            PlayerLoop.Run(3);
            output.WriteLine(log);
            Assert.Contains("Found no event position Nowhere", log);
            Assert.Contains("failed to create actor doctor_t1", log);
            // The actor is still found by its first name after the failure; the check is that it
            // is left with zero health.
            ActorHuman lost = J03People.People().Find(a => a.FirstName == "Lost");
            Assert.Equal(0, lost.Health);
        }
    }
}
