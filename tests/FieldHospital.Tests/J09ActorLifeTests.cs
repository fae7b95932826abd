/*
 * Builds a small level and checks that actors live, die and go back to their pools. J09World.Start
 * resets the player loop and the players. It registers actor presets and an ActorGenerator, pooled
 * prefabs for humans, the ambulance and the dead body, and a DraftPointQuestsManager. It then adds
 * human player 0 and places the three buildings the workers manager needs. Each test gets a fresh
 * world from Start and resets the loop and players in Dispose. Time moves only through
 * PlayerLoop.Run and RunSeconds, and the tests check creation, state ticking, death, disposal to
 * the pool, vehicle drivers, trait filtering and animation seeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // The level's pieces as GameManager.InitializeLevel and the scene's pools build them.
    internal static class J09World
    {
        public static PlayerHuman Start()
        {
            // Clears what an earlier test left in the loop and the player list; logging is turned
            // on so the tests' Debug.Log lines show.
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            Debug.unityLogger.logEnabled = true;
            foreach (string preset in new[] { "british_doctor", "british_nurse", "british_medic", "british_engineer", "british_infantry", "scottish_infantry", "german_infantry" })
            {
                Preset(preset);
            }
            // The generator's private presets field is filled from presetList, so every preset
            // must be added before this line.
            ActorGenerator generator = ScriptableObject.CreateInstance<ActorGenerator>();
            PlayerLoop.SetField(generator, "presets", presetList.ToArray());
            PlayerLoop.RegisterAsset("ActorGenerator", generator);
            foreach (string pool in new[] { "Doctor_A", "Doctor_B", "Nurse_A", "Nurse_B", "Medic_A", "Medic_B", "Engineer_A", "Soldier_A", "Soldier_B" })
            {
                HumanPrefab(pool);
            }
            VehiclePrefab("Ambulance");
            // Like the other prefabs it is inactive; its child "Model" carries the Animator a dead
            // actor's replacement model uses.
            GameObject dead = new GameObject("DeadBody");
            dead.SetActive(false);
            new GameObject("Model").AddComponent<Animator>().transform.SetParent(dead.transform);
            ObjectPool.RegisterPrefab("DeadBody", dead);   // the shipped ActorModelsContainer's dead model
            new GameObject("DraftPointQuestsManager").AddComponent<DraftPointQuestsManager>();
            // Player 0, the index the tests' container calls go through.
            PlayerHuman player = new GameObject("Human").AddComponent<PlayerHuman>();
            player.Initialize("Human", 0, Color.white);
            PlayersManager.AddPlayer(player);
            // Every level has a pharmacy, an engineering depot and the staff lodging: the workers manager looks them up each tick.
            J11Scene.Place(J11Scene.Building("StaffLodging", "staff_lodging", BehaviourType.RestingPlaceLoop, new Vector3(-20, 0, 60), 4, sceneID: 92));
            J11Scene.Place(J11Scene.Building("Pharmacy", "pharmacy", BehaviourType.ProductionBuilding, new Vector3(0, 0, 60), sceneID: 90));
            J11Scene.Place(J11Scene.Building("Depot", "engineering_depot", BehaviourType.ProductionBuilding, new Vector3(20, 0, 60), sceneID: 91));
            return player;
        }

        /// <summary>
        /// Static, so it outlives each test; Preset removes null entries and any earlier preset of
        /// the same name, so repeated Start calls keep one preset per name.
        /// </summary>
        private static readonly List<ActorPreset> presetList = new List<ActorPreset>();

        private static void Preset(string name)
        {
            ActorPreset preset = ScriptableObject.CreateInstance<ActorPreset>();
            preset.name = name;
            // Ages run from 20 to 40; names and surnames come only from these two-element arrays,
            // which the trait test relies on when it checks the surname.
            PlayerLoop.SetField(preset, "ageRange", new Vector2Int(20, 40));
            PlayerLoop.SetField(preset, "icons", new[] { Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero) });
            PlayerLoop.SetField(preset, "availableNames", new[] { "John", "Arthur" });
            PlayerLoop.SetField(preset, "availableSurnames", new[] { "Smith", "Brown" });
            presetList.RemoveAll(p => p == null || p.name == name);
            presetList.Add(preset);
        }

        // A vehicle prefab: the vehicle actor, its holder and the driver's seat.
        public static void VehiclePrefab(string pool)
        {
            GameObject go = new GameObject(pool);
            go.SetActive(false);
            go.AddComponent<BoxCollider>();
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<ActorHolder>();
            GameObject seat = new GameObject("DriverSeat");
            seat.transform.SetParent(go.transform);
            HolderSlot slot = seat.AddComponent<HolderSlot>();
            // One Worker place is what CreateVehicle fills with the driver.
            PlayerLoop.SetField(slot, "type", SlotType.Worker);
            PlayerLoop.SetField(slot, "maxCap", 1);
            go.AddComponent<ActorVehicle>();
            ObjectPool.RegisterPrefab(pool, go);
        }

        public static GameObject HumanPrefab(string pool)
        {
            // The human prefab comes from the host program and is registered under the pool name
            // it was built for.
            GameObject go = FieldHospitalHost.Program.UnitPrefab(pool);
            ObjectPool.RegisterPrefab(pool, go);
            return go;
        }
    }

    // J09 Actor life: PlayerActorsContainer creates actors from the pool, their states tick, they die and are disposed.
    public class J09ActorLifeTests : IDisposable
    {
        private readonly PlayerHuman player;

        public J09ActorLifeTests()
        {
            // Every test starts from a newly built world and its own player.
            player = J09World.Start();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        [Fact]
        public void CreateActor_builds_actors_that_tick_die_and_return_to_the_pool()
        {
            // An explicit job with null name arguments; the nurse below is fully random.
            ActorHuman doctor = player.Actors.CreateActor("doctor_t1", null, null, null, "");
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            Assert.NotNull(doctor);
            Assert.NotNull(nurse);
            Debug.Log("[J09] " + doctor.FirstName + " " + doctor.LastName + " " + doctor.Job + " hp " + doctor.Health);
            Debug.Log("[J09] " + nurse.FirstName + " " + nurse.LastName + " " + nurse.Job + " hp " + nurse.Health);
            Assert.Contains(doctor, player.Actors.GetAllActors());
            // Morale is set to 500 and read back so that the drop caused by the doctor's death can
            // be measured.
            player.Metadata["globalMorale"] = 500;
            int morale = player.Metadata["globalMorale"];
            Debug.Log("[J09] doctor traits " + string.Join(",", doctor.Traits.Select(t => t.ID)) + ", nurse traits " + string.Join(",", nurse.Traits.Select(t => t.ID)));
            // The injury and the stat change together must bring health to 0 within the ten
            // simulated seconds.
            doctor.AddState("physical_3");
            doctor.ChangeStat(0, 40, true);
            // At most ten one-second steps, stopping as soon as the doctor's health reaches 0.
            for (int s = 0; s < 10 && doctor.Health > 0; s++)
            {
                PlayerLoop.RunSeconds(1f);
                Debug.Log("[J09] t=" + s + " doctor hp " + doctor.Health + " states " + string.Join(",", doctor.States.Select(x => x.StateID)) + " nurse hp " + nurse.Health);
            }
            Debug.Log("[J09] morale " + morale + " -> " + player.Metadata["globalMorale"]);
            Assert.Equal(0, doctor.Health);
            Assert.True(doctor.HasState("cadaver"));
            Assert.True(player.Metadata["globalMorale"] < morale);
            // The nurse had no state added, so she must stay at full health while the doctor dies.
            Assert.Equal(nurse.HealthMax, nurse.Health);
            // After disposal the actor must be out of the container, inactive and no longer taken
            // from its pool.
            doctor.DisposeActor();
            Assert.DoesNotContain(doctor, player.Actors.GetAllActors());
            Assert.False(doctor.gameObject.activeSelf);
            Assert.False(doctor.Poolable.Taken);
            // Another second runs after disposal, so the loop ticks with the disposed actor
            // present.
            PlayerLoop.RunSeconds(1f);
        }

        [Fact]
        public void CreateVehicle_seats_its_driver_and_an_unknown_vehicle_is_refused()
        {
            ActorVehicle ambulance = player.Actors.CreateVehicle("ambulance_t1", "medic_t1");
            // "tank" is not a vehicle the container knows, so CreateVehicle must return null.
            ActorVehicle tank = player.Actors.CreateVehicle("tank", "soldier_t1");
            // One second runs before the driver is read from the ambulance's holder.
            PlayerLoop.RunSeconds(1f);
            ActorHuman driver = ambulance.Holder.GetRandomActorInside();
            Debug.Log("[J09] ambulance " + ambulance.Job + " driver " + driver?.Job + " " + driver?.FirstName + " in " + driver?.ContainingSlot?.name + ", tank " + (tank == null ? "null" : tank.name));
            Assert.Null(tank);
            Assert.NotNull(driver);
            // The driver must have the job named by the second argument, "medic_t1".
            Assert.True(driver.IsJob("medic"));
            Assert.Contains(ambulance, player.Actors.GetAllActors());
            Assert.Contains(driver, player.Actors.GetAllActors());
        }

        [Fact]
        public void Starvation_has_its_own_effect_and_slows_medics_more_than_hunger()
        {
            ActorHuman hungry = player.Actors.CreateRandomActor("medic_t1");
            ActorHuman starving = player.Actors.CreateRandomActor("medic_t1");
            hungry.AddState("hunger");
            starving.AddState("starvation");
            // Speeds are read right after the states are added, with no ticking in between.
            float hungrySpeed = hungry.GetComponent<NavMeshAgent>().speed;
            float starvingSpeed = starving.GetComponent<NavMeshAgent>().speed;
            Debug.Log("[J09] hungry medic speed " + hungrySpeed + ", starving medic speed " + starvingSpeed);
            Assert.IsType<ActorStateStarvation>(starving.GetState("starvation"));
            Assert.True(starving.HasStateOfType("starvation"));
            // The two speeds must stand in the ratio of the data fields to three decimals; for
            // example, values of 0.5 for starvation and 0.8 for hunger would need starvingSpeed /
            // hungrySpeed to be 0.625.
            Assert.Equal(GameData.Etc.starvation_data.medic_move_speed_float / GameData.Etc.hunger_data.medic_move_speed_float, starvingSpeed / hungrySpeed, 3);
        }

        [Fact]
        public void A_removed_injury_effect_returns_to_the_pool_it_is_taken_from()
        {
            ActorHuman first = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman second = player.Actors.CreateRandomActor("soldier_t1");
            first.AddState("physical_1");
            ActorStateEffect effect = first.GetState("physical_1");
            // Removing the effect returns its instance, so the next injury added to any actor
            // reuses it even under another state ID.
            first.RemoveState("physical_1");
            second.AddState("chemical_2");
            Assert.Same(effect, second.GetState("chemical_2"));
            Assert.IsType<ActorStateInjury>(effect);
        }

        [Fact]
        public void An_actor_marked_to_be_disposed_is_disposed_by_its_container()
        {
            ActorHuman body = player.Actors.CreateRandomActor("soldier_t1");
            ActorHuman other = player.Actors.CreateRandomActor("soldier_t1");
            // The state is added with 2; the four seconds run below must be enough for the
            // container to dispose the marked body.
            body.AddState("postCombatDecompose", 2);
            PlayerLoop.RunSeconds(4f);
            Debug.Log("[J09] body active " + body.gameObject.activeSelf + " in container " + player.Actors.GetAllActors().Contains(body) + ", other hp " + other.Health);
            Assert.DoesNotContain(body, player.Actors.GetAllActors());
            Assert.False(body.Poolable.Taken);
            Assert.Contains(other, player.Actors.GetAllActors());
            // The freed poolable must be the one its pool hands out next.
            Assert.Same(body.Poolable, ObjectPool.GetFromPool(body.Poolable.PoolName));
        }

        [Fact]
        public void A_worker_dying_in_a_building_gets_the_dead_model_and_leaves_it_when_disposed()
        {
            // A rehab_tent with no behaviour, placed away from the buildings that Start places.
            ActorBuilding ward = J11Scene.Place(J11Scene.Building("Ward", "rehab_tent", BehaviourType.Null, new Vector3(10, 0, 0)));
            ActorHuman engineer = player.Actors.CreateRandomActor("engineer_t1");
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            // Both work here, so the workers manager leaves them in it.
            engineer.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            nurse.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            // Two frames run before the workers enter, and two more after, so the workers manager
            // settles before the engineer is wounded.
            PlayerLoop.Run(2);
            Assert.True(ward.Holder.ActorEnter(engineer, SlotType.Worker));
            Assert.True(ward.Holder.ActorEnter(nurse, SlotType.Worker));
            PlayerLoop.Run(2);
            Debug.Log("[J09] engineer in " + engineer.ContainingSlot?.name + " behaviour " + engineer.CurrentBehaviour?.Type);
            engineer.AddState("physical_2");
            Debug.Log("[J09] engineer wounded: in " + engineer.ContainingSlot?.name + " behaviour " + engineer.CurrentBehaviour?.Type);
            // The wound and the stat change bring the engineer to death inside the building within
            // two seconds.
            engineer.ChangeStat(0, 10, true);
            PlayerLoop.RunSeconds(2f);
            Debug.Log("[J09] engineer hp " + engineer.Health + " cadaver " + engineer.HasState("cadaver") + " model " + engineer.ReplacementModel?.PoolName + " in " + engineer.ContainingSlot?.name);
            Assert.True(engineer.HasState("cadaver"));
            // The dead body keeps its slot but shows the "DeadBody" model registered in Start.
            Assert.Equal("DeadBody", engineer.ReplacementModel.PoolName);
            Assert.True(ward.Holder.IsActorInside(engineer));

            // Killing with true disposes: the engineer must leave the ward, lose the replacement
            // model and go back to the pool, while the nurse stays inside.
            engineer.KillActor(true);
            Debug.Log("[J09] after disposal: in ward " + ward.Holder.IsActorInside(engineer) + ", model " + engineer.HasReplacedModel + ", taken " + engineer.Poolable.Taken + ", nurse in ward " + ward.Holder.IsActorInside(nurse));
            Assert.False(ward.Holder.IsActorInside(engineer));
            Assert.False(engineer.HasReplacedModel);
            Assert.False(engineer.Poolable.Taken);
            Assert.True(ward.Holder.IsActorInside(nurse));
        }

        [Fact]
        public void CreateActor_keeps_the_given_traits_that_fit_the_job_and_each_other()
        {
            // Of five IDs only steady_hands and tireless are kept, in the order given. shaky_hands
            // is dropped with steady_hands present. team_player is dropped for the doctor although
            // the nurse keeps it, and no_such_trait names no trait.
            ActorHuman doctor = player.Actors.CreateActor("doctor_t1", "Ada", null, null, "", traitIDs: new List<string> { "steady_hands", "shaky_hands", "team_player", "tireless", "no_such_trait" });
            ActorHuman nurse = player.Actors.CreateActor("nurse_t1", null, null, null, "", traitIDs: new List<string> { "team_player", "steady_hands" });
            Debug.Log("[J09] " + doctor.FirstName + " " + doctor.LastName + ": " + string.Join(",", doctor.Traits.Select(t => t.ID)) + "; " + nurse.FirstName + ": " + string.Join(",", nurse.Traits.Select(t => t.ID)));
            Assert.Equal("Ada", doctor.FirstName);
            // A null surname is drawn from the preset's surnames.
            Assert.Contains(doctor.LastName, new[] { "Smith", "Brown" });
            Assert.Equal(new[] { "steady_hands", "tireless" }, doctor.Traits.Select(t => t.ID).ToArray());
            Assert.Equal(new[] { "team_player" }, nurse.Traits.Select(t => t.ID).ToArray());
        }

        [Fact]
        public void A_living_actor_reseeds_both_animation_seeds_every_ten_seconds()
        {
            // A camera tagged MainCamera 15 units behind the origin, where the soldier is warped.
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.transform.position = new Vector3(0, 2, -15);
            camera.AddComponent<Camera>();
            ActorHuman soldier = player.Actors.CreateRandomActor("soldier_t1");
            soldier.Warp(Vector3.zero);
            var seen = new HashSet<string>();
            // Twelve samples 10.5 seconds apart cover 126 seconds, so each gap spans more than one
            // ten-second reseed.
            for (int i = 0; i < 12; i++)
            {
                PlayerLoop.RunSeconds(10.5f);
                seen.Add(soldier.Animator.GetInteger("Seed") + "/" + soldier.Animator.GetInteger("Seed2"));
            }
            Debug.Log("[J09] seed pairs seen: " + string.Join(" ", seen));
            // Some sample must have Seed2 at 1 and some must have Seed at 1, so both seeds are
            // shown to change.
            Assert.Contains(seen, p => p.EndsWith("/1"));
            Assert.Contains(seen, p => p.StartsWith("1/"));
        }
    }
}
