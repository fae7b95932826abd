using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J21 Graveyard and memorial: staff who die in a building are recorded, their bodies buried by the cemetery's medics.
    public class J21GraveyardTests : IDisposable
    {
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        private readonly ActorBuilding _ward;
        private readonly ActorBuilding _cemetery;
        private readonly ActorSideDataGraveyard _records;

        public J21GraveyardTests(ITestOutputHelper output)
        {
            _out = output;
            _level.StandardBuildings();
            _ward = _level.Building("field_kitchen", BehaviourType.Null, false, null, SlotType.Worker, SlotType.Worker);
            _cemetery = _level.Building("cemetery", BehaviourType.GraveyardLoop, false, typeof(ActorSideDataGraveyard),
                SlotType.Dead, SlotType.Dead, SlotType.Worker, SlotType.Worker);
            _records = _cemetery.GetSideData<ActorSideDataGraveyard>();
        }

        public void Dispose() { _level.Dispose(); }

        private AIBehaviourGraveyardLoop Loop => _cemetery.CurrentBehaviour as AIBehaviourGraveyardLoop;

        private void MedicsAtTheCemetery()
        {
            // A medic comes with its partner (ActorSideDataMedicTeam); assigning one assigns both.
            ActorHuman medic = _level.Actor("medic_t1");
            ActorHuman partner = medic.GetSideData<ActorSideDataMedicTeam>().Partner;
            medic.GetSideData<ActorSideDataWorker>().AssignBuilding("cemetery", true);
            _cemetery.Holder.ActorEnter(medic, SlotType.Worker);
            _cemetery.Holder.ActorEnter(partner, SlotType.Worker);
        }

        private ActorHuman[] DieInTheWardAndAreCarriedToTheCemetery(params string[] jobs)
        {
            ActorHuman[] dead = new ActorHuman[jobs.Length];
            for (int i = 0; i < jobs.Length; i++)
            {
                dead[i] = _level.Actor(jobs[i]);
                _ward.Holder.ActorEnter(dead[i], SlotType.Worker);
                dead[i].KillActor(false);
            }
            PlayerLoop.RunSeconds(1f);
            foreach (ActorHuman body in dead)
            {
                _ward.Holder.ActorLeave(body);
                _cemetery.Holder.ActorEnter(body, SlotType.Dead);
            }
            return dead;
        }

        private void Log(string what)
        {
            _out.WriteLine(what + ": burying " + Loop.CurrentlyBuried + " progress " + Loop.PromileProgress + " records " +
                string.Join(", ", _records.DeceasedList.ConvertAll(d => d.name + " " + d.job + (d.isBuried ? " buried" : d.awaitsBurial ? " waiting" : ""))));
        }

        [Fact]
        public void Bodies_brought_to_the_cemetery_are_buried_by_its_medics_and_stay_in_the_records()
        {
            ActorHuman[] dead = DieInTheWardAndAreCarriedToTheCemetery("nurse_t1", "doctor_t1");
            MedicsAtTheCemetery();
            Log("carried");
            Assert.Equal(2, _records.DeceasedList.Count);
            Assert.True(_records.AnyWaitingForBurial);
            for (int t = 15; t <= 45; t += 15)
            {
                PlayerLoop.RunSeconds(15f);
                Log(t + "s");
            }
            // One pair of medics buries at 25 per mille a game minute: the first body is in the ground after 40 minutes.
            Assert.True(_records.DeceasedList[0].isBuried);
            Assert.Equal("nurse", _records.DeceasedList[0].job);
            Assert.False(_cemetery.Holder.IsActorInside(dead[0]));
            Assert.Equal(dead[1], Loop.CurrentlyBuried);
            Assert.False(_records.DeceasedList[1].isBuried);
            Assert.Equal("doctor", _records.DeceasedList[1].job);
        }

        [Fact]
        public void Without_medics_inside_a_body_waits_and_a_bury_task_is_raised()
        {
            DieInTheWardAndAreCarriedToTheCemetery("nurse_t1");
            PlayerLoop.RunSeconds(10f);
            Log("10s");
            Assert.True(_records.AnyWaitingForBurial);
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_cemetery.GetRoom(), "bury", null));
        }

        [Fact]
        public void A_death_outside_any_building_is_not_recorded()
        {
            ActorHuman wanderer = _level.Actor("nurse_t1");
            wanderer.KillActor(false);
            Assert.Empty(_records.DeceasedList);
        }

        [Fact]
        public void The_memorial_stone_node_unlocks_the_memorial_in_the_player_metadata()
        {
            ToggleMemorialStoneNode node = J21to25Level.Node<ToggleMemorialStoneNode>(("toggle", true));
            node.Begin();
            Assert.Equal(1, _level.Human.Metadata["MemorialUnlocked"]);
            J21to25Level.Node<ToggleMemorialStoneNode>(("toggle", false)).Begin();
            Assert.Equal(0, _level.Human.Metadata["MemorialUnlocked"]);
        }
    }
}
