/*
 * Tests of the cemetery: staff killed inside the surgical ward are moved into the cemetery's dead
 * slots, where its graveyard loop buries them over game time with a pair of medics while its side
 * data keeps the list of the deceased. The level comes from a field initializer and the
 * constructor looks up the ward, the cemetery and its records; Dispose tears the level down again.
 * The helpers kill and carry bodies, place the medics and log the loop, and the tests check burial
 * order, a waiting body, which deaths are recorded or counted, the memorial node, and the burial
 * HUD view with its salvo.
 */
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
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a freshly hosted level.
        /// This initializer runs before the constructor body, which is why the building lookups
        /// there already find the level's buildings.
        /// </summary>
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        private readonly ActorBuilding _ward;
        private readonly ActorBuilding _cemetery;
        /// <summary>
        /// The records live on the cemetery, not on the ward where the deaths happen; DeceasedList
        /// keeps bodies in the order they were recorded, which the tests index into.
        /// </summary>
        private readonly ActorSideDataGraveyard _records;

        public J21GraveyardTests(ITestOutputHelper output)
        {
            _out = output;
            _ward = _level.Building("hospital_surgical_ward");
            _cemetery = _level.Building("cemetery");
            _records = _cemetery.GetSideData<ActorSideDataGraveyard>();
        }

        public void Dispose() { _level.Dispose(); }

        /// <summary>
        /// The as cast gives null whenever the cemetery runs any behaviour other than the graveyard
        /// loop.
        /// </summary>
        private AIBehaviourGraveyardLoop Loop => _cemetery.CurrentBehaviour as AIBehaviourGraveyardLoop;

        private void MedicsAtTheCemetery()
        {
            // A medic comes with its partner (ActorSideDataMedicTeam); assigning one assigns both.
            ActorHuman medic = _level.Actor("medic_t1");
            ActorHuman partner = medic.GetSideData<ActorSideDataMedicTeam>().Partner;
            // Only the first medic is assigned; the partner is still entered into a worker slot
            // below.
            medic.GetSideData<ActorSideDataWorker>().AssignBuilding("cemetery", true);
            // Entering the holder directly puts both medics inside at once, without game time
            // spent walking.
            _cemetery.Holder.ActorEnter(medic, SlotType.Worker);
            _cemetery.Holder.ActorEnter(partner, SlotType.Worker);
        }

        /// <summary>
        /// Every actor is killed while inside the ward, and the second of play lets their deaths be
        /// handled while they are still in a building. A death outside any building is not
        /// recorded, as a test below shows. Only then are the bodies moved, so the records follow
        /// the order of the jobs passed in.
        /// </summary>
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
                // Leaving the ward before entering the cemetery keeps each body in one holder at a
                // time.
                _ward.Holder.ActorLeave(body);
                _cemetery.Holder.ActorEnter(body, SlotType.Dead);
            }
            return dead;
        }

        private void Log(string what)
        {
            // Each record prints as name and job, followed by "buried", "waiting" or nothing,
            // after the body being buried and the loop's per-mille progress.
            _out.WriteLine(what + ": burying " + Loop.CurrentlyBuried + " progress " + Loop.PromileProgress + " records " +
                string.Join(", ", _records.DeceasedList.ConvertAll(d => d.name + " " + d.job + (d.isBuried ? " buried" : d.awaitsBurial ? " waiting" : ""))));
        }

        [Fact]
        public void Bodies_brought_to_the_cemetery_are_buried_by_its_medics_and_stay_in_the_records()
        {
            // The bodies arrive before the medics, so both records already exist and wait for
            // burial when the medics come in.
            ActorHuman[] dead = DieInTheWardAndAreCarriedToTheCemetery("nurse_t1", "doctor_t1");
            MedicsAtTheCemetery();
            Log("carried");
            Assert.Equal(2, _records.DeceasedList.Count);
            Assert.True(_records.AnyWaitingForBurial);
            // Three steps of 15 seconds, 45 in all, with the loop's state logged after each step.
            for (int t = 15; t <= 45; t += 15)
            {
                PlayerLoop.RunSeconds(15f);
                Log(t + "s");
            }
            // One pair of medics buries at 25 per mille a game minute: the first body is in the ground after 40 minutes.
            Assert.True(_records.DeceasedList[0].isBuried);
            Assert.Equal("nurse", _records.DeceasedList[0].job);
            // A buried body is taken out of the cemetery's holder, and the loop moves on to the
            // next record.
            Assert.False(_cemetery.Holder.IsActorInside(dead[0]));
            Assert.Equal(dead[1], Loop.CurrentlyBuried);
            Assert.False(_records.DeceasedList[1].isBuried);
            Assert.Equal("doctor", _records.DeceasedList[1].job);
        }

        [Fact]
        public void Without_medics_inside_a_body_waits_and_a_bury_task_is_raised()
        {
            DieInTheWardAndAreCarriedToTheCemetery("nurse_t1");
            // Ten seconds with no medics inside: the body is still waiting, and the workers
            // manager has raised a "bury" task on the cemetery's room, with no key.
            PlayerLoop.RunSeconds(10f);
            Log("10s");
            Assert.True(_records.AnyWaitingForBurial);
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_cemetery.GetRoom(), "bury", null));
        }

        [Fact]
        public void A_death_outside_any_building_is_not_recorded()
        {
            ActorHuman wanderer = _level.Actor("nurse_t1");
            // The actor never entered any holder, so its death leaves the cemetery's list empty.
            wanderer.KillActor(false);
            Assert.Empty(_records.DeceasedList);
        }

        [Fact]
        public void A_soldier_dying_in_the_trench_is_not_counted_among_the_deaths_but_one_dying_in_the_ward_is()
        {
            ActorHuman inTrench = _level.Actor("soldier");
            _level.Building("ccs_trench_1").Holder.ActorEnter(inTrench, SlotType.Patient);
            inTrench.KillActor(false);
            // The level's constructor clears TempData, so the counter starts from zero here. A
            // patient dying in the trench leaves it at 0; one dying in the ward raises it to 1.
            Assert.Equal(0, TempData.GetNumber("sum_deaths"));
            ActorHuman inWard = _level.Actor("soldier");
            _ward.Holder.ActorEnter(inWard, SlotType.Patient);
            inWard.KillActor(false);
            Assert.Equal(1, TempData.GetNumber("sum_deaths"));
        }

        [Fact]
        public void The_memorial_stone_node_unlocks_the_memorial_in_the_player_metadata()
        {
            // Node turns each value into its invariant-culture string, so the toggle input reaches
            // the node as the text of a bool. Beginning the node sets MemorialUnlocked to 1, and a
            // node built with false sets it back to 0.
            ToggleMemorialStoneNode node = J21to25Level.Node<ToggleMemorialStoneNode>(("toggle", true));
            node.Begin();
            Assert.Equal(1, _level.Human.Metadata["MemorialUnlocked"]);
            J21to25Level.Node<ToggleMemorialStoneNode>(("toggle", false)).Begin();
            Assert.Equal(0, _level.Human.Metadata["MemorialUnlocked"]);
        }

        // The burial tab of the cemetery's building view, as the HUD prefab holds it, opened by selecting the cemetery.
        private HUDGraveyardBurialView OpenBurialView()
        {
            GameObject hud = J07Rig.HudRoot();
            // The burial card prefab gets its RectTransform in the callback, before View activates
            // it. It is then parked inactive and registered under the pool name the burial view
            // draws one card per body from.
            HUDBurialCard card = J21to25Level.View<HUDBurialCard>("HUD_BurialCard", null, c => c.gameObject.AddComponent<RectTransform>());
            card.gameObject.AddComponent<UnityEngine.UI.Button>();
            card.gameObject.SetActive(false);
            ObjectPool.RegisterPrefab("HUD_BurialCard", card.gameObject);
            // The pool name and a cards parent are set before the view wakes, because View only
            // fills fields that are still empty and then activates the object.
            HUDGraveyardBurialView burial = J21to25Level.View<HUDGraveyardBurialView>("Burial", null, v =>
            {
                PlayerLoop.SetField(v, "cardsPool", "HUD_BurialCard");
                GameObject cards = new GameObject("Cards");
                cards.transform.SetParent(v.transform);
                PlayerLoop.SetField(v, "cardsParent", cards.AddComponent<RectTransform>());
            });
            // The burial tab stays inactive until the graveyard view activates its subview 0.
            burial.gameObject.SetActive(false);
            HUDGraveyardView view = J07Rig.View<HUDGraveyardView>("GraveyardView", hud.transform, burial);
            PlayerLoop.SetField(view, "mainSubViews", 0);
            // With this building type, selecting the cemetery opens the view. A frame between each
            // step lets the view respond to the selection before subview 0 is activated.
            PlayerLoop.SetField(view, "buildingType", "cemetery");
            PlayerLoop.Frame();
            _level.Human.Selection.Select(_cemetery);
            PlayerLoop.Frame();
            view.ActivateSubView(0, true);
            PlayerLoop.Frame();
            return burial;
        }

        [Fact]
        public void The_burial_view_lists_the_bodies_and_its_salvo_has_the_soldiers_in_the_barracks_fire()
        {
            foreach (string pool in new[] { "Soldier_A", "Soldier_B" })
            {
                J09World.HumanPrefab(pool);
            }
            // The camera sits at (0, 20, -40) and looks along (0, -20, 40), which points it
            // straight at the origin.
            Camera.main.transform.position = new Vector3(0f, 20f, -40f);
            Camera.main.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -20f, 40f));
            ActorBuilding barracks = _level.Building("barracks");
            ActorHuman[] dead = DieInTheWardAndAreCarriedToTheCemetery("nurse_t1", "doctor_t1");
            HUDGraveyardBurialView burial = OpenBurialView();
            _out.WriteLine("cards: " + string.Join(", ", System.Linq.Enumerable.Select(burial.Cards, c => ((HUDBurialCard)c).Human.ToStringShort())));
            // The cards are sorted by each human's index in the dead array, so the order they were
            // spawned in does not matter. A card for a human outside the array gets index -1 and
            // sorts first, breaking the equality.
            Assert.Equal(dead, System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(burial.Cards, c => ((HUDBurialCard)c).Human), h => Array.IndexOf(dead, h)));

            // No soldier in the barracks: the salvo button stays off and holding the action fires nothing.
            UnityEngine.UI.Button salvo = PlayerLoop.GetField<UnityEngine.UI.Button>(burial, "salvoButton");
            // The soldier is created outside any building, so the barracks is empty and the salvo
            // button stays off.
            ActorHuman soldier = _level.Human.Actors.CreateActor("soldier_t1", "John", "Smith", null, "");
            ActorSideDataWeapon weapon = soldier.GetSideData<ActorSideDataWeapon>();
            PlayerLoop.Frame();
            Assert.False(salvo.interactable);
            burial.TryInvokeInput(HUDViewBase.INPT_Action_Hold, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            Assert.False(weapon.IsShooting);

            // Entering the barracks as a worker is what switches the salvo button on, one frame
            // later.
            barracks.Holder.ActorEnter(soldier, SlotType.Worker);
            PlayerLoop.Frame();
            Assert.True(salvo.interactable);
            burial.TryInvokeInput(HUDViewBase.INPT_Action_Hold, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            ParticleSystem flash = weapon.Weapon.GetComponentInChildren<ParticleSystem>(true);
            _out.WriteLine("salvo: soldier shooting " + weapon.IsShooting + ", muzzle flash playing " + flash.isPlaying);
            Assert.True(weapon.IsShooting);
            Assert.True(flash.isPlaying);
        }

        [Fact]
        public void A_salvo_asked_for_in_a_level_without_barracks_fires_nothing_and_the_workers_tick_goes_on()
        {
            // There is no assertion: the test passes as long as neither the request nor the
            // following workers tick throws.
            WorkerActorsManager.RequestSalvoOfHonor();   // as the burial view's salvo button asks
            _level.Human.Workers.Tick();
        }
    }
}
