/*
 * Disabled soldiers, scared birds and village civilians are tested. Most tests build a fresh
 * J12Level, create the buildings they need and dispose the level afterwards. The village tests
 * instead host the J03 chapter and use its own buildings and civilians. One test checks that the
 * camp is built as soon as disabled soldiers exist, and that they end up inside it. Other tests
 * check that birds near an explosion flee and return, that civilians walk between spots and sleep
 * at the given hours, and that initialization is refused without spots or civilians.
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
    // J15: civilians between their spots, the disabled sent to the refugee camps, animals fleeing.
    public class J15CiviliansDisabledAnimalsTests : IDisposable
    {
        /// <summary>
        /// The field initializer gives every test its own level, and Dispose tears it down.
        /// </summary>
        private readonly J12Level level = new J12Level();
        private readonly ITestOutputHelper output;
        public J15CiviliansDisabledAnimalsTests(ITestOutputHelper output) { this.output = output; }
        public void Dispose() => level.Dispose();

        [Fact]
        public void Disabled_soldiers_raise_the_refugee_camp_and_are_sent_to_it()
        {
            ActorBuilding lodging = level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding camp = level.Building("refugee_camp_A", 6, new Vector3(20f, 0f, 20f), BehaviourType.Null, 4, requiresConstruction: true);
            // Times are given as hhmm, so sleep lasts from 22:00 to 06:00.
            level.Human.Civilians.InitializeSleepingData(2200, 600);
            // The village panics while a civilian shelters in the lodging, no village spot: the player's tick goes on.
            ActorHuman sheltering = level.Human.Actors.CreateRandomActor("civilian_male_t1");
            // ActorEnter reports whether the actor got a slot, and the test requires that it did.
            Assert.True(lodging.Holder.ActorEnter(sheltering, SlotType.Worker));
            level.Human.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Panic);
            Assert.False(camp.IsBuilt);
            var disabled = new List<ActorHuman>();
            for (int i = 0; i < 2; i++)
            {
                ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier");
                soldier.transform.position = new Vector3(3f * i, 0f, 0f);
                soldier.AddState("disability");
                disabled.Add(soldier);
            }
            output.WriteLine($"camp built {camp.IsBuilt} tier {camp.GetRoom().UpgradeTier}, cripples {new List<ActorHuman>(level.Human.Disabled.Container).Count}");
            // No time has run since the soldiers were made disabled, so the camp must be built at
            // once, without any loop steps.
            Assert.True(camp.IsBuilt);
            PlayerLoop.RunSeconds(20f);
            foreach (var d in disabled) output.WriteLine($"{d.name} in {d.ActorContaining?.name} behaviour {d.CurrentBehaviour?.Type} at {d.transform.position}");
            // After 20 s every disabled soldier must be inside the camp.
            Assert.All(disabled, d => Assert.Same(camp, d.ActorContaining));
        }

        private static FieldHospital.Animals.Bird Bird(Vector3 position)
        {
            GameObject go = new GameObject("Bird");
            // Keeping the object inactive delays Unity's Awake and OnEnable until all fields are
            // set. The bird therefore starts with its renderer, filter, speed and scare time in
            // place.
            go.SetActive(false);
            go.transform.position = position;
            var bird = go.AddComponent<FieldHospital.Animals.Bird>();
            bird.rend = go.AddComponent<MeshRenderer>();
            bird.filter = go.AddComponent<MeshFilter>();
            bird.ScareMinimumTime = 3f;
            bird.speed = 4f;
            go.SetActive(true);
            return bird;
        }

        [Fact]
        public void Birds_near_an_explosion_fly_off_and_come_back_while_far_ones_stay()
        {
            // The blast is at the origin with radius 10. The bird at 2 m is inside that radius and
            // the bird at 50 m is outside it.
            var near = Bird(new Vector3(2f, 0f, 0f));
            var far = Bird(new Vector3(50f, 0f, 0f));
            PlayerLoop.Frame();
            GameObject blast = new GameObject("Explosion");
            blast.SetActive(false);
            blast.AddComponent<FieldHospital.Animals.AnimalScareExample>().radius = 10f;
            // The radius is set before the object is enabled, so the enable-time scare uses 10
            // rather than the default.
            blast.SetActive(true);   // an explosion's object enabling scares the animals around it
            PlayerLoop.RunSeconds(2f);
            output.WriteLine($"after 2 s: near bird at {near.transform.position} state {near.animationState}, far bird at {far.transform.position}");
            // Within 2 s the near bird must be more than 2 m from its start point, while the far
            // bird must not have moved at all.
            Assert.True(Vector3.Distance(near.transform.position, near.startPoint) > 2f);
            Assert.Equal(far.startPoint, far.transform.position);
            PlayerLoop.RunSeconds(30f);
            output.WriteLine($"after 32 s: near bird at {near.transform.position} state {near.animationState}");
            // By 32 s in total the near bird must be back exactly at its start point.
            Assert.Equal(near.startPoint, near.transform.position);
        }

        // The host's first chapter, with its house and meeting place joined by a path: its graph starts the village.
        [Fact]
        public void A_fresh_chapter_spawns_its_civilians_at_the_village_spots_and_they_walk_between_them()
        {
            J03Level.Host();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var spots = new List<Actor> { human.Actors.FindBuilding("civilian_house"), human.Actors.FindBuilding("meeting_spot") };
            var civilians = new List<ActorHuman>();
            human.Actors.GetAllActorsWithJob("civilian", ref civilians);
            // The chapter spawns six civilians, each inside one of the two spots.
            Assert.Equal(6, civilians.Count);
            Assert.All(civilians, c => Assert.Contains(c.ActorContaining, spots));
            // This snapshot is taken by index so the walker's starting spot can be compared after
            // it moves.
            List<Actor> at = civilians.ConvertAll(c => c.ActorContaining);
            GameSpeedManager.TimePreset = GameSpeedManager.Preset.FASTEST;
            ActorHuman walker = null;
            // Frames run until some civilian takes the spline behaviour that leaves one holder and
            // enters another, with a limit of 180 frames.
            for (int minute = 0; minute < 180 && walker == null; minute++)
            {
                PlayerLoop.Frame(1f / 3f);
                walker = civilians.Find(c => c.CurrentBehaviour != null && c.CurrentBehaviour.Type == BehaviourType.LeaveEnterHolderSplines);
            }
            output.WriteLine($"{DayTimeController.Hour}:{DayTimeController.Minutes} " + string.Join("; ", civilians.ConvertAll(c => $"{c.name} in {c.ActorContaining?.name} {c.CurrentBehaviour?.Type}")));
            Assert.NotNull(walker);
            PlayerLoop.Run(30, 1f / 3f);
            output.WriteLine($"{walker.name} in {walker.ActorContaining?.name} at {walker.transform.position}");
            Assert.Contains(walker.ActorContaining, spots);
            // The walker must arrive at a spot different from the one it started in.
            Assert.NotSame(at[civilians.IndexOf(walker)], walker.ActorContaining);
        }

        // Sleep hours come as hhmm: from half past nine at night the village's civilians, as each wait ends, sleep till morning.
        [Fact]
        public void Civilians_sleep_from_a_sleep_hour_given_with_minutes()
        {
            J03Level.Host();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // 2130 means 21:30 and 600 means 06:00. The clock is forced to 21:45, after the sleep
            // hour.
            human.Civilians.InitializeSleepingData(2130, 600);
            DayTimeController.ForceHour(21, 45);
            var civilians = new List<ActorHuman>();
            human.Actors.GetAllActorsWithJob("civilian", ref civilians);
            // Three frames make a game minute here, so 390 frames are 130 minutes: from 21:45 to
            // 23:55.
            PlayerLoop.Run(130 * 3, 1f / 3f);   // past each one's wait (at most two hours), to 23:55
            output.WriteLine($"{DayTimeController.Hour}:{DayTimeController.Minutes} " + string.Join("; ", civilians.ConvertAll(c => $"{c.name} in {c.ActorContaining?.name} {c.CurrentBehaviour?.Type} {(c.CurrentBehaviour as AIBehaviourWaitForTime)?.WaitTimeInMinutes}")));
            // Each waits out the night, till six.
            Assert.All(civilians, c => Assert.True((c.CurrentBehaviour as AIBehaviourWaitForTime)?.WaitTimeInMinutes > 6 * 60));
        }

        [Fact]
        public void Civilians_spawn_at_home_and_move_to_the_meeting_spot()
        {
            level.Human.Civilians.InitializeCivilians(3, 50f, 0f);   // no spots in the level yet: refused
            Assert.False(level.Human.Civilians.AlreadyInitialized);

            // Only the building and meeting spot categories make these buildings into civilian
            // spots.
            ActorBuilding house = level.Building("civilian_house", 7, new Vector3(-30f, 0f, -30f), BehaviourType.Null, 2, SlotType.Idle, civilianSpot: CivilianPathSpot.Category.building);
            ActorBuilding square = level.Building("meeting_spot", 8, new Vector3(30f, 0f, -30f), BehaviourType.Null, 2, SlotType.Idle, civilianSpot: CivilianPathSpot.Category.meetingSpot);
            level.Human.Civilians.InitializeMeetingData(50, 30, 60);
            level.Human.Civilians.InitializeCivilians(0, 50f, 0f);   // no civilians asked for: refused
            Assert.False(level.Human.Civilians.AlreadyInitialized);
            level.Human.Civilians.InitializeCivilians(3, 100f, 0f);   // all spawn at home, none idle
            PlayerLoop.RunSeconds(1f);
            var civilians = new List<ActorHuman>();
            level.Human.Actors.GetAllActorsWithJob("civilian", ref civilians);
            foreach (var c in civilians) output.WriteLine($"{c.name} in {c.ActorContaining?.name} behaviour {c.CurrentBehaviour?.Type}");
            Assert.Equal(3, civilians.Count);
            Assert.All(civilians, c => Assert.Same(house, c.ActorContaining));
            // Right after spawning, each civilian is waiting out its time at home.
            Assert.All(civilians, c => Assert.Equal(BehaviourType.WaitForTime, c.CurrentBehaviour.Type));

            // Sent out from anywhere, a civilian goes to the meeting spot first.
            ActorHuman mover = civilians[0];
            ActorBuilding other = square;
            // The civilian's current wait is cleared first, so MoveToFromAnyPlace starts from an
            // actor with no behaviour.
            mover.ClearAndDisposeBehaviour();
            level.Human.Civilians.MoveToFromAnyPlace(mover);
            PlayerLoop.RunSeconds(40f);
            output.WriteLine($"{mover.name} moved to {mover.ActorContaining?.name}");
            Assert.Same(other, mover.ActorContaining);
        }
    }
}
