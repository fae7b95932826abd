using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J24 Trains: the controller runs its schedule by game minutes; trains come along their tracks and unload.
    public class J24TrainsTests : IDisposable
    {
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        private readonly TrainController _trains;

        public J24TrainsTests(ITestOutputHelper output)
        {
            _out = output;
            _trains = UnityEngine.Object.FindObjectOfType<TrainController>();
        }

        public void Dispose() { _level.Dispose(); }

        /// <summary>
        /// One second of loop is one game minute, and every schedule wait in these tests steps the
        /// clock this way.
        /// </summary>
        private void RunMinutes(int minutes)
        {
            PlayerLoop.RunSeconds(minutes);
        }

        /// <summary>
        /// The HUD root stays inactive while the shop view and its element are built, so both wake
        /// with their fields set. The element is made inside the shop's callback, so it exists
        /// before the shop fills its own fields.
        /// </summary>
        private HUDShopResourceElement ShopElement(string resource)
        {
            GameObject hud = new GameObject("HUD");
            hud.SetActive(false);
            hud.AddComponent<HUDInitializer>();
            HUDShopResourceElement element = null;
            J21to25Level.View<HUDShopView>("HUDShopView", hud.transform, v =>
            {
                element = J21to25Level.View<HUDShopResourceElement>(resource, v.transform, e =>
                {
                    e.gameObject.AddComponent<UnityEngine.UI.Button>();
                    // The element's resource is set before the element wakes.
                    PlayerLoop.SetField(e, "resource", resource);
                });
            });
            hud.SetActive(true);
            PlayerLoop.Frame();
            element.ActivateElement();
            return element;
        }

        [Fact]
        public void Food_ordered_in_the_shop_is_paid_in_drafts_and_brought_by_the_next_supply_train()
        {
            // A fixed start time puts the next arrival after now, as asserted below.
            DayTimeController.ForceHour(8, 0);
            _level.Human.Resources["food"] = 0;
            _level.Human.Resources["military_drafts"] = 30;
            HUDShopResourceElement food = ShopElement("food");
            // Two picks give 20 food for 10 drafts, so one pick is 10 food for 5 drafts.
            food.TryChangePickedCount(1);
            food.TryChangePickedCount(1);
            food.MakeOrder();
            // Arrival times are in minutes of the day, as the log's / 60 and % 60 split shows, and
            // they compare with FullDate.
            int arrival = TrainController.GetNextArrivalTime(0, true);
            _out.WriteLine("ordered " + 20 + " food for 10 drafts, drafts left " + _level.Human.Resources["military_drafts"] + ", train due " + arrival / 60 + ":" + arrival % 60 + " now " + DayTimeController.Hour + ":" + DayTimeController.Minutes);
            Assert.Equal(20, _level.Human.Resources["military_drafts"], 0);
            Assert.True(arrival > DayTimeController.FullDate);
            // Ten-minute steps stop at or just past arrival - 1. Food is still 0 at that point.
            while (DayTimeController.FullDate < arrival - 1)
            {
                RunMinutes(10);
            }
            Assert.Equal(0, _level.Human.Resources["food"], 3);
            // Twenty more minutes let the train unload, and it is still current on track 0.
            RunMinutes(20);
            _out.WriteLine(DayTimeController.Hour + ":" + DayTimeController.Minutes + " food " + _level.Human.Resources["food"] + " train " + TrainController.FindCurrentTrain(0));
            Assert.Equal(20, _level.Human.Resources["food"], 3);
            Assert.NotNull(TrainController.FindCurrentTrain(0));
        }

        [Fact]
        public void The_shop_refuses_more_than_the_warehouse_can_hold()
        {
            // The tier-0 food cap is 200, so one pick of 10 on top of 195 would overflow it. The
            // pick is refused and the order schedules no train.
            _level.Human.Resources["food"] = 195;
            HUDShopResourceElement food = ShopElement("food");
            food.TryChangePickedCount(1);
            Assert.Equal(0, food.PickedCount);
            food.MakeOrder();
            Assert.Empty(TrainController.AllEvents);
        }

        [Fact]
        public void A_personnel_train_brings_the_staff_that_was_hired()
        {
            DayTimeController.ForceHour(8, 0);
            int before = _level.Human.Actors.CountActors("nurse");
            // The arrival is read on track 1, the track the staff shop targets in StationScreen.
            TrainController.CallToGivePersonel(2, 0, "nurse");
            int arrival = TrainController.GetNextArrivalTime(1, true);
            // The nurses are counted ten minutes after the arrival.
            while (DayTimeController.FullDate < arrival + 10)
            {
                RunMinutes(10);
            }
            _out.WriteLine("nurses " + before + " -> " + _level.Human.Actors.CountActors("nurse"));
            Assert.Equal(before + 2, _level.Human.Actors.CountActors("nurse"));
        }

        [Fact]
        public void The_cancel_train_node_cancels_the_ordered_train_and_refunds_its_cost()
        {
            DayTimeController.ForceHour(8, 0);
            _level.Human.Resources["military_drafts"] = 30;
            _level.Human.Resources["food"] = 0;
            HUDShopResourceElement food = ShopElement("food");
            food.TryChangePickedCount(1);
            food.MakeOrder();
            int arrival = TrainController.GetNextArrivalTime(0, true);
            // One pick costs 5 drafts: 30 - 5 = 25.
            Assert.Equal(25, _level.Human.Resources["military_drafts"], 0);
            // The window runs from an hour before to an hour after the arrival on track 0, around
            // the ordered train.
            J21to25Level.Node<CancelTrainNode>(("dateStart", arrival - 60), ("dateEnd", arrival + 60), ("tracks", 0)).Begin();
            Assert.Equal(1, TrainController.CanceledTrains);
            // The refund brings drafts back to 30.
            Assert.Equal(30, _level.Human.Resources["military_drafts"], 0);
            while (DayTimeController.FullDate < arrival + 30)
            {
                RunMinutes(10);
            }
            // Thirty minutes past the cancelled arrival, no food has come.
            Assert.Equal(0, _level.Human.Resources["food"], 3);
        }

        [Fact]
        public void The_delay_train_node_moves_the_scheduled_train_back_and_it_comes_later()
        {
            DayTimeController.ForceHour(8, 0);
            _level.Human.Resources["food"] = 0;
            TrainController.CallToGiveResources(20, 0, "food");
            int arrival = TrainController.GetNextArrivalTime(0, true);
            J21to25Level.Node<DelayTrainNode>(("delay", 120), ("tracks", 0), ("dateStart", arrival - 60), ("dateEnd", arrival + 60)).Begin();
            int delayed = System.Linq.Enumerable.First(TrainController.AllEvents).ArrivalTime;
            _out.WriteLine("due " + arrival + ", after the delay node " + delayed + ", delayed trains " + TrainController.DelayedTrains);
            Assert.Equal(1, TrainController.DelayedTrains);
            // The train now comes at least 120 minutes later than first scheduled.
            Assert.True(delayed >= arrival + 120);
            while (DayTimeController.FullDate < arrival + 30)
            {
                RunMinutes(10);
            }
            // Nothing has come by the original time plus 30; the food comes only after the delayed
            // time plus 30.
            Assert.Equal(0, _level.Human.Resources["food"], 3);
            while (DayTimeController.FullDate < delayed + 30)
            {
                RunMinutes(10);
            }
            Assert.Equal(20, _level.Human.Resources["food"], 3);
        }

        // J13: the host's first chapter calls a train of wounded by its graph; the train brings them at its time and the
        // station's porters and the hospital's medics carry them to admission.
        [Fact]
        public void The_chapter_graph_calls_a_train_whose_wounded_are_carried_to_admission()
        {
            // The handler is subscribed before Host, so wounded who arrive while the chapter
            // starts are caught too.
            var arrived = new List<ActorHuman>();
            Events.Gameplay.Train.OnWoundedActorCome += (actor, track) => arrived.Add((ActorHuman)actor);
            J03Level.Host();
            ActorBuilding admission = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding("admission_tent");
            int arrival = TrainController.GetNextArrivalTime(0, true);
            Assert.True(arrival > DayTimeController.FullDate);
            GameSpeedManager.TimePreset = GameSpeedManager.Preset.FASTEST;
            while (DayTimeController.FullDate < arrival - 1)
            {
                PlayerLoop.Frame(1f / 3f);
            }
            // Nobody arrives before the scheduled time.
            Assert.Empty(arrived);
            // The loop is bounded at 300 minutes past arrival, so a stuck carry still ends it and
            // the asserts below report the failure.
            while (DayTimeController.FullDate < arrival + 300 && !(arrived.Count == 2 && arrived.TrueForAll(w => w.ActorContaining == admission)))
            {
                PlayerLoop.Frame(1f / 3f);
            }
            _out.WriteLine(DayTimeController.Hour + ":" + DayTimeController.Minutes + " " + string.Join("; ", arrived.ConvertAll(w => w.name + " in " + w.ActorContaining?.name + " " + w.CurrentBehaviour?.Type)));
            Assert.Equal(2, arrived.Count);
            Assert.All(arrived, w => Assert.Same(admission, w.ActorContaining));
            Assert.All(arrived, w => Assert.Equal(1f, w.GetParam("wound_identified")));
        }

        // The train station screen as the HUD prefab holds it: the schedule tab and the staff shop tab with its nurses' element.
        private (CUITrainStation station, HUDTrainStationScheduleView schedule, HUDShopView shop, HUDShopPersonelElement nurses) StationScreen()
        {
            GameObject hud = J07Rig.HudRoot();
            GameObject entryGo = new GameObject("HUD_TrainScheduleEntry", typeof(RectTransform));
            // The entry is kept inactive before it is registered, so the pool template itself
            // stays asleep.
            entryGo.SetActive(false);
            entryGo.AddComponent<UnityEngine.UI.Button>();
            HUDTrainStationScheduleEntry entry = J17HospitalLevel.Wire(entryGo.AddComponent<HUDTrainStationScheduleEntry>());
            GameObject nurseIcon = new GameObject("NurseIcon", typeof(RectTransform));
            nurseIcon.transform.SetParent(entryGo.transform);
            GameObject nurseExtra = new GameObject("NurseExtra", typeof(RectTransform));
            nurseExtra.transform.SetParent(nurseIcon.transform);
            // There is one cargo item, for nurse_t1. Its count text sits on NurseIcon, and the
            // additional one sits on the child NurseExtra.
            PlayerLoop.SetField(entry, "items", new[]
            {
                new HUDTrainStationScheduleEntry.CargoItem
                {
                    id = "nurse_t1", icon = nurseIcon.AddComponent<UnityEngine.UI.Image>(), additionalIcon = nurseExtra.AddComponent<UnityEngine.UI.Image>(),
                    count = nurseIcon.AddComponent<TMPro.TextMeshProUGUI>(), additionalCount = nurseExtra.AddComponent<TMPro.TextMeshProUGUI>(),
                },
            });
            ObjectPool.RegisterPrefab("HUD_TrainScheduleEntry", entryGo);
            GameObject orderGo = new GameObject("HUD_TrainOrderEntry", typeof(RectTransform));
            orderGo.SetActive(false);
            J17HospitalLevel.Wire(orderGo.AddComponent<HUDTrainOrderEntry>());
            ObjectPool.RegisterPrefab("HUD_TrainOrderEntry", orderGo);

            HUDTrainStationScheduleView schedule = J17HospitalLevel.Wire(J07Rig.Inactive("Schedule").AddComponent<HUDTrainStationScheduleView>());
            // The pool names given here must match the names registered above.
            PlayerLoop.SetField(schedule, "entryPool", "HUD_TrainScheduleEntry");
            PlayerLoop.SetField(schedule, "scrollView", J20WardsTests.ScrollView(schedule.transform));
            HUDShopView shop = J17HospitalLevel.Wire(J07Rig.Inactive("StaffShop").AddComponent<HUDShopView>());
            PlayerLoop.SetField(shop, "summaryResourceLockit", "hiring_pts");
            PlayerLoop.SetField(shop, "maxSummaryListCount", 3);
            // This is track 1, whose next arrival the schedule entry is checked against.
            PlayerLoop.SetField(shop, "targetTracks", 1);
            HUDShopPersonelElement nurses = J21to25Level.View<HUDShopPersonelElement>("Nurses", shop.transform, e =>
            {
                e.gameObject.AddComponent<UnityEngine.UI.Button>();
                PlayerLoop.SetField(e, "unit", "nurse_t1");
            });
            PlayerLoop.SetField(shop, "shopElements", new HUDShopElement[] { nurses });
            CUITrainStation station = J07Rig.View<CUITrainStation>("CUI_TrainStation", hud.transform, schedule, shop);
            // Tab order is schedule then shop, so Switch2Right goes to the shop and Switch2Left
            // comes back.
            PlayerLoop.SetField(station, "childviewTabs", new[] { new GameObject("ScheduleTab"), new GameObject("ShopTab") });
            PlayerLoop.Frame();
            return (station, schedule, shop, nurses);
        }

        [Fact]
        public void Staff_ordered_in_the_station_shop_are_paid_in_hiring_points_listed_in_the_schedule_and_brought_by_train()
        {
            DayTimeController.ForceHour(8, 0);
            _level.Human.Resources["hiring_pts"] = 10;
            (CUITrainStation station, HUDTrainStationScheduleView schedule, HUDShopView shop, HUDShopPersonelElement nurses) = StationScreen();
            station.Activate();
            PlayerLoop.Frame();
            station.TryInvokeInput(HUDViewBase.INPT_Switch2Right, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            Assert.True(shop.isActiveAndEnabled);
            // Two nurses picked with the right arrow: 8 hiring points each.
            shop.Select(nurses);
            nurses.OnNavigate(Vector2.right);
            nurses.OnNavigate(Vector2.right);
            Assert.Equal(16, nurses.TotalCost);
            // Ten points do not pay for them: the summary shows, the order is refused.
            shop.TryInvokeOnAction(J17HospitalLevel.Performed());
            Assert.True(shop.SummaryActive);
            shop.TryInvokeOnAction(J17HospitalLevel.Performed());
            Assert.Empty(TrainController.AllEvents);
            _level.Human.Resources["hiring_pts"] = 20;
            // With 20 points the order goes through: 20 - 16 = 4 points are left, the summary
            // closes and the picks reset to 0.
            shop.TryInvokeOnAction(J17HospitalLevel.Performed());
            _out.WriteLine("ordered: hiring points left " + _level.Human.Resources["hiring_pts"] + ", summary " + shop.SummaryActive);
            Assert.False(shop.SummaryActive);
            Assert.Equal(4, _level.Human.Resources["hiring_pts"], 0);
            Assert.Equal(0, nurses.PickedCount);

            // The schedule tab lists the train with its two nurses.
            station.TryInvokeInput(HUDViewBase.INPT_Switch2Left, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            HUDScrollView list = PlayerLoop.GetField<HUDScrollView>(schedule, "scrollView");
            // Single fails unless exactly one train is listed.
            HUDTrainStationScheduleEntry entry = (HUDTrainStationScheduleEntry)System.Linq.Enumerable.Single(list.Elements);
            HUDTrainStationScheduleEntry.CargoItem item = PlayerLoop.GetField<HUDTrainStationScheduleEntry.CargoItem[]>(entry, "items")[0];
            _out.WriteLine("schedule: train at " + entry.Time + " carries " + item.count.text + " nurses");
            Assert.Equal(TrainController.GetNextArrivalTime(1, true), entry.Time);
            Assert.Equal("2", item.count.text);

            int before = _level.Human.Actors.CountActors("nurse");
            while (DayTimeController.FullDate < entry.Time + 10)
            {
                RunMinutes(10);
            }
            _out.WriteLine("nurses " + before + " -> " + _level.Human.Actors.CountActors("nurse"));
            Assert.Equal(before + 2, _level.Human.Actors.CountActors("nurse"));
        }

        [Fact]
        public void The_station_building_view_lists_each_coming_train_once_with_the_kind_of_its_cargo()
        {
            DayTimeController.ForceHour(8, 0);
            // The station's building view and its schedule subview, opened by selecting the station.
            GameObject hud = J07Rig.HudRoot();
            GameObject elementGo = new GameObject("HUD_TrainScheduleElement", typeof(RectTransform));
            elementGo.SetActive(false);
            J17HospitalLevel.Wire(elementGo.AddComponent<HUDTrainStationScheduleElement>());
            ObjectPool.RegisterPrefab("HUD_TrainScheduleElement", elementGo);
            HUDBuildingTrainStationView schedule = J17HospitalLevel.Wire(J07Rig.Inactive("StationSchedule").AddComponent<HUDBuildingTrainStationView>());
            PlayerLoop.SetField(schedule, "elementPool", "HUD_TrainScheduleElement");
            HUDBuildingView view = J07Rig.View<HUDBuildingView>("TrainStationView", hud.transform, schedule);
            PlayerLoop.SetField(view, "mainSubViews", 0);
            PlayerLoop.SetField(view, "buildingType", "train_station");
            PlayerLoop.Frame();
            List<HUDTrainStationScheduleElement> Open()
            {
                // Clearing the selection first makes each call select the station anew.
                _level.Human.Selection.ClearSelection();
                PlayerLoop.Frame();
                _level.Human.Selection.Select(_level.Human.Actors.FindBuilding("train_station"));
                PlayerLoop.Frame();
                view.ActivateSubView(0, true);
                PlayerLoop.Frame();
                List<HUDTrainStationScheduleElement> listed = PlayerLoop.GetField<List<HUDTrainStationScheduleElement>>(schedule, "trainScheduleList");
                foreach (HUDTrainStationScheduleElement element in listed)
                {
                    _out.WriteLine("listed: train at " + element.Time + " " + PlayerLoop.GetField<TMPro.TMP_Text>(element, "trainType").text);
                }
                return listed;
            }

            // Food and alcohol come on one cargo train.
            TrainController.CallToGiveResources(20, 0, "food");
            TrainController.CallToGiveResources(10, 0, "alcohol");
            List<HUDTrainStationScheduleElement> trains = Open();
            HUDTrainStationScheduleElement train = Assert.Single(trains);
            // The listed time is that of the first scheduled event.
            Assert.Equal(System.Linq.Enumerable.First(TrainController.AllEvents).ArrivalTime, train.Time);
            Assert.Equal(GameData.Lang["HUD_TrainStation_TrainType_Cargo"], PlayerLoop.GetField<TMPro.TMP_Text>(train, "trainType").text);
            // Nurses hired for the same hour ride with them: still one train, now a mixed one.
            TrainController.CallToGivePersonel(2, 0, "nurse_t1");
            train = Assert.Single(Open());
            Assert.Equal(GameData.Lang["HUD_TrainStation_TrainType_Mixed"], PlayerLoop.GetField<TMPro.TMP_Text>(train, "trainType").text);
        }
    }
}
