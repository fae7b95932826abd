/*
 * Exercises the combat side of the field hospital game: artillery and gas strikes on a trench
 * area, enemy assaults against defensive points, the barracks view and the routing of soldiers
 * back from rehab. J31Artillery builds the scene pieces the cases combine: an artillery controller
 * over one trench area, pooled prefabs, the enemy and dummy players, a front with spawners and
 * covers, and defensive points. Each case gets its human player from J09World.Start in the
 * constructor and is torn down by Dispose. Cases advance simulated time with PlayerLoop.RunSeconds
 * and count outcomes through handlers on Events, which they remove before asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using Melravex.Vegetation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    /// <summary>
    /// Scene builders shared by the combat cases; each one registers pooled prefabs or places
    /// objects and players that later steps and asserts look up by name, id or pool.
    /// </summary>
    internal static class J31Artillery
    {
        /// <summary>
        /// Builds the camera, the two pools the strikes draw from, the vegetation system and one
        /// trench ArtilleryArea, then the controller that fires into it. Both the area and the
        /// controller are configured while their GameObjects are inactive and only then activated,
        /// so Unity defers their Awake and OnEnable until the private fields set through
        /// PlayerLoop.SetField are in place.
        /// </summary>
        public static ArtilleryAttackController Controller(Vector3 areaAt, Vector3 areaSize)
        {
            GameObject cam = new GameObject("MainCamera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            foreach (string pool in new[] { "Explosion", "MAP_Crater" })
            {
                GameObject prefab = new GameObject(pool);
                prefab.SetActive(false);
                ObjectPool.RegisterPrefab(pool, prefab);
            }
            // Artillery_attack_strikes_soldiers_in_the_trenches_makes_craters_and_wounds later
            // reads this system's Instance to count the vegetation queued for hiding.
            new GameObject("Vegetation").AddComponent<VegetationSystem>();
            GameObject areaGo = new GameObject("TrenchArea");
            areaGo.SetActive(false);
            areaGo.transform.position = areaAt;
            BoxCollider box = areaGo.AddComponent<BoxCollider>();
            box.size = areaSize;
            // The area's box is its affected region: with areaAt (100,0,0) and size (20,2,20) it
            // spans x 90..110 and z -10..10.
            ArtilleryArea area = areaGo.AddComponent<ArtilleryArea>();
            // The trenches type matches the type later passed to the artillery and gas attack
            // calls, so those attacks choose this area.
            PlayerLoop.SetField(area, "type", ArtilleryArea.ArtilleryAreaType.trenches);
            PlayerLoop.SetField(area, "affectedArea", box);
            areaGo.SetActive(true);
            GameObject go = new GameObject("Artillery");
            go.SetActive(false);
            // The gas controller shares this object; the gas cases call its static members only
            // after this builder has run.
            go.AddComponent<GasAttackController>();
            ArtilleryAttackController controller = go.AddComponent<ArtilleryAttackController>();
            // A single delay pair is given, so every strike this level fires takes its delay from
            // it.
            PlayerLoop.SetField(controller, "missileDelays", new[] { new Vector2(2, 3) });
            PlayerLoop.SetField(controller, "explosionEffect", "Explosion");
            PlayerLoop.SetField(controller, "impact", go.AddComponent<FMODUnity.StudioEventEmitter>());
            PlayerLoop.SetField(controller, "artilleryAreas", new[] { area });
            go.SetActive(true);
            return controller;
        }

        // The gas point prefab: its fog box and its visual effect.
        public static void GasPointPrefab()
        {
            // Registered under "MAP_GasPoint", the name Taken counts by and the gas strikes take
            // from the pool; its fog box is 50 by 5 by 50.
            GameObject gas = new GameObject("MAP_GasPoint");
            gas.SetActive(false);
            BoxCollider box = gas.AddComponent<BoxCollider>();
            box.size = new Vector3(50, 5, 50);
            GasPointEffect effect = gas.AddComponent<GasPointEffect>();
            effect.effect = gas.AddComponent<UnityEngine.VFX.VisualEffect>();
            GasPoint point = gas.AddComponent<GasPoint>();
            PlayerLoop.SetField(point, "affectedArea", box);
            PlayerLoop.SetField(point, "gasEffect", effect);
            ObjectPool.RegisterPrefab("MAP_GasPoint", gas);
        }

        // The enemy and the dummy players GameManager adds after the human one.
        public static PlayerEnemy OtherPlayers()
        {
            // The enemy gets id 1, the id later cases use to fetch it from PlayersManager.
            PlayerEnemy enemy = new GameObject("Enemy").AddComponent<PlayerEnemy>();
            enemy.Initialize("Enemy", 1, Color.red);
            PlayersManager.AddPlayer(enemy);
            // Called once the enemy is registered with PlayersManager; EnemyController, used by
            // the assault cases, comes from this player.
            enemy.InitializeControllers();
            PlayerDummy dummy = new GameObject("Dummy").AddComponent<PlayerDummy>();
            // The dummy gets id 2, the owner the covers' autoOwner field is set to in Front and in
            // the hosted levels.
            dummy.Initialize("Dummy", 2, Color.gray);
            PlayersManager.AddPlayer(dummy);
            return enemy;
        }

        /// <summary>
        /// Counts pooled objects, inactive ones included, that are marked Taken and whose name
        /// starts with the pool name. A case takes a count, runs time and compares it with a later
        /// count.
        /// </summary>
        public static int Taken(string pool) => UnityEngine.Object.FindObjectsOfType<PoolableObject>(true).Count(p => p.Taken && p.name.StartsWith(pool));

        // The front of a trench level: enemy soldier and rifle prefabs, the trench entry, two spawners and the attackers' covers.
        public static PlayerEnemy Front()
        {
            // Prefabs the assault spawns its attackers from.
            foreach (string pool in new[] { "EnemySoldier_A", "EnemySoldier_B" })
            {
                J09World.HumanPrefab(pool);
            }
            FieldHospitalHost.Program.RiflePrefab();
            // The trench entry lies at z = 20, behind the covers at z = 100 and the spawners 200
            // units out.
            new GameObject("TrenchEntry").AddComponent<POIEntryReference>().transform.position = new Vector3(0, 0, 20);
            PlayerEnemy enemy = OtherPlayers();
            // The spawners sit 200 units north and east, far enough apart that
            // A_level_graph_starts_an_enemy_assault_from_the_spawners_it_links tells them apart by
            // z > 150 or x > 150.
            foreach ((string name, Vector3 at) in new[] { ("SpawnNorth", new Vector3(0, 0, 200)), ("SpawnEast", new Vector3(200, 0, 0)) })
            {
                new GameObject(name).AddComponent<ActorSpawner>().transform.position = at;
            }
            // The attackers' cover building lies between the spawners and the trench entry;
            // autoOwner 2 hands it to the dummy player added by OtherPlayers.
            ActorBuilding cover = J11Scene.Building("Covers", "german_attack_covers", BehaviourType.AttackerCover, new Vector3(0, 0, 100), 4, sceneID: 60);
            PlayerLoop.SetField(cover, "autoOwner", 2);
            J11Scene.Place(cover);
            return enemy;
        }

        // Soldiers carry the wounded off the line: their prefabs hold the one carried, as a stretcher does.
        public static void CarryingSoldierPrefabs()
        {
            // Each soldier prefab gets an ActorHolder and a child Patient slot marked as outside,
            // so a soldier can hold a wounded actor the way a stretcher does.
            foreach (string pool in new[] { "Soldier_A", "Soldier_B" })
            {
                GameObject go = J09World.HumanPrefab(pool);
                go.AddComponent<ActorHolder>();
                HolderSlot carried = new GameObject("CarriedSlot").AddComponent<HolderSlot>();
                carried.transform.SetParent(go.transform);
                PlayerLoop.SetField(carried, "type", SlotType.Patient);
                PlayerLoop.SetField(carried, "isOutside", true);
            }
        }

        // The host's defensive point (poi) of the player, with its nest's defender slots.
        public static ActorBuilding DefensivePoint(Vector3 at, int slots) => J11Scene.Place(FieldHospitalHost.Program.DefensivePoint(null, at, slots, 70, null));
    }

    // J31 Combat: artillery strikes an area, makes craters and wounds; enemy assaults and defence; gas.
    public class J31CombatTests : IDisposable
    {
        /// <summary>
        /// The human player, id 0, that owns the soldiers the cases create.
        /// </summary>
        private readonly PlayerHuman player;

        /// <summary>
        /// xUnit builds a new instance for each case, so every case starts its own world here.
        /// </summary>
        public J31CombatTests()
        {
            player = J09World.Start();
        }

        /// <summary>
        /// Runs after each case: the loop is reset first, then the players are flushed, so the next
        /// case's J09World.Start finds no players left over.
        /// </summary>
        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        [Fact]
        public void Artillery_attack_strikes_soldiers_in_the_trenches_makes_craters_and_wounds()
        {
            // Soldiers a at (95,0,0) and b at (105,0,5) lie inside the area's x 90..110 and z
            // -10..10; outside at (-100,0,0) lies far from it.
            ArtilleryAttackController artillery = J31Artillery.Controller(new Vector3(100, 0, 0), new Vector3(20, 2, 20));
            ActorHuman a = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            ActorHuman b = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            ActorHuman outside = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            a.transform.position = new Vector3(95, 0, 0);
            b.transform.position = new Vector3(105, 0, 5);
            outside.transform.position = new Vector3(-100, 0, 0);
            // Zero here; the carried-off-defender case sets 1 so that one defender is to be
            // struck.
            player.Metadata["needCombatPower"] = 0;
            bool finished = false;
            Action onFinished = () => finished = true;
            // The handler is kept in a local so the same delegate can be removed from the static
            // event afterwards.
            Events.Gameplay.Map.OnArtilleryFinished += onFinished;
            // The artilleryAttack flag on the player's metadata is set within this call, before
            // any time has run.
            artillery.InitializeAtrilleryAttack(ArtilleryArea.ArtilleryAreaType.trenches, 10, 20f, 2, 1, 5f);
            Assert.Equal(1, (int)player.Metadata["artilleryAttack"]);
            // Thirty seconds is long enough here for the barrage to end and raise
            // OnArtilleryFinished.
            PlayerLoop.RunSeconds(30f);
            Events.Gameplay.Map.OnArtilleryFinished -= onFinished;
            foreach (ActorHuman s in new[] { a, b, outside })
            {
                Debug.Log("[J31] soldier at " + s.transform.position + " hp " + s.Health + " states " + string.Join(",", s.States.Select(x => x.StateID)));
            }
            Debug.Log("[J31] craters " + J31Artillery.Taken("MAP_Crater") + " explosions " + J31Artillery.Taken("Explosion") + " finished " + finished);
            Assert.True(finished);
            // At least two impacts must have left a crater.
            Assert.True(J31Artillery.Taken("MAP_Crater") >= 2);
            // Each impact queues its circle of vegetation to hide.
            int hidden = new[] { "objectsToHide", "objectsToHidePending" }.Sum(f => ((System.Collections.IDictionary)typeof(VegetationSystem).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(VegetationSystem.Instance)).Count);
            Assert.Equal(J31Artillery.Taken("MAP_Crater"), hidden);
            // Each soldier in the area must have a state (a wound) or be dead.
            Assert.True(a.States.Count() > 0 || a.Health == 0);
            Assert.True(b.States.Count() > 0 || b.Health == 0);
            // The soldier outside the area must keep full health.
            Assert.Equal(outside.HealthMax, outside.Health);
            // A strike from a cannon the level has no delay or sound for still lands, after the default delay.
            int craters = J31Artillery.Taken("MAP_Crater");
            // A strike raised straight on the event with no target actor; nothing from this
            // level's delay list or impact sound applies to it.
            Events.Gameplay.Map.OnArtilleryStrike.Invoke(new Vector3(50, 0, 50), null, 5, ArtilleryAttackController.StrikeType.strike);
            // After 9 s the strike has not landed yet.
            PlayerLoop.RunSeconds(9f);
            Assert.Equal(craters, J31Artillery.Taken("MAP_Crater"));
            // By 14 s it has landed, making exactly one crater more than the baseline.
            PlayerLoop.RunSeconds(5f);
            Assert.Equal(craters + 1, J31Artillery.Taken("MAP_Crater"));
        }

        [Fact]
        public void An_enemy_assault_on_unmanned_trenches_spawns_attackers_and_the_defence_is_lost_when_its_time_runs_out()
        {
            // Front gives the enemy, the covers and both spawners; no defensive point is placed,
            // so the trenches are unmanned.
            PlayerEnemy enemy = J31Artillery.Front();
            int attacks = 0, complete = 0, lost = 0;
            Action onAttack = () => attacks++, onComplete = () => complete++, onLost = () => lost++;
            Events.Gameplay.Combat.OnAttack += onAttack;
            Events.Gameplay.Combat.OnDefenseComplete += onComplete;
            Events.Gameplay.Combat.OnDefenseLost += onLost;
            // Five attackers with a 0.5 combat time, spread over both spawners; the whole attack
            // is spawned within this call, since the list below is read without running time.
            enemy.EnemyController.InitializeAttack(5, 2, 1, 50, 0.5f, false, new System.Collections.Generic.List<string> { "SpawnNorth", "SpawnEast" });
            // Captured once, right after spawning, so the count covers every actor the assault
            // created, the ones logged with the DummyAttacker param included.
            var attackers = enemy.Actors.GetAllActors().OfType<ActorHuman>().ToList();
            Debug.Log("[J31] attackers " + attackers.Count + " at " + string.Join(" ", attackers.Select(a => a.transform.position)) + " dummies " + attackers.Count(a => a.GetParam("DummyAttacker") > 0));
            // Runs up to 12 steps of 10 s (120 s) and stops after the first step in which either
            // outcome event fired.
            for (int s = 0; s < 12 && complete + lost == 0; s++)
            {
                PlayerLoop.RunSeconds(10f);
                Debug.Log("[J31] t=" + (s * 10) + " " + string.Join(" | ", enemy.Actors.GetAllActors().OfType<ActorHuman>().Select(a => a.CurrentBehaviour?.Type + "/" + a.CurrentBehaviour?.CurrentPartName + " hp " + a.Health)));
            }
            // The handlers are removed before asserting so the static events do not keep counting
            // into later cases.
            Events.Gameplay.Combat.OnAttack -= onAttack;
            Events.Gameplay.Combat.OnDefenseComplete -= onComplete;
            Events.Gameplay.Combat.OnDefenseLost -= onLost;
            Debug.Log("[J31] attacks " + attacks + " complete " + complete + " lost " + lost);
            // Seven human actors are expected right after the call.
            Assert.Equal(7, attackers.Count);
            Assert.Equal(1, attacks);
            Assert.Equal(0, complete);
            // With no one defending, the time runs out and the defence is lost exactly once, never
            // completed.
            Assert.Equal(1, lost);
        }

        // No defensive point on the level: the enemy, whose morale breaks at once, flees and the defence is complete.
        [Fact]
        public void An_enemy_assault_that_breaks_at_once_on_a_level_without_a_defensive_point_completes_the_defence()
        {
            // Same front as the previous case, but with a morale break of 0 the enemy gives up at
            // once.
            PlayerEnemy enemy = J31Artillery.Front();
            int complete = 0;
            Action onComplete = () => complete++;
            Events.Gameplay.Combat.OnDefenseComplete += onComplete;
            // Two attackers from the north spawner only, with no defenders to strike and morale
            // breaking at 0.
            enemy.EnemyController.InitializeAttack(2, 0, 0, 0, 0.5f, false, new List<string> { "SpawnNorth" });
            // One second is enough for the defence to complete.
            PlayerLoop.RunSeconds(1f);
            Events.Gameplay.Combat.OnDefenseComplete -= onComplete;
            Assert.Equal(1, complete);
            // Every enemy human must be fleeing.
            Assert.All(enemy.Actors.GetAllActors().OfType<ActorHuman>(), a => Assert.Equal(BehaviourType.EnemyFlee, a.CurrentBehaviour.Type));
        }
    
        // The host's level with a trench front: its graph starts an assault from the two spawners linked to it, the attackers
        // shared between them.
        [Theory]
        [InlineData(2)]
        [InlineData(1)]
        public void A_level_graph_starts_an_enemy_assault_from_the_spawners_it_links(int spawners)
        {
            // Counts OnAttack raises while the hosted level's graph starts its assault.
            int attacks = 0;
            Events.Gameplay.Combat.OnAttack += () => attacks++;
            // The graph links the "north" value node, and for spawners == 2 also the "east" one,
            // to the assault node's spawners input; the assault node asks for four attackers and
            // starts at once.
            J03Level.Host("Test_Assault", @"{
  ""nodes"": [
    { ""type"": ""FSM.ValueNode"", ""name"": ""north"", ""values"": [ { ""key"": ""spawner"", ""value"": ""SpawnNorth"" } ] },
    { ""type"": ""FSM.ValueNode"", ""name"": ""east"", ""values"": [ { ""key"": ""spawner"", ""value"": ""SpawnEast"" } ] },
    { ""type"": ""FieldHospital.AttackPlayerNode"", ""name"": ""assault"", ""values"": [ { ""key"": ""attackersCount"", ""value"": ""4"" }, { ""key"": ""defendersKilled"", ""value"": ""1"" }, { ""key"": ""moraleBreak"", ""value"": ""50"" }, { ""key"": ""combatTime"", ""value"": ""0.5"" } ] }
  ],
  ""links"": [
    { ""from"": ""north"", ""output"": ""spawner"", ""to"": ""assault"", ""input"": ""spawners"" }" + (spawners == 2 ? @",
    { ""from"": ""east"", ""output"": ""spawner"", ""to"": ""assault"", ""input"": ""spawners"" }" : "") + @"
  ],
  ""start"": [ ""assault"" ]
}", () =>
            {
                // The furnish callback places the scene pieces Front would, but adds no players;
                // the enemy is read with id 1 from PlayersManager afterwards.
                foreach (string pool in new[] { "EnemySoldier_A", "EnemySoldier_B" })
                {
                    J09World.HumanPrefab(pool);
                }
                FieldHospitalHost.Program.RiflePrefab();
                new GameObject("SpawnNorth").AddComponent<ActorSpawner>().transform.position = new Vector3(0, 0, 200);
                new GameObject("SpawnEast").AddComponent<ActorSpawner>().transform.position = new Vector3(200, 0, 0);
                ActorBuilding cover = J11Scene.Building("Covers", "german_attack_covers", BehaviourType.AttackerCover, new Vector3(0, 0, 100), 4, sceneID: 60);
                PlayerLoop.SetField(cover, "autoOwner", 2);
                // The covers go under the level's "Buildings" object, found by name.
                cover.transform.SetParent(GameObject.Find("Buildings").transform);
            });
            List<ActorHuman> attackers = PlayersManager.GetPlayerAgent<PlayerEnemy>(1).Actors.GetAllActors().OfType<ActorHuman>().ToList();
            Assert.Equal(1, attacks);
            // Worked split of the four attackers: with two spawners, 4 / 2 = 2 stand past z = 150
            // (north) and 4 - 2 = 2 past x = 150 (east); with one, all 4 are north and 0 east.
            Assert.Equal(4 / spawners, attackers.Count(a => a.transform.position.z > 150));
            Assert.Equal(4 - 4 / spawners, attackers.Count(a => a.transform.position.x > 150));
        }

        // The artillery controller over the trenches, the gas point prefab and two soldiers in the area.
        private (ActorHuman, ActorHuman) GasAreaWithTwoSoldiers()
        {
            // The same trench area as the artillery case, plus the gas point prefab and the enemy
            // and dummy players.
            J31Artillery.Controller(new Vector3(100, 0, 0), new Vector3(20, 2, 20));
            J31Artillery.GasPointPrefab();
            J31Artillery.OtherPlayers();
            ActorHuman a = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            ActorHuman b = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            // Both soldiers stand inside the x 90..110, z -10..10 area.
            a.transform.position = new Vector3(95, 0, 0);
            b.transform.position = new Vector3(105, 0, 5);
            return (a, b);
        }

        [Fact]
        public void A_gas_attack_fires_gas_shells_whose_fog_wounds_the_soldiers_in_it_and_then_ends()
        {
            (ActorHuman a, ActorHuman b) = GasAreaWithTwoSoldiers();
            int finished = 0;
            Action onFinished = () => finished++;
            Events.Gameplay.Map.OnGasAttackFinished += onFinished;
            // The args give two salves of two shells each, with fog durations between 15 and 20 s;
            // the progress flag and the gasAttack metadata are set within the call.
            GasAttackController.InitializeAttack(ArtilleryArea.ArtilleryAreaType.trenches, new WoundedWeights(), 10, false, 40f, 15f, 20f, 2, 2);
            Assert.True(GasAttackController.IsAttackInProgress);
            Assert.Equal(1, (int)player.Metadata["gasAttack"]);
            // Sixty seconds in 10 s steps, enough for the attack to end.
            for (int s = 0; s < 6; s++)
            {
                PlayerLoop.RunSeconds(10f);
                Debug.Log("[J31] gas t=" + (s * 10) + " points " + J31Artillery.Taken("MAP_GasPoint") + " in progress " + GasAttackController.IsAttackInProgress + " a " + string.Join(",", a.States.Select(x => x.StateID)) + " b " + string.Join(",", b.States.Select(x => x.StateID)));
            }
            Events.Gameplay.Map.OnGasAttackFinished -= onFinished;
            // The finished event fires exactly once and the controller no longer reports an
            // attack.
            Assert.Equal(1, finished);
            Assert.False(GasAttackController.IsAttackInProgress);
            // Both soldiers caught in the fog must carry a state.
            Assert.True(a.States.Any() && b.States.Any());
            // A gas shell after the attack ended (a later barrage's stray) no longer feeds the finished attack's fog.
            Events.Gameplay.Map.OnArtilleryStrike.Invoke(new Vector3(100, 0, 0), null, 0, ArtilleryAttackController.StrikeType.gasPoint);
            PlayerLoop.RunSeconds(5f);
            Assert.Equal(0, J31Artillery.Taken("MAP_GasPoint"));
        }

        [Fact]
        public void A_defenders_combat_order_used_again_at_the_machine_gun_and_then_at_a_rifle_place_wounds_as_the_weapon_there_does()
        {
            FieldHospitalHost.Program.RiflePrefab();
            PlayerEnemy enemy = J31Artillery.OtherPlayers();
            // A defensive point at z = 75 with two nest places.
            ActorBuilding poi = J31Artillery.DefensivePoint(new Vector3(0, 0, 75), 2);
            HolderSlot[] places = poi.GetComponentInChildren<POINest>().Slots.ToArray();
            // The second place is marked for a gunner, so the defender entering it fires the
            // machine gun.
            PlayerLoop.SetField(places[1], "defaultContents", "gunner");
            ActorHuman rifleman = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            ActorHuman gunner = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            poi.Holder.ActorEnter(rifleman, places[0]);
            poi.Holder.ActorEnter(gunner, places[1]);
            J09World.HumanPrefab("EnemySoldier_A");
            J09World.HumanPrefab("EnemySoldier_B");
            // The attacker is only created, never sent to attack, which is why each order below
            // ends within a second.
            ActorHuman attacker = enemy.Actors.CreateActor("enemy_soldier_t1", null, null, null, "");
            // The order ends at once (the attacker is not attacking) and goes back to the pool, whence the next order takes it.
            int[] WoundWeightsOfOrderFor(ActorHuman defender)
            {
                // Orders the defender to defend against the attacker and reads the woundWeights
                // array from the order's first private part.
                AIBehaviour order = player.Orders.CreateBehaviour(BehaviourType.DefendPosition, defender, null, attacker);
                int[] weights = PlayerLoop.GetField<int[]>(PlayerLoop.GetField<System.Collections.IList>(order, "_parts")[0], "woundWeights");
                PlayerLoop.RunSeconds(1f);
                Assert.Null(defender.CurrentBehaviour);
                // Copied because the order goes back to the pool and the next order reuses it,
                // which could overwrite the array read above.
                return (int[])weights.Clone();
            }
            // Parses the weapon's wound distribution cell, kept as strings in GameData, into the
            // expected weights.
            int[] Column(string weapon) => GameData.Weapons[weapon].wound_distribution_cell.Select(int.Parse).ToArray();
            Assert.Equal(Column("rifle"), WoundWeightsOfOrderFor(rifleman));
            Assert.Equal(Column("machine_gun"), WoundWeightsOfOrderFor(gunner));
            // Rifle, then machine gun, then rifle again: the reused order must take the weights of
            // the place each time and not keep the gunner's.
            Assert.Equal(Column("rifle"), WoundWeightsOfOrderFor(rifleman));
        }

        [Fact]
        public void A_gas_attack_loaded_from_a_save_fires_its_further_salves_whose_fog_lasts()
        {
            GasAreaWithTwoSoldiers();
            // Two salves of two shells, at 0 s and 8 s, wounding no one; the game is saved after the first.
            GasAttackController.InitializeAttack(ArtilleryArea.ArtilleryAreaType.trenches, new WoundedWeights(), 0, false, 40f, 15f, 20f, 2, 2);
            // After 1 s the first salve has fired and the second, due at 8 s, is still queued.
            PlayerLoop.RunSeconds(1f);
            // Snapshot of the struck points, queued strikes and running attack data, as a save
            // would take it.
            ArtilleryAttackController.GetAttacksDataForSave(out Vector3[] struck, out ArtilleryAttackController.StrikeData[] queued, out string[] gas, out string[] artillery);
            // Lets the whole attack run out, so the restore below has to replay the queued salve
            // by itself.
            PlayerLoop.RunSeconds(45f);
            Assert.False(GasAttackController.IsAttackInProgress);
            int shells = 0;
            // Counts only gas shells; other strike types are ignored.
            Action<Vector3, Actor, int, ArtilleryAttackController.StrikeType> onStrike = (p, t, r, type) => { if (type == ArtilleryAttackController.StrikeType.gasPoint) shells++; };
            Events.Gameplay.Map.OnArtilleryStrike += onStrike;
            // Restores the snapshot taken at 1 s.
            ArtilleryAttackController.SetCrateDataFromSave(struck, queued, gas, artillery);
            PlayerLoop.RunSeconds(12f);
            Events.Gameplay.Map.OnArtilleryStrike -= onStrike;
            // Exactly the second salve's two shells fire within 12 s of the restore.
            Assert.Equal(2, shells);
            GasPoint[] points = UnityEngine.Object.FindObjectsOfType<GasPoint>();
            Assert.Equal(4, points.Length);
            // Four active gas points remain, each with a fog duration in the 15..20 s range the
            // attack was given.
            Assert.All(points, g => Assert.InRange(g.Duration, 15f, 20f));
        }

        // Three soldiers handed to a defensive point's loop, as the level's order node and the workers manager do.
        private List<ActorHuman> Defenders(AIBehaviourDefensivePointLoop loop, PlayerHuman owner = null)
        {
            // Soldiers stand at x = 0, 3 and 6 on z = 40, short of the point, and are owned by
            // owner when one is given, else by this case's player.
            var defenders = new List<ActorHuman>();
            for (int i = 0; i < 3; i++)
            {
                ActorHuman soldier = (owner ?? player).Actors.CreateActor("soldier_t1", null, null, null, "");
                soldier.transform.position = new Vector3(i * 3, 0, 40);
                loop.AddTarget(soldier);
                defenders.Add(soldier);
            }
            return defenders;
        }

        [Fact]
        public void Soldiers_sent_to_a_defensive_point_man_its_nest_fire_at_the_attackers_they_see_and_win_the_defence()
        {
            // The host's level with its defensive point; the case adds the enemy's spawner and covers in front of it.
            J03Level.Host(furnish: () =>
            {
                // The spawner lies at z = 275, 100 units beyond the covers at z = 175.
                new GameObject("SpawnNorth").AddComponent<ActorSpawner>().transform.position = new Vector3(0, 0, 275);
                ActorBuilding cover = J11Scene.Building("Covers", "german_attack_covers", BehaviourType.AttackerCover, new Vector3(0, 0, 175), 4, sceneID: 60);
                PlayerLoop.SetField(cover, "autoOwner", 2);
                cover.transform.SetParent(GameObject.Find("Buildings").transform);
            });
            // The hosted level registers the human with id 0 and the enemy with id 1.
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            PlayerEnemy enemy = PlayersManager.GetPlayerAgent<PlayerEnemy>(1);
            // The level's defensive point is found by its id "poi"; its current behaviour is the
            // loop that takes defenders.
            ActorBuilding poi = human.Actors.FindBuilding("poi");
            var loop = poi.CurrentBehaviour as AIBehaviourDefensivePointLoop;
            List<ActorHuman> defenders = Defenders(loop, human);
            // Gives the defenders 20 s to reach the point and man its nest before the attack
            // starts.
            PlayerLoop.RunSeconds(20f);
            Debug.Log("[J31] defenders " + string.Join(" | ", defenders.Select(d => d.CurrentBehaviour?.Type + " in " + d.ActorContaining?.name + " at " + d.transform.position)));
            int complete = 0, lost = 0, shots = 0;
            Action onComplete = () => complete++, onLost = () => lost++;
            // Only shots by actors owned by player 0, the defenders, are counted.
            Action<ActorHuman, Transform> onShot = (a, t) => { if (a.Owner == 0) shots++; };
            Events.Gameplay.Combat.OnDefenseComplete += onComplete;
            Events.Gameplay.Combat.OnDefenseLost += onLost;
            Events.Actors.Equipment.OnWeaponShot += onShot;
            // Four attackers from the north spawner, no defender to strike, morale breaking at 50.
            enemy.EnemyController.InitializeAttack(4, 0, 0, 50, 0.5f, false, new List<string> { "SpawnNorth" });
            var attackers = enemy.Actors.GetAllActors().OfType<ActorHuman>().ToList();
            // Up to 18 steps of 10 s (180 s), stopping once either outcome has fired.
            for (int s = 0; s < 18 && complete + lost == 0; s++)
            {
                PlayerLoop.RunSeconds(10f);
                Debug.Log("[J31] t=" + (s * 10) + " attackers " + string.Join(" | ", attackers.Select(a => a.CurrentBehaviour?.Type + "/" + a.CurrentBehaviour?.CurrentPartName + " " + a.transform.position + " det " + a.IsDetected + " hp " + a.Health + " " + string.Join(",", a.States.Select(x => x.StateID)))) + "; defenders " + string.Join(" | ", defenders.Select(d => d.CurrentBehaviour?.Type.ToString())) + "; shots " + shots);
            }
            Events.Gameplay.Combat.OnDefenseComplete -= onComplete;
            Events.Gameplay.Combat.OnDefenseLost -= onLost;
            Events.Actors.Equipment.OnWeaponShot -= onShot;
            Debug.Log("[J31] complete " + complete + " lost " + lost + " shots " + shots);
            Assert.Equal(1, complete);
            Assert.Equal(0, lost);
            Assert.True(shots > 0);
            // Morale breaks at half of the four attackers: two are hit, the others flee (and may be shot fleeing); no defender was to be lost.
            Assert.True(attackers.Count(a => !a.IsHealthy()) >= 2);
            // Every attacker still healthy must be fleeing.
            Assert.All(attackers.Where(a => a.IsHealthy()), a => Assert.Equal(BehaviourType.EnemyFlee, a.CurrentBehaviour.Type));
            // Every defender must be healthy and still inside the point.
            Assert.All(defenders, d => Assert.True(d.IsHealthy() && d.ActorContaining == poi));
        }

        [Fact]
        public void The_barracks_view_lists_the_idle_soldiers_of_the_barracks_and_those_at_the_defensive_points()
        {
            FieldHospitalHost.Program.RiflePrefab();
            J31Artillery.OtherPlayers();
            // A barracks with three places, west of the defensive point; the Selection component
            // lets the player select it below.
            ActorBuilding barracks = J11Scene.Building("Barracks", "barracks", BehaviourType.BarracksLoop, new Vector3(-40, 0, 0), 3, sceneID: 80);
            barracks.gameObject.AddComponent<Selection>();
            BuildingRoom room = barracks.GetComponentInChildren<BuildingRoom>(true);
            // The room gets one inactive cutscene camera as its other camera focus.
            PlayerLoop.SetField(room, "cameraFociOther", new List<CutsceneCamera> { J07Rig.Inactive("Focus", room.transform).AddComponent<CutsceneCamera>() });
            J11Scene.Place(barracks);
            ActorBuilding poi = J31Artillery.DefensivePoint(new Vector3(0, 0, 75), 2);
            var inBarracks = new List<ActorHuman>();
            for (int i = 0; i < 3; i++)
            {
                ActorHuman soldier = player.Actors.CreateActor("soldier_t1", null, null, null, "");
                // Each soldier takes an empty worker slot, so all three are idle in the barracks.
                barracks.Holder.ActorEnter(soldier, barracks.Holder.FindEmptySlot(soldier, SlotType.Worker));
                inBarracks.Add(soldier);
            }
            // One leaves on an order: no longer idle in the barracks, it is not listed.
            player.Orders.CreateBehaviour(BehaviourType.WaitForTime, inBarracks[2]);
            // Handed to the point's loop, this soldier becomes a defender and must still be
            // listed.
            ActorHuman defender = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            defender.transform.position = new Vector3(0, 0, 60);
            ((AIBehaviourDefensivePointLoop)poi.CurrentBehaviour).AddTarget(defender);
            // Created with no place; this soldier must not be listed.
            ActorHuman elsewhere = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            // Ten seconds let the order and the defender's walk to the point start.
            PlayerLoop.RunSeconds(10f);

            // The list element prefab is built inactive and registered under the pool name the
            // subview is given below.
            GameObject element = new GameObject("HUD_BarracksSoldier", typeof(RectTransform));
            element.SetActive(false);
            element.AddComponent<Button>();
            element.AddComponent<HUDButton>();
            J17HospitalLevel.Wire(element.AddComponent<HUDBarracksSoldierElement>());
            // Three sliders named Health, Energy and Morale fill the element's statSliders array.
            PlayerLoop.SetField(element.GetComponent<HUDBarracksSoldierElement>(), "statSliders", new[] { "Health", "Energy", "Morale" }.Select(n => J07Rig.Inactive(n, element.transform).AddComponent<Slider>()).ToArray());
            ObjectPool.RegisterPrefab("HUD_BarracksSoldier", element);
            GameObject hud = J07Rig.HudRoot();
            HUDBarracksSoldierSubview soldiers = J07Rig.Inactive("Soldiers").AddComponent<HUDBarracksSoldierSubview>();
            PlayerLoop.SetField(soldiers, "scrollView", J20WardsTests.ScrollView(soldiers.transform));
            PlayerLoop.SetField(soldiers, "personelElementPool", "HUD_BarracksSoldier");
            HUDBarracksSquads squads = J07Rig.Inactive("Squads").AddComponent<HUDBarracksSquads>();
            // The view holds the soldiers subview and the squads subview.
            HUDBarracksView view = J07Rig.View<HUDBarracksView>("BarracksView", hud.transform, soldiers, squads);
            PlayerLoop.SetField(view, "buildingType", "barracks");
            PlayerLoop.SetField(view, "mainSubViews", 0); // buildings have no subselections: their tabs are the view's own
            PlayerLoop.Frame();

            // Selecting the barracks opens the view; the frame after it lets the list fill.
            player.Selection.Select(barracks);
            PlayerLoop.Frame();
            HUDScrollView scroll = soldiers.ScrollView;
            var listed = scroll.Elements.Cast<HUDBarracksSoldierElement>().Select(e => e.Human).ToList();
            Debug.Log("[J31] barracks view " + (HUDView.Current == view) + " lists " + string.Join(", ", listed.Select(h => h.ToStringShort() + " in " + h.ActorContaining?.name)));
            Assert.Same(view, HUDView.Current);
            // Order matters: the two idle barracks soldiers come first, then the defender; the one
            // on an order and the one elsewhere are left out.
            Assert.Equal(new[] { inBarracks[0], inBarracks[1], defender }, listed);
            // The first element shows the first soldier's short name.
            Assert.Equal(inBarracks[0].ToStringShort(), PlayerLoop.GetField<TMPro.TMP_Text>(scroll.First, "actorName").text);
        }

        [Fact]
        public void A_soldier_back_from_rehab_reports_at_the_including_place_and_is_sent_to_the_defensive_point_with_most_free_places()
        {
            FieldHospitalHost.Program.RiflePrefab();
            J31Artillery.OtherPlayers();
            // The including place where a returning soldier reports, west of both points.
            ActorBuilding including = J11Scene.Place(J11Scene.Building("IncludingPlace", "includingPlace", BehaviourType.Null, new Vector3(-30, 0, 40), 2, sceneID: 81));
            // Two points east and west of the including place: one with one place, one with three.
            ActorBuilding small = J31Artillery.DefensivePoint(new Vector3(-20, 0, 75), 1);
            ActorBuilding large = J31Artillery.DefensivePoint(new Vector3(20, 0, 75), 3);
            ActorHuman soldier = player.Actors.CreateActor("soldier_t1", null, null, null, "");
            // The rehab's decision sends him back to combat; he becomes idle when his last minute there ends.
            soldier.SetParamModifier("PostRehabDecision", 1);
            ((AIBehaviourWaitForTime)player.Orders.CreateBehaviour(BehaviourType.WaitForTime, soldier)).WaitTimeInMinutes = 1;
            // Up to 10 steps of 5 s (50 s), stopping once the soldier is inside the large point.
            for (int s = 0; s < 10 && soldier.ActorContaining != large; s++)
            {
                PlayerLoop.RunSeconds(5f);
                Debug.Log("[J31] t=" + (s * 5) + " soldier " + soldier.CurrentBehaviour?.Type + " in " + soldier.ActorContaining?.name + " at " + soldier.transform.position);
            }
            // The three-place point is chosen over the one-place point.
            Assert.Same(large, soldier.ActorContaining);
            // The soldier must have taken up the defensive point loop.
            Assert.True(soldier.HasBehaviourOfType(BehaviourType.DefensivePointLoop, true));
        }

        [Fact]
        public void A_defender_the_enemy_is_to_strike_is_wounded_and_carried_off_to_the_aggregation_point_when_the_defence_is_won()
        {
            PlayerEnemy enemy = J31Artillery.Front();
            J31Artillery.CarryingSoldierPrefabs();
            // The aggregation building at z = 30, behind the point, receives the wounded; its
            // slots take Patient or Aftermath actors.
            ActorBuilding aggregation = J11Scene.Building("WoundedAggregation", "wounded_aggregation", BehaviourType.Null, new Vector3(0, 0, 30), 2, sceneID: 71);
            foreach (HolderSlot slot in aggregation.GetComponentsInChildren<HolderSlot>(true))
            {
                PlayerLoop.SetField(slot, "type", SlotType.Patient | SlotType.Aftermath);
            }
            J11Scene.Place(aggregation);
            // A three-place point whose wounded are sent to the aggregation building's holder.
            ActorBuilding poi = J31Artillery.DefensivePoint(new Vector3(0, 0, 75), 3);
            PlayerLoop.SetField(poi.GetSideData<ActorSideDataPOI>(), "woundedAggregationPoint", aggregation.Holder);
            var loop = poi.CurrentBehaviour as AIBehaviourDefensivePointLoop;
            List<ActorHuman> defenders = Defenders(loop);
            PlayerLoop.RunSeconds(20f);
            // The level asks for one defender's combat power: one defender is to be struck before the enemy breaks.
            player.Metadata["needCombatPower"] = 1;
            int complete = 0, lost = 0, defenderLost = 0;
            Action onComplete = () => complete++, onLost = () => lost++, onDefenderLost = () => defenderLost++;
            Events.Gameplay.Combat.OnDefenseComplete += onComplete;
            Events.Gameplay.Combat.OnDefenseLost += onLost;
            Events.Gameplay.Combat.OnDefenderLost += onDefenderLost;
            // Four attackers, one defender to strike, morale breaking at 50.
            enemy.EnemyController.InitializeAttack(4, 0, 1, 50, 0.5f, false, new List<string> { "SpawnNorth" });
            var attackers = enemy.Actors.GetAllActors().OfType<ActorHuman>().ToList();
            // Up to 24 steps of 10 s (240 s), stopping once either outcome has fired.
            for (int s = 0; s < 24 && complete + lost == 0; s++)
            {
                PlayerLoop.RunSeconds(10f);
                Debug.Log("[J31] t=" + (s * 10) + " attackers " + string.Join(" | ", attackers.Select(a => a.CurrentBehaviour?.Type + " " + a.transform.position + " " + string.Join(",", a.States.Select(x => x.StateID)))) + "; defenders " + string.Join(" | ", defenders.Select(d => d.CurrentBehaviour?.Type + " in " + d.ActorContaining?.name + " " + string.Join(",", d.States.Select(x => x.StateID)))));
            }
            // The first defender who is not healthy, if any.
            ActorHuman wounded = defenders.FirstOrDefault(d => !d.IsHealthy());
            // Waits up to 12 steps of 5 s (60 s) for the wounded defender to be carried into the
            // aggregation building; skipped when no defender is wounded.
            for (int s = 0; s < 12 && wounded != null && wounded.ActorContaining != aggregation; s++)
            {
                PlayerLoop.RunSeconds(5f);
            }
            Events.Gameplay.Combat.OnDefenseComplete -= onComplete;
            Events.Gameplay.Combat.OnDefenseLost -= onLost;
            Events.Gameplay.Combat.OnDefenderLost -= onDefenderLost;
            Debug.Log("[J31] complete " + complete + " lost " + lost + " defenders lost " + defenderLost + "; wounded " + wounded?.ToStringShort() + " in " + wounded?.ActorContaining?.name + " " + string.Join(",", wounded?.States.Select(x => x.StateID) ?? new string[0]));
            Assert.Equal(1, complete);
            Assert.Equal(0, lost);
            // OnDefenderLost fires once, matching the one defender the level asked for.
            Assert.Equal(1, defenderLost);
            Assert.Single(defenders, d => !d.IsHealthy());
            Assert.Same(aggregation, wounded.ActorContaining);
            Assert.True(attackers.Count(a => !a.IsHealthy()) >= 2); // the enemy breaks at half of them
        }

        [Fact]
        public void An_attack_whose_time_runs_out_while_the_defenders_fire_from_their_nest_is_not_lost()
        {
            PlayerEnemy enemy = J31Artillery.Front();
            // A spawner at z = 112, just beyond the covers at z = 100 and close to the point at z
            // = 75.
            new GameObject("SpawnNear").AddComponent<ActorSpawner>().transform.position = new Vector3(0, 0, 112);
            ActorBuilding poi = J31Artillery.DefensivePoint(new Vector3(0, 0, 75), 2);
            var defenders = new List<ActorHuman>();
            for (int i = 0; i < 2; i++)
            {
                ActorHuman soldier = player.Actors.CreateActor("soldier_t1", null, null, null, "");
                // Both soldiers start at z = 60 and are handed to the point's loop.
                soldier.transform.position = new Vector3(i * 3, 0, 60);
                ((AIBehaviourDefensivePointLoop)poi.CurrentBehaviour).AddTarget(soldier);
                defenders.Add(soldier);
            }
            // Ten seconds let the defenders reach the nest.
            PlayerLoop.RunSeconds(10f);
            int lost = 0;
            Action onLost = () => lost++;
            Events.Gameplay.Combat.OnDefenseLost += onLost;
            // Three defenders are to be struck, more than the nest holds: the enemy is not broken when the time runs out.
            enemy.EnemyController.InitializeAttack(2, 0, 3, 100, 0.2f, false, new List<string> { "SpawnNear" });
            string firing = "";
            // Polls the private timeRemaining field in 0.5 s steps, up to 20 s, until it reaches
            // zero; firing keeps the defenders' behaviours from the last step for the log.
            for (int s = 0; s < 40 && PlayerLoop.GetField<float>(enemy.EnemyController, "timeRemaining") > 0f; s++)
            {
                PlayerLoop.RunSeconds(0.5f);
                firing = string.Join(",", defenders.Select(d => d.CurrentBehaviour?.Type));
            }
            Debug.Log("[J31] time out with defenders " + firing + "; lost " + lost);
            // One more second lets the time-out be handled before the lost count is checked.
            PlayerLoop.RunSeconds(1f);
            Events.Gameplay.Combat.OnDefenseLost -= onLost;
            Assert.True(PlayerLoop.GetField<float>(enemy.EnemyController, "timeRemaining") <= 0f);
            // The time has run out, yet the defence is not lost while the defenders fire from
            // their nest.
            Assert.Equal(0, lost);
        }
    }
}
