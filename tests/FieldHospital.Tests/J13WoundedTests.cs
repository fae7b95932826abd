/*
 * Medic teams carry wounded soldiers into the admission tent, where the soldiers are marked as
 * identified and queued for a decision. The tests also cover three other cases: a full tent spills
 * one soldier into its overflow slot while a casualty outside the hospital is flagged instead of
 * carried, a waiting ambulance is unloaded, and the chapter ambulance returns to its pool. The
 * constructor starts the J13 level before every test, and the last test hosts J03 on top of it.
 * Each test advances simulated time in fixed steps and logs actor state at every step. Dispose
 * resets the player loop so the next test starts clean.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J13: wounded are carried to admission by idle medic teams, identified there and queued for a decision.
    // On the host's level, under a graph that builds the admission tent and spawns nobody: each test brings its medics and wounded.
    public class J13WoundedTests : IDisposable
    {
        private readonly ITestOutputHelper output;
        private readonly PlayerHuman human;
        private readonly ActorBuilding admission;

        public J13WoundedTests(ITestOutputHelper output)
        {
            this.output = output;
            // The graph is registered under the same key that Start uses on the next line. Its
            // single start node sets the admission tent's upgrade and has no links.
            J05Level.Graph("J13", "{'nodes':[{'type':'FieldHospital.SetBuildingUpgradeNode','name':'build','values':[{'key':'upgrade','value':'ADM_U0'}]}],'links':[],'start':['build']}");
            J05Level.Start("J13");
            human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // The tests assert against this exact instance with Assert.Same, so finding the wrong
            // building fails them.
            admission = human.Actors.FindBuilding("admission_tent");
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the shared loop
        /// state is reset between tests.
        /// </summary>
        public void Dispose() => PlayerLoop.Reset();

        [Fact]
        public void Medics_carry_the_wounded_to_admission_where_they_are_identified_and_queued()
        {
            ActorHuman medic1 = human.Actors.CreateRandomActor("medic");
            // The second medic is read from the first one's team side data and may be null. That
            // is why the log uses null-conditional access for it.
            ActorHuman medic2 = medic1.GetSideData<ActorSideDataMedicTeam>().Partner;
            var wounded = new List<ActorHuman>();
            for (int i = 0; i < 2; i++)
            {
                ActorHuman soldier = human.Actors.CreateRandomActor("soldier", forcedWound: "physical_1");
                // The soldiers are placed 30 m in front of the tent and 3 m apart, at x offsets of
                // 10 and 13.
                soldier.transform.position = admission.transform.position + new Vector3(10f + 3f * i, 0f, -30f);
                wounded.Add(soldier);
            }
            // The loop runs at most 15 steps of 10 s each, so 150 s in all. It stops early once
            // every wounded soldier's container is the tent.
            for (int t = 0; t < 15 && !wounded.TrueForAll(w => w.ActorContaining == admission); t++)
            {
                PlayerLoop.RunSeconds(10f);
                // Because the label is 10*(t+1), the first line reads t=10s, the time after the
                // first step.
                output.WriteLine($"t={10 * (t + 1)}s medics {medic1.name}@{medic1.transform.position} {medic1.CurrentBehaviour?.Type}:{medic1.CurrentBehaviour?.CurrentPart} in {medic1.ActorContaining?.name} / {medic2?.name}@{medic2?.transform.position} {medic2?.CurrentBehaviour?.Type} in {medic2?.ActorContaining?.name} partner {medic1.GetSideData<ActorSideDataMedicTeam>().Partner?.name}; " +
                    string.Join("; ", wounded.ConvertAll(w => $"{w.name} in {w.ActorContaining?.name} beh {w.CurrentBehaviour?.Type} identified {w.GetParam("wound_identified")}")));
            }
            Assert.All(wounded, w => Assert.Same(admission, w.ActorContaining));
            // A soldier's wound_identified parameter is 1 only after identification at admission.
            Assert.All(wounded, w => Assert.Equal(1f, w.GetParam("wound_identified")));
            Assert.Contains(human.WoundedActors.GetFirstWoundedForDecision(), wounded);
            // The container is copied into a list so it can be filtered. Exactly two of the
            // container's members must be this test's soldiers.
            Assert.Equal(2, new List<ActorHuman>(human.WoundedActors.Container).FindAll(wounded.Contains).Count);
        }

        [Fact]
        public void A_full_admission_tent_raises_the_overflow_and_puts_the_next_wounded_in_its_overflow_area_but_leaves_one_beyond_the_hospital()
        {
            // The tent's places but one are taken.
            for (int i = 1; i < admission.Holder.GetAvailableSlotsCount("", true, SlotType.Patient); i = 1)
            {
                // The counter is reset to 1 on every pass, so the loop condition only asks whether
                // more than one patient slot is free. For example, with 5 free slots, 4 soldiers
                // enter and one slot is left.
                admission.Holder.ActorEnter(human.Actors.CreateRandomActor("soldier", forcedWound: "physical_1"), SlotType.Patient);
            }
            human.Actors.CreateRandomActor("medic");
            human.Actors.CreateRandomActor("medic");
            int overflows = 0;
            Events.Gameplay.Wounded.OnAdmissionOverflow += () => overflows++;
            var near = new List<ActorHuman>();
            for (int i = 0; i < 2; i++)
            {
                ActorHuman soldier = human.Actors.CreateRandomActor("soldier", forcedWound: "physical_2");
                soldier.transform.position = admission.transform.position + new Vector3(3f * i, 0f, -20f);
                near.Add(soldier);
            }
            ActorHuman far = human.Actors.CreateRandomActor("soldier");
            far.transform.position = new Vector3(300f, 0f, 0f);   // wounded beyond the hospital's house volume
            // This soldier is wounded by adding a state rather than through forcedWound. It must
            // stay uncontained with dontCarry set to 1.
            far.AddState("chemical_1");
            // Six steps of 15 s give 90 s of play.
            for (int t = 0; t < 6; t++)
            {
                PlayerLoop.RunSeconds(15f);
                output.WriteLine($"t={15 * t + 15}: " + string.Join("; ", near.ConvertAll(w => $"{w.name} in {w.ActorContaining?.name} {w.CurrentBehaviour?.Type}")) + $"; far in {far.ActorContaining?.name} {far.CurrentBehaviour?.Type} at {far.transform.position}");
            }
            foreach (ActorHuman w in near) output.WriteLine($"{w.name} in {w.ActorContaining?.name} behaviour {w.CurrentBehaviour?.Type}");
            output.WriteLine($"far one in {far.ActorContaining?.name}, dontCarry {far.GetParam("dontCarry")}; overflow raised {overflows}");
            Assert.True(overflows > 0);
            Assert.All(near, w => Assert.Same(admission, w.ActorContaining));
            var slotTypes = near.ConvertAll(w => admission.Holder.GetActorsSlot(w).Type);
            Assert.Contains(SlotType.Patient, slotTypes);
            Assert.Contains(SlotType.HolderCapacityOverflow, slotTypes);
            Assert.Null(far.ActorContaining);
            Assert.Equal(1f, far.GetParam("dontCarry"));
        }

        [Fact]
        public void An_ambulance_waiting_at_the_hospital_is_emptied_into_admission()
        {
            human.Actors.CreateRandomActor("medic");
            ActorVehicle ambulance = human.Actors.CreateVehicle("ambulance", "engineer");
            ambulance.transform.position = admission.transform.position + new Vector3(10f, 0f, -20f);
            var wounded = new List<ActorHuman>();
            foreach (string wound in new[] { "physical_1", "chemical_2" })
            {
                ActorHuman soldier = human.Actors.CreateRandomActor("soldier", forcedWound: wound);
                // The soldiers are entered straight into the ambulance's patient slots, so the
                // medics have to unload them.
                ambulance.Holder.ActorEnter(soldier, SlotType.Patient);
                wounded.Add(soldier);
            }
            // Reached the hospital (SpawnAmbulanceNode's end of the entry spline): it waits until it is empty.
            human.Orders.CreateBehaviour(BehaviourType.WaitUntillEmpty, ambulance);
            for (int t = 0; t < 3; t++)
            {
                PlayerLoop.RunSeconds(15f);
                output.WriteLine($"t={15 * t + 15}: ambulance {ambulance.CurrentBehaviour?.Type}; " + string.Join("; ", wounded.ConvertAll(w => $"{w.name} in {w.ActorContaining?.name} identified {w.GetParam("wound_identified")}")));
            }
            Assert.All(wounded, w => Assert.Same(admission, w.ActorContaining));
            // The ambulance turns idle only after its wait-until-empty behaviour ends.
            Assert.True(ambulance.IsIdle);
        }

        [Fact]
        public void The_chapter_ambulance_leaves_by_its_road_and_goes_back_to_its_pool_with_its_driver()
        {
            ActorVehicle ambulance = null;
            // The handler is subscribed before Host so the spawn event is captured when the
            // chapter's graph fires it.
            Events.Gameplay.Wounded.OnAmbulanceSpawned += spawned => ambulance = spawned;
            J03Level.Host();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            PlayerLoop.Run(60, 1f / 3f);   // the chapter's graph sends it ten game minutes in
            var inside = new List<ActorHuman>();
            // The ambulance's engineer is fetched into a list. Indexing the list throws if no
            // engineer is inside.
            ambulance.Holder.FetchActorsInsideWithJob("engineer", ref inside);
            ActorHuman driver = inside[0];
            // Three game hours: the medics empty it at the admission tent and it drives off by the exit road.
            PlayerLoop.Run(543, 1f / 3f);
            output.WriteLine($"ambulance taken {ambulance.Poolable.Taken} active {ambulance.gameObject.activeSelf}; driver taken {driver.Poolable.Taken} cadaver {driver.HasState("cadaver")}");
            // Taken being false means each object went back to its pool. The driver must also be
            // alive and gone from the player's actors.
            Assert.False(ambulance.Poolable.Taken);
            Assert.False(driver.Poolable.Taken);
            Assert.False(driver.HasState("cadaver"));
            Assert.DoesNotContain(driver, human.Actors.GetAllActors());
        }
    }
}
