/*
 * Tests of construction, upgrades and repair in the field kitchen, carried out by an engineer of
 * the engineering depot. Level can rebuild the level with chosen rooms left unbuilt, replacing the
 * constructor's level, and places a 24-hour engineer away from the kitchen. OrderUpgrade pays and
 * starts an upgrade the way the HUD does, and RunUntil advances the game in 100-second chunks
 * until a condition holds. The HUD tests build the screens by hand and pool their prefabs: the
 * building view, the upgrades screen with its buy button, the task view with its engineer, and the
 * upgrades tab. All of these go through the same room and resources.
 */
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
        private readonly ITestOutputHelper _out;
        /// <summary>
        /// These fields are not readonly because Level replaces them when a test needs a level with
        /// rooms left unbuilt.
        /// </summary>
        private J21to25Level _level;
        private ActorBuilding _kitchen;
        private BuildingRoom _room;
        private ActorHuman _engineer;

        public J25UpgradesTests(ITestOutputHelper output)
        {
            _out = output;
            Level();
        }

        // The level, with the rooms its graph leaves unbuilt, and an engineer of the engineering depot.
        private void Level(params string[] unbuilt)
        {
            // The previous level is disposed before the next is hosted, so only one level is live
            // at a time.
            _level?.Dispose();
            _level = new J21to25Level(unbuilt);
            _kitchen = _level.Building("field_kitchen");
            _room = _kitchen.GetRoom();
            _engineer = _level.Actor("engineer_t1");
            // The engineer starts at (20, 0, 5), away from the kitchen, so each test also covers
            // the walk there.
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
            // The cost is decoded from the upgrade's build cost cell. When it cannot be paid,
            // nothing is spent, no construction begins and no task is assigned.
            Dictionary<string, double> costs = PlayerResourcesContainer.DecodeResourceCosts(GameData.Upgrades[upgrade].build_cost_cell, 0f);
            if (!_level.Human.Resources.HasSufficient(costs))
            {
                return false;
            }
            _level.Human.Resources.Spend(costs, 0f);
            _room.BeginConstruction(upgrade, true);
            // Payment comes first, then the construction, then the engineer's task assignment and
            // the event announcing it.
            _engineer.GetSideData<ActorSideDataWorker>().AssignTask(upgrade, false);
            Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(_engineer, upgrade);
            return true;
        }

        private void RunUntil(Func<bool> done, float maxSeconds)
        {
            // The condition is checked before each chunk. For a limit of 60 one chunk of 100
            // seconds still runs, because t is 0 and below 60; for 12000, up to 120 chunks run.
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
            // With 10 food the upgrade is refused, and the room and the food stay untouched.
            Assert.False(OrderUpgrade("FKT_U3"));
            Assert.False(_room.IsCurrentlyUpgrading("FKT_U3"));
            Assert.Equal(10, _level.Human.Resources["food"], 3);

            _level.Human.Resources["food"] = 100;
            Assert.True(OrderUpgrade("FKT_U3"));
            Log("ordered");
            // The upgrade costs 20 food, taking it from 100 down to 80.
            Assert.Equal(80, _level.Human.Resources["food"], 3);
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_room, "upgrade", "FKT_U3"));
            RunUntil(() => _engineer.CurrentBehaviour is AIBehaviourUpgradeRoom, 60f);
            Log("arrived");
            Assert.Equal(_kitchen, _engineer.ActorContaining);
            RunUntil(() => !_room.IsCurrentlyUpgrading("FKT_U3"), 12000f);
            Log("finished");
            // Once finished, the room carries the upgrade as a param, the player's metadata counts
            // it, the task is gone and the engineer's assigned building has become staff_lodging.
            Assert.True(_room.HasParam("FKT_U3"));
            Assert.Equal(1, _level.Human.Metadata["FKT_U3"]);
            Assert.False(_level.Human.Workers.CheckIfTaskExists(_room, "upgrade", "FKT_U3"));
            Assert.Equal("staff_lodging", _engineer.GetSideData<ActorSideDataWorker>().AssignedBuildingType);
        }

        [Fact]
        public void A_damaged_room_is_repaired_back_to_normal_by_an_engineer()
        {
            // Damaging the room and asking for a repair raises a "repair" task with a null key.
            // The event with a null key then assigns the engineer to it.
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
            ActorBuilding warehouse = _level.Building("warehouse");
            BuildingRoom room = warehouse.GetRoom();
            // Finishing WH_U1 without beginning it changes nothing: the tier and the metadata both
            // stay at 0.
            room.FinishConstruction("WH_U1");
            Assert.Equal(0, room.UpgradeTier);
            Assert.Equal(0, _level.Human.Metadata["WH_U1"]);

            Assert.Equal(200, _level.Human.Resources.GetCurrentCap("food"));
            // Begun and then finished, WH_U1 raises the tier to 1 and the food cap from 200 to
            // 350.
            room.BeginConstruction("WH_U1", true);
            room.FinishConstruction("WH_U1");
            Assert.Equal(1, room.UpgradeTier);
            Assert.Equal(1, _level.Human.Metadata["WH_U1"]);
            Assert.Equal(350, _level.Human.Resources.GetCurrentCap("food"));
        }

        // A prefab of the HUD's pools: the component with the children its fields hold.
        private static T PooledPrefab<T>(string pool) where T : Component
        {
            // The prefab is created inactive, wired and then registered, so the pool clones a
            // ready component.
            GameObject go = new GameObject(pool, typeof(RectTransform));
            go.SetActive(false);
            T component = J17HospitalLevel.Wire(go.AddComponent<T>());
            ObjectPool.RegisterPrefab(pool, go);
            return component;
        }

        // The picker button of a workers' holder: a UI button with its label.
        private static void PickerButton(CUIWorkersAssignmentHolder holder)
        {
            GameObject go = new GameObject("Picker", typeof(RectTransform));
            go.transform.SetParent(holder.transform);
            // The label child gets its own RectTransform, and the UI Button goes on before the
            // HUDButton, which is then stored in the holder's pickerButton field.
            new GameObject("Label", typeof(RectTransform)).transform.SetParent(go.transform);
            go.AddComponent<UnityEngine.UI.Button>();
            PlayerLoop.SetField(holder, "pickerButton", go.AddComponent<HUDButton>());
        }

        // The task view of the HUD, which picks the engineers for an upgrade, the common screens with the upgrades screen holding
        // one upgrade button, and the kitchen's view whose upgrades button opens it.
        private (HUDBuildingCommonView view, CUIUpgrades upgrades, CUIUpgradeButton button, HUDTaskView taskView) UpgradesScreen(string upgrade)
        {
            GameObject hud = J07Rig.HudRoot();
            hud.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            PooledPrefab<CUIWorkersAssignmentWorker>("HUD_CUI_WorkerSlot");
            PickerButton(PooledPrefab<HUDTaskViewElement>("HUD_WorkersInPlace"));
            PooledPrefab<HUDResourceCostElement>("HUD_ResourceCost");
            // The task view's prepared-workers panel is built and wired in the callback, so it is
            // in place before View activates the task view.
            HUDTaskView taskView = J21to25Level.View<HUDTaskView>("HUDTaskView", hud.transform, v =>
            {
                GameObject go = new GameObject("PreparedWorkers", typeof(RectTransform));
                go.transform.SetParent(v.transform);
                HUDTaskViewPreparedWorkers prepared = J17HospitalLevel.Wire(go.AddComponent<HUDTaskViewPreparedWorkers>());
                PickerButton(prepared);
                PlayerLoop.SetField(v, "preparedWorkersView", prepared);
            });
            taskView.gameObject.SetActive(false);
            HUDBuildingCommonView view = J21to25Level.View<HUDBuildingCommonView>("KitchenView", hud.transform, v =>
            {
                PlayerLoop.SetField(v, "buildingType", "field_kitchen");
                // Only entries 4 and 5 of the six building states hold keys, for unbuilt and
                // damaged; the test below reads the state text for the unbuilt kitchen.
                PlayerLoop.SetField(v, "buildingStates", new[] { "", "", "", "", "HUD_Building_Unbuilt", "HUD_Building_Damaged" });
                PlayerLoop.SetField(v, "upgrades", new HUDBuildingCommonView.UpgradePreview[0]);
                foreach (string text in new[] { "headerText", "stateText" })
                {
                    GameObject go = new GameObject(text, typeof(RectTransform));
                    go.transform.SetParent(v.transform);
                    PlayerLoop.SetField(v, text, go.AddComponent<TMPro.TextMeshProUGUI>());
                }
            });
            view.gameObject.SetActive(false);
            GameObject screen = J07Rig.Inactive("CUI_Upgrades", hud.transform);
            // The kitchen's tree: a subview of the screen holding the upgrade's button.
            CUIUpgradeView tree = J07Rig.Inactive("KitchenTree", screen.transform).AddComponent<CUIUpgradeView>();
            GameObject buttonGo = new GameObject(upgrade, typeof(RectTransform));
            buttonGo.transform.SetParent(tree.transform);
            buttonGo.AddComponent<HUDButton>();
            // The button's upgrade key is set after Wire, which names the single upgrade the
            // kitchen tree offers.
            CUIUpgradeButton button = J17HospitalLevel.Wire(buttonGo.AddComponent<CUIUpgradeButton>());
            PlayerLoop.SetField(button, "upgradeKey", upgrade);
            CUIUpgrades upgrades = J17HospitalLevel.Wire(screen.AddComponent<CUIUpgrades>());
            PlayerLoop.SetField(upgrades, "resourceMarkerPool", "HUD_ResourceCost");
            PlayerLoop.SetField(upgrades, "upgradeBonuses", new GameObject("Bonuses", typeof(RectTransform)).AddComponent<TextFormattable>());
            // The buy button's GameObject, already set on the component, gets both the HUDButton
            // that is checked for interactable and the gamepad helper.
            GameObject buy = PlayerLoop.GetField<GameObject>(upgrades, "buyUpgradeButton");
            PlayerLoop.SetField(upgrades, "buyUpgradeButtonButton", buy.AddComponent<HUDButton>());
            PlayerLoop.SetField(upgrades, "gamepadButton", buy.AddComponent<HUDDummyControlHelper>());
            PlayerLoop.SetField(upgrades, "subViews", new HUDView[] { tree });
            // The workers' screen whose engineers' page lists the engineering tasks the upgrades screen hands on.
            PooledPrefab<CUIWorkersAssignmentEngineerTask>("HUD_EngineerTask");
            // The engineers' task list is created inactive and later parented under the Engineers
            // child view. It is wired both ways: the child lists it as its building and task
            // container, and it points back to the child.
            CUIWorkersAssignmentEngineering tasks = J17HospitalLevel.Wire(J07Rig.Inactive("Tasks", null).AddComponent<CUIWorkersAssignmentEngineering>());
            PlayerLoop.SetField(tasks, "engineeringTaskPool", "HUD_EngineerTask");
            CUIWorkersAssignmentChild engineers = J21to25Level.View<CUIWorkersAssignmentChild>("Engineers", null, v =>
            {
                tasks.transform.SetParent(v.transform);
                PlayerLoop.SetField(v, "buildings", new CUIWorkersAssignmentBuilding[] { tasks });
                PlayerLoop.SetField(v, "taskContainer", tasks);
                PlayerLoop.SetField(tasks, "parentAssigment", v);
            });
            J07Rig.View<CUIWorkersAssignment>("Workers", hud.transform, engineers);
            // This is where the upgrades screen hands a bought upgrade on to the engineers' task
            // list.
            PlayerLoop.SetField(upgrades, "assigmentView", tasks);
            GameObject category = new GameObject("KitchenCategory", typeof(RectTransform));
            category.transform.SetParent(screen.transform);
            category.AddComponent<UnityEngine.UI.Button>();
            // The kitchen tree is tied to the kitchen's category button and to field_kitchen, so
            // opening upgrades from the kitchen shows this tree.
            PlayerLoop.SetField(upgrades, "upgradeViews", new List<CUIUpgrades.UpgradeView>
            {
                new CUIUpgrades.UpgradeView { view = tree, categoryButton = category.AddComponent<HUDButton>(), relatedBuildings = new List<string> { "field_kitchen" } },
            });
            // The common screens, the upgrades one under the key "cui_upgrades".
            CommonUI cui = J07Rig.View<CommonUI>("CUI", hud.transform, upgrades);
            // CommonUIData is a non-public nested type, so its single entry is built by
            // reflection. It maps "cui_upgrades" to the upgrades screen and its category button,
            // and goes in a one-element array for config.
            Type dataType = typeof(CommonUI).GetNestedType("CommonUIData", System.Reflection.BindingFlags.NonPublic);
            object data = Activator.CreateInstance(dataType);
            dataType.GetField("key").SetValue(data, "cui_upgrades");
            dataType.GetField("value").SetValue(data, upgrades);
            dataType.GetField("button").SetValue(data, category.GetComponent<HUDButton>());
            Array config = Array.CreateInstance(dataType, 1);
            config.SetValue(data, 0);
            PlayerLoop.SetField(cui, "config", config);
            PlayerLoop.Frame();
            return (view, upgrades, button, taskView);
        }

        [Fact]
        public void An_unbuilt_room_picked_in_its_view_is_bought_on_the_upgrades_screen_and_built_by_an_engineer()
        {
            // This rebuilds the level with the kitchen left unbuilt before the screens are set up.
            Level("field_kitchen");
            (HUDBuildingCommonView view, CUIUpgrades upgrades, CUIUpgradeButton button, HUDTaskView taskView) = UpgradesScreen("FKT_U0");
            // The player clicks the kitchen: its view shows it unbuilt, and its upgrades button opens the kitchen's upgrades.
            _level.Human.Selection.Select(_kitchen);
            PlayerLoop.Frame();
            Assert.True(view.isActiveAndEnabled);
            Assert.Equal("Building Unbuilt", PlayerLoop.GetField<TMPro.TMP_Text>(view, "stateText").text);
            view.GoToUpgrades();
            PlayerLoop.Frame();
            Assert.True(upgrades.isActiveAndEnabled);
            Assert.True(button.AvailableToBuy);
            HUDButton buy = PlayerLoop.GetField<HUDButton>(upgrades, "buyUpgradeButtonButton");
            // Picked without the freight it costs, the buy button stays off.
            _level.Human.Resources["freight"] = 3;
            button.OnSelect();
            Assert.False(buy.Interactable);
            // With the freight, the player picks it, presses the buy button and accepts the engineer the task view offers.
            _level.Human.Resources["freight"] = 40;
            button.OnSelect();
            Assert.True(buy.Interactable);
            upgrades.PrepareUpgrade();
            PlayerLoop.Frame();
            Assert.True(taskView.isActiveAndEnabled);
            Assert.Equal(HUDTaskView.TaskType.engineeringTask, taskView.Type);
            // The task view's action and then OtherInput1 accept the engineer it offers. Freight
            // goes from 40 to 35, a cost of 5.
            taskView.TryInvokeOnAction(J17HospitalLevel.Performed());
            taskView.TryInvokeInput(HUDViewBase.INPT_OtherInput1, J17HospitalLevel.Performed());
            Log("accepted");
            Assert.True(_room.IsCurrentlyUpgrading("FKT_U0"));
            Assert.Equal(35, _level.Human.Resources["freight"], 1);
            // The player closes the screens and the game runs on.
            ((CommonUI)HUDView.Current).ExitView();
            RunUntil(() => _engineer.CurrentBehaviour is AIBehaviourConstructRoom, 60f);
            Log("arrived");
            Assert.Equal(_kitchen, _engineer.ActorContaining);
            // When the building is done it stays at tier 0, metadata counts FKT_U0 once, and a new
            // engineer can find an empty worker slot in the room.
            RunUntil(() => _kitchen.IsBuilt, 12000f);
            Log("built");
            Assert.Equal(0, _room.UpgradeTier);
            Assert.Equal(1, _level.Human.Metadata["FKT_U0"]);
            Assert.NotNull(_kitchen.Holder.FindEmptySlot(_level.Actor("engineer_t1"), SlotType.Worker, _room));
        }

        // The kitchen's building view and its upgrades tab, as the HUD prefab holds them: one tree row with the upgrade's button.
        private HUDBuildingUpgradeButton UpgradesTab(string upgrade)
        {
            GameObject hud = J07Rig.HudRoot();
            GameObject tabGo = J07Rig.Inactive("Upgrades", null);
            GameObject rowGo = new GameObject("Row", typeof(RectTransform));
            rowGo.transform.SetParent(tabGo.transform);
            GameObject buttonGo = new GameObject(upgrade, typeof(RectTransform));
            buttonGo.transform.SetParent(rowGo.transform);
            buttonGo.AddComponent<UnityEngine.UI.Button>();
            buttonGo.AddComponent<HUDButton>();
            HUDBuildingUpgradeButton button = J17HospitalLevel.Wire(buttonGo.AddComponent<HUDBuildingUpgradeButton>());
            PlayerLoop.SetField(button, "upgradeKey", upgrade);
            // The row holds the single upgrade button. The room holder gets the kitchen's ID, the
            // tab as parent, and empty connection and uptier arrays.
            PlayerLoop.SetField(rowGo.AddComponent<HUDBuildingUpgradeRow>(), "upgrades", new[] { button });
            HUDBuildingUpgradesView tab = J17HospitalLevel.Wire(tabGo.AddComponent<HUDBuildingUpgradesView>());
            HUDBuildingUpgradesView.BuildingRoomUpgradesHolder holder = new HUDBuildingUpgradesView.BuildingRoomUpgradesHolder();
            PlayerLoop.SetField(holder, "roomID", "field_kitchen");
            PlayerLoop.SetField(holder, "parent", tabGo);
            PlayerLoop.SetField(holder, "rows", new[] { rowGo.GetComponent<HUDBuildingUpgradeRow>() });
            PlayerLoop.SetField(holder, "connections", new HUDBuildingUpgradeConnection[0]);
            PlayerLoop.SetField(holder, "uptierParent", new GameObject("Uptier"));
            PlayerLoop.SetField(holder, "uptierButtons", new HUDBuildingUpgradeButton[0]);
            PlayerLoop.SetField(holder, "connectionsActive", new GameObject[0]);
            PlayerLoop.SetField(holder, "connectionsInactive", new GameObject[0]);
            PlayerLoop.SetField(tab, "roomUpgrades", new[] { holder });
            HUDBuildingView view = J07Rig.View<HUDBuildingView>("KitchenView", hud.transform, tab);
            // The upgrades tab is subview 0 of the kitchen's building view, opened by selecting
            // the kitchen.
            PlayerLoop.SetField(view, "mainSubViews", 0);
            PlayerLoop.SetField(view, "buildingType", "field_kitchen");
            PlayerLoop.Frame();
            _level.Human.Selection.Select(_kitchen);
            PlayerLoop.Frame();
            view.ActivateSubView(0, true);
            PlayerLoop.Frame();
            return button;
        }

        [Fact]
        public void The_upgrades_tab_of_a_building_pays_and_begins_an_upgrade_once_and_refuses_it_unpaid()
        {
            // The kitchen's first tier is built; its nutritious rations rest on it.
            _room.BeginConstruction("FKT_U1", true);
            _room.FinishConstruction("FKT_U1");
            HUDBuildingUpgradeButton button = UpgradesTab("FKT_U3");
            _level.Human.Resources["food"] = 10;
            _level.Human.Resources["freight"] = 50;
            // The first click, with 10 food, is refused. The second, with 100 food, pays 20 and
            // raises the upgrade task.
            button.OnClick();
            Log("clicked unpaid");
            Assert.False(_room.IsCurrentlyUpgrading("FKT_U3"));
            Assert.Equal(10, _level.Human.Resources["food"], 3);

            _level.Human.Resources["food"] = 100;
            button.OnClick();
            Log("clicked");
            Assert.True(_room.IsCurrentlyUpgrading("FKT_U3"));
            Assert.True(_level.Human.Workers.CheckIfTaskExists(_room, "upgrade", "FKT_U3"));
            Assert.Equal(80, _level.Human.Resources["food"], 3);
            // A second click on an upgrade under way costs nothing more.
            button.OnClick();
            Assert.Equal(80, _level.Human.Resources["food"], 3);
        }
    }
}
