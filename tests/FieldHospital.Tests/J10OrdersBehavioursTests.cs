/*
 * Tests drive player orders from creation to the end of the behaviour, using the player that
 * J09World.Start returns. Each test makes actors through player.Actors and orders them through
 * player.Orders.CreateBehaviour. It then advances the game with PlayerLoop and asserts where the
 * actors ended, whether they are idle and whether the behaviour is still active or pooled. A
 * J11Log records console output for the test's lifetime, so every test can also fail on a logged
 * error. Dispose restores the console, resets the loop and flushes the players, so each test
 * starts from an empty world.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J10 Orders and behaviours: PlayerOrdersManager.CreateBehaviour → AIBehaviourFactory → the behaviour's Parts run to the end.
    public class J10OrdersBehavioursTests : IDisposable
    {
        private readonly PlayerHuman player;
        /// <summary>
        /// Field initializers run before the constructor body, so the capture is already in place
        /// when J09World.Start prints anything.
        /// </summary>
        private readonly J11Log log = new J11Log();

        public J10OrdersBehavioursTests()
        {
            player = J09World.Start();
        }

        /// <summary>
        /// The log is disposed first so the console is back on its own writers before the reset and
        /// flush print or throw.
        /// </summary>
        public void Dispose()
        {
            log.Dispose();
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        /// <summary>
        /// The body compiles only because BehaviourParam has an implicit conversion from Vector3; P
        /// just lets the parameter lists be written as plain vectors.
        /// </summary>
        private static AIBehaviour.BehaviourParam P(Vector3 v) => v;

        /// <summary>
        /// Checks done before every step, so it runs at most `seconds` one-second steps and stops
        /// as soon as done is true. With seconds 20 and done true after the 7th step, it makes 7
        /// RunSeconds calls and logs t=1 to t=7. It never asserts, so each caller asserts
        /// afterwards.
        /// </summary>
        private void RunUntil(Func<bool> done, int seconds, Func<string> status)
        {
            for (int s = 0; s < seconds && !done(); s++)
            {
                PlayerLoop.RunSeconds(1f);
                Debug.Log("[J10] t=" + (s + 1) + " " + status());
            }
        }

        [Fact]
        public void Ordered_behaviours_run_their_parts_to_the_end_and_leave_the_actors_idle()
        {
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman other = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman third = player.Actors.CreateRandomActor("soldier_t1");
            soldier.Warp(Vector3.zero);
            other.Warp(new Vector3(0, 0, 5));
            third.Warp(new Vector3(0, 0, -5));

            // The list overload takes the actors, two empty lists, a null and the parameters; the
            // two points are visited in order, so the soldier is expected to end near the second
            // one, (10,0,10).
            AIBehaviour move = player.Orders.CreateBehaviour(BehaviourType.MoveTo, new List<Actor> { soldier }, new List<Actor>(), new List<Actor>(), null,
                new List<AIBehaviour.BehaviourParam> { P(new Vector3(10, 0, 0)), P(new Vector3(10, 0, 10)) });
            // The cast relies on the factory returning the concrete wait type. WaitTimeInMinutes
            // is set before any loop step runs, so the wait uses 3 minutes from its start.
            AIBehaviourWaitForTime wait = (AIBehaviourWaitForTime)player.Orders.CreateBehaviour(BehaviourType.WaitForTime, other);
            wait.WaitTimeInMinutes = 3;
            AIBehaviour lerp = player.Orders.CreateBehaviour(BehaviourType.LerpTo, third, null, null, null, P(new Vector3(2, 0, -5)));
            // The third actor already runs the LerpTo made on the line before, so a second order
            // for it returns null and leaves the first one current, as the asserts check.
            AIBehaviour refused = player.Orders.CreateBehaviour(BehaviourType.LerpTo, third);
            Assert.NotNull(move);
            Assert.Null(refused);
            Assert.Equal(BehaviourType.LerpTo, third.CurrentBehaviour.Type);

            // The moving soldier gets a 2-unit tolerance against its last waypoint, the lerping
            // actor only 0.5, because the lerp is expected to land on its point.
            RunUntil(() => soldier.IsIdle && other.IsIdle && third.IsIdle, 20,
                () => "soldier " + soldier.transform.position + " " + soldier.CurrentBehaviour?.Type + ", other " + other.CurrentBehaviour?.Type + " waited " + wait.TimeWaited + ", third " + third.transform.position + " " + third.CurrentBehaviour?.Type);

            Assert.True(soldier.IsIdle && other.IsIdle && third.IsIdle);
            Assert.True(Vector3.Distance(soldier.transform.position, new Vector3(10, 0, 10)) < 2f);
            Assert.True(Vector3.Distance(third.transform.position, new Vector3(2, 0, -5)) < 0.5f);
            Assert.False(log.HasErrors, log.Text);
        }

        [Fact]
        public void A_behaviour_ends_when_its_target_dies_and_its_actor_goes_back_to_idle()
        {
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            ActorHuman patient = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman bystander = player.Actors.CreateRandomActor("soldier_t1");
            // The argument order is actor, target, side target: the nurse runs the wait, the
            // patient is its target and the bystander a side target.
            AIBehaviourWaitForTime watch = (AIBehaviourWaitForTime)player.Orders.CreateBehaviour(BehaviourType.WaitForTime, nurse, patient, bystander);
            watch.WaitTimeInMinutes = 100;
            PlayerLoop.RunSeconds(2f);
            // Two seconds in, the target's CurrentBehaviour is the same instance as the nurse's,
            // so a behaviour is shared by all of its actors.
            Assert.Same(watch, patient.CurrentBehaviour);

            // KillActor ends the behaviour at once: the asserts that follow run without another
            // loop step.
            patient.KillActor();
            Debug.Log("[J10] after the patient died: nurse idle " + nurse.IsIdle + ", patient idle " + patient.IsIdle + ", watch active " + watch.Active);
            Assert.True(nurse.IsIdle);
            Assert.True(patient.IsIdle);
            Assert.False(watch.Active);
            PlayerLoop.RunSeconds(1f);
            // The side target needs one more loop step before its CurrentBehaviour is cleared.
            Assert.Null(bystander.CurrentBehaviour);

            // A side target's death ends the behaviour too; so does its own actor's death.
            ActorHuman medic = player.Actors.CreateRandomActor("medic_t1");
            // Escort has the bystander as side target, and post has the medic as side target.
            // Killing the bystander must end escort only, since post's side target, the medic,
            // stays alive.
            ActorHuman guard = player.Actors.CreateRandomActor("soldier_t1");
            AIBehaviourWaitForTime escort = (AIBehaviourWaitForTime)player.Orders.CreateBehaviour(BehaviourType.WaitForTime, medic, null, bystander);
            AIBehaviourWaitForTime post = (AIBehaviourWaitForTime)player.Orders.CreateBehaviour(BehaviourType.WaitForTime, guard, null, medic);
            escort.WaitTimeInMinutes = post.WaitTimeInMinutes = 100;
            bystander.KillActor();
            Assert.False(escort.Active);
            Assert.True(medic.IsIdle);
            Assert.True(post.Active);
            // Killing post's own actor ends it as well and leaves that actor idle.
            guard.KillActor();
            Debug.Log("[J10] side target died: escort active " + escort.Active + "; guard died: post active " + post.Active + ", guard idle " + guard.IsIdle);
            Assert.False(post.Active);
            Assert.True(guard.IsIdle);
            PlayerLoop.RunSeconds(1f);
            Assert.False(log.HasErrors, log.Text);
        }

        /// <summary>
        /// The barracks has three worker slots and no loop of its own, so only the ordered claim
        /// moves the soldier.
        /// </summary>
        [Fact]
        public void ClaimSlotInHolder_walks_in_through_the_door_and_takes_the_given_slot()
        {
            ActorBuilding barracks = J11Scene.Place(J11Scene.Building("Barracks", "barracks", BehaviourType.Null, new Vector3(15, 0, 0), 3));
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            PlayerLoop.Run(2);
            // Slot index 2 sits at local (2,0,0) in the room, so at world (17,0,0) for a building
            // at (15,0,0).
            HolderSlot wanted = barracks.GetRoom().Slots[2];
            AIBehaviour claim = player.Orders.CreateBehaviour(BehaviourType.ClaimSlotInHolder, soldier, null, barracks, wanted);
            Assert.NotNull(claim);
            // The slot is reserved as soon as the order is created, before any loop step.
            Assert.True(wanted.IsReservedBy(soldier));
            RunUntil(() => soldier.IsIdle, 20, () => "soldier " + soldier.transform.position + " " + soldier.CurrentBehaviour?.Type + " part " + soldier.CurrentBehaviour?.CurrentPartName);
            Debug.Log("[J10] soldier in " + soldier.ContainingSlot?.name + ", inside " + barracks.Holder.IsActorInside(soldier));
            Assert.True(soldier.IsIdle);
            Assert.Same(wanted, soldier.ContainingSlot);
            Assert.True(barracks.Holder.IsActorInside(soldier));
            // A second claim for a slot the soldier already holds is refused with null.
            Assert.Null(player.Orders.CreateBehaviour(BehaviourType.ClaimSlotInHolder, soldier, null, barracks, wanted));
            Assert.False(log.HasErrors, log.Text);
        }

        [Fact]
        public void MoveBySpline_follows_the_path_to_its_end()
        {
            GameObject pathGo = new GameObject("Path");
            // The object stays inactive while the parts field is set, so the component's setup on
            // activation already sees the part.
            pathGo.SetActive(false);
            BezierSpline4Point path = pathGo.AddComponent<BezierSpline4Point>();
            // Both tangent points lie on the x axis between start and end, so the curve is the
            // straight segment from x=0 to x=10. A distance of 4 along it therefore ends at
            // (4,0,0), as asserted below.
            PlayerLoop.SetField(path, "parts", new[] { new BezierSpline4Point.BezierPart { start = new Vector4(0, 0, 0, 0), startTangent = new Vector3(3, 0, 0), endTangent = new Vector3(7, 0, 0), end = new Vector4(10, 0, 0, 0) } });
            pathGo.SetActive(true);
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman short_ = player.Actors.CreateRandomActor("soldier_t1");
            soldier.Warp(Vector3.zero);
            short_.Warp(Vector3.zero);
            // The end is a distance along the path; none means the whole path.
            AIBehaviour ride = player.Orders.CreateBehaviour(BehaviourType.MoveBySpline, soldier, null, null, path);
            AIBehaviour part = player.Orders.CreateBehaviour(BehaviourType.MoveBySpline, short_, null, null, path, 4f);
            Assert.NotNull(ride);
            // MoveBySpline with no spline argument is refused with null.
            Assert.Null(player.Orders.CreateBehaviour(BehaviourType.MoveBySpline, player.Actors.CreateRandomActor("soldier_t1")));
            RunUntil(() => soldier.IsIdle && short_.IsIdle, 20, () => "soldier " + soldier.transform.position + " " + soldier.CurrentBehaviour?.Type + ", second " + short_.transform.position + " " + short_.CurrentBehaviour?.Type);
            Assert.True(soldier.IsIdle && short_.IsIdle);
            Assert.True(Vector3.Distance(soldier.transform.position, new Vector3(10, 0, 0)) < 1f);
            Assert.True(Vector3.Distance(short_.transform.position, new Vector3(4, 0, 0)) < 1f);
            Assert.False(log.HasErrors, log.Text);
        }

        [Fact]
        public void LeaveEnterHolder_without_a_holder_takes_the_actor_out_through_the_door()
        {
            ActorBuilding barracks = J11Scene.Place(J11Scene.Building("Barracks", "barracks", BehaviourType.Null, new Vector3(15, 0, 0), 2));
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            PlayerLoop.Run(2);
            // ActorEnter places the soldier inside directly, without walking, so the test starts
            // from an actor already in a slot.
            Assert.True(barracks.Holder.ActorEnter(soldier, SlotType.Worker));
            // With no holder given, the order takes the soldier out of the one it is in. The
            // asserts right after it expect this to happen immediately, with the soldier put at
            // the door.
            AIBehaviour leave = player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldier);
            Debug.Log("[J10] after the order: inside " + barracks.Holder.IsActorInside(soldier) + " at " + soldier.transform.position + " idle " + soldier.IsIdle + " slot " + soldier.ContainingSlot);
            Assert.False(barracks.Holder.IsActorInside(soldier));
            Assert.Null(soldier.ContainingSlot);
            // The door's local (0,0,-3) under a building at (15,0,0) gives the expected (15,0,-3).
            Assert.True(Vector3.Distance(soldier.transform.position, new Vector3(15, 0, -3)) < 0.5f);
            // One more step is needed before the actor reports idle.
            PlayerLoop.Run(1);
            Assert.True(soldier.IsIdle);
            Assert.False(log.HasErrors, log.Text);
        }

        [Fact]
        public void A_finished_behaviour_goes_back_to_the_factory_pool_and_runs_again_from_its_start()
        {
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            soldier.Warp(Vector3.zero);
            AIBehaviour first = player.Orders.CreateBehaviour(BehaviourType.MoveTo, soldier, null, null, null, P(new Vector3(5, 0, 0)));
            RunUntil(() => soldier.IsIdle, 10, () => "soldier " + soldier.transform.position);
            // Two extra steps after idle let the finished behaviour leave AllBehaviours before the
            // check.
            PlayerLoop.Run(2);
            Assert.DoesNotContain(first, player.Orders.AllBehaviours);

            AIBehaviour second = player.Orders.CreateBehaviour(BehaviourType.MoveTo, soldier, null, null, null, P(new Vector3(5, 0, 6)));
            // The factory hands back the same instance, and CurrentPart 0 shows it restarts from
            // its first part with the new target.
            Assert.Same(first, second);
            Assert.Equal(0, second.CurrentPart);
            RunUntil(() => soldier.IsIdle, 10, () => "soldier " + soldier.transform.position);
            Assert.True(Vector3.Distance(soldier.transform.position, new Vector3(5, 0, 6)) < 2f);
        }
    }
}
