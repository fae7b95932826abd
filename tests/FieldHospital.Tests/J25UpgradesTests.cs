using System;
using System.Collections.Generic;
using FieldHospital;
using Base;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J25 Construction, upgrades, repair: an engineer of the engineering depot walks in and builds or repairs.
    public class J25UpgradesTests : IDisposable
    {
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        private readonly ActorBuilding _kitchen;
        private readonly BuildingRoom _room;
        private readonly ActorHuman _engineer;

        public J25UpgradesTests(ITestOutputHelper output)
        {
            _out = output;
            _level.StandardBuildings();
            _kitchen = _level.Building("field_kitchen", BehaviourType.KitchenLoop, false, null, SlotType.Repair, SlotType.Repair);
            _room = _kitchen.GetRoom();
            _engineer = _level.Actor("engineer_t1");
            _engineer.transform.position = new Vector3(20f, 0f, 5f);
            ActorSideDataWorker worker = _engineer.GetSideData<ActorSideDataWorker>();
            worker.AssignBuilding("engineering_depot", true);
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
        }

        public void Dispose() { _level.Dispose(); }

        private void Log(string what)
        {
            _out.WriteLine(string.Format("{0}: behaviour {1} inside {2} progress {3:0.00} damage {4} food {5} freight {6}", what, _engineer.CurrentBehaviour,
                _engineer.ActorContaining, _room.GetUpgradeProgressPercent("FKT_U3"), _room.DamageState, _level.Human.Resources["food"], _level.Human.Resources["freight"]));
        }

        // What HUDBuildingUpgradesView.OnUpgradeClick does once its checks pass, then the task view's AcceptTask.
        private bool OrderUpgrade(string upgrade)
        {
            Dictionary<string, double> costs = PlayerResourcesContainer.DecodeResourceCosts(GameData.Upgrades[upgrade].build_cost_cell, 0f);
            if (!_level.Human.Resources.HasSufficient(costs))
            {
                return false;
            }
            _level.Human.Resources.Spend(costs, 0f);
            _room.BeginConstruction(upgrade, true);
            _engineer.GetSideData<ActorSideDataWorker>().AssignTask(upgrade, false);
            Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(_engineer, upgrade);
            return true;
        }

        private void RunUntil(Func<bool> done, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds && !done(); t += 100f)
            {
                PlayerLoop.RunSeconds(100f, 0.5f);
            }
        }

        [Fact]
        public void An_upgrade_that_is_paid_is_built_by_an_engineer_and_applied_and_one_that_cannot_be_paid_is_refused()
        {
            _level.Human.Resources["food"] = 10;
            _level.Human.Resources["freight"] = 50;
            Assert.False(OrderUpgrade("FKT_U3"));
            Assert.False(_room.IsCurrentlyUpgrading("FKT_U3"));
            Assert.Equal(10, _level.Human.Resources["food"], 3);

            _level.Human.Resources["food"] = 100;
            Assert.True(OrderUpgrade("FKT_U3"));
            Log("ordered");
            Assert.Equal(80, _level.Human.Resources["food"], 3);
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_room, "upgrade", "FKT_U3"));
            RunUntil(() => _engineer.CurrentBehaviour is AIBehaviourUpgradeRoom, 60f);
            Log("arrived");
            Assert.Equal(_kitchen, _engineer.ActorContaining);
            RunUntil(() => !_room.IsCurrentlyUpgrading("FKT_U3"), 12000f);
            Log("finished");
            Assert.True(_room.HasParam("FKT_U3"));
            Assert.Equal(1, _level.Human.Metadata["FKT_U3"]);
            Assert.False(_level.Human.Workers.CheckIfTaskExists(_room, "upgrade", "FKT_U3"));
            Assert.Equal("staff_lodging", _engineer.GetSideData<ActorSideDataWorker>().AssignedBuildingType);
        }

        [Fact]
        public void A_damaged_room_is_repaired_back_to_normal_by_an_engineer()
        {
            _room.SetDamageState(BuildingDamageState.Damaged);
            _room.RepairDamage();
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_room, "repair", null));
            // CUIWorkersAssignmentEngineerTask.AssignWorker: the repair task has no key.
            Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(_engineer, null);
            RunUntil(() => _room.DamageState == BuildingDamageState.Normal, 6000f);
            Log("repaired");
            Assert.Equal(BuildingDamageState.Normal, _room.DamageState);
            Assert.False(_level.Human.Workers.CheckIfTaskExists(_room, "repair", null));
        }

        [Fact]
        public void A_tier_upgrade_raises_the_room_tier_and_the_warehouse_caps_and_an_unstarted_upgrade_is_not_applied()
        {
            ActorBuilding warehouse = _level.Building("warehouse", BehaviourType.Warehouse);
            BuildingRoom room = warehouse.GetRoom();
            room.FinishConstruction("WH_U1");
            Assert.Equal(0, room.UpgradeTier);
            Assert.Equal(0, _level.Human.Metadata["WH_U1"]);

            Assert.Equal(200, _level.Human.Resources.GetCurrentCap("food"));
            room.BeginConstruction("WH_U1", true);
            room.FinishConstruction("WH_U1");
            Assert.Equal(1, room.UpgradeTier);
            Assert.Equal(1, _level.Human.Metadata["WH_U1"]);
            Assert.Equal(350, _level.Human.Resources.GetCurrentCap("food"));
        }
    }
}
