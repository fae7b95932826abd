/*
 * Tests of the field kitchen's feeding. Each instance builds a level, makes two nurses and a
 * doctor whose feedingTime is set to 13, sets morale to 500 and lets two seconds pass.
 * ChooseRation sets a ration through a real HUDKitchenSubview and returns the rationType that
 * TempData ends up holding. RunToHour places the clock ten minutes before an hour and runs on past
 * it, logging food, alcohol, morale and the first staff member's hunger and starvation states.
 */
using System;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J22 Kitchen and rations: the kitchen loop feeds at GameData's feeding times by the ration chosen in the view.
    public class J22KitchenTests : IDisposable
    {
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        private readonly ActorBuilding _kitchen;
        private readonly ActorHuman[] _staff;

        public J22KitchenTests(ITestOutputHelper output)
        {
            _out = output;
            _kitchen = _level.Building("field_kitchen");
            _staff = new[] { _level.Actor("nurse_t1"), _level.Actor("nurse_t1"), _level.Actor("doctor_t1") };
            foreach (ActorHuman actor in _staff)
            {
                // Setting feedingTime to 13 ties all three staff to the 13 o'clock meal that the
                // tests run into.
                actor.SetParamModifier("feedingTime", 13);
            }
            // Morale starts from 500, so a drop after a meal or a missed meal shows up as a value
            // below it.
            _level.Human.Metadata["globalMorale"] = 500;
            PlayerLoop.RunSeconds(2f);
        }

        public void Dispose() { _level.Dispose(); }

        /// <summary>
        /// The value returned is what the kitchen accepted, which can differ from the ration asked
        /// for, as with nutritious rations before the upgrade.
        /// </summary>
        private string ChooseRation(string ration)
        {
            HUDKitchenSubview view = J21to25Level.View<HUDKitchenSubview>("HUDKitchenSubview");
            view.SetRationType(ration);
            view.gameObject.SetActive(false);
            return TempData.GetString("rationType");
        }

        private void RunToHour(int hour)
        {
            // For hour 13 the clock is forced to 12:50, and the 15 seconds that follow are
            // expected to carry it past the hour.
            DayTimeController.ForceHour(hour - 1, 50);
            PlayerLoop.RunSeconds(15f);
            _out.WriteLine(string.Format("{0}:{1:00} food {2} alcohol {3} morale {4} hunger {5} starvation {6}", DayTimeController.Hour, DayTimeController.Minutes,
                _level.Human.Resources["food"], _level.Human.Resources["alcohol"], _level.Human.Metadata["globalMorale"], _staff[0].HasState("hunger"), _staff[0].HasState("starvation")));
        }

        [Fact]
        public void Half_rations_chosen_in_the_view_are_served_at_the_feeding_time_and_cost_morale()
        {
            _level.Human.Resources["food"] = 100;
            Assert.Equal("half_rations", ChooseRation("half_rations"));
            RunToHour(13);
            // Food goes from 100 to 98.5, so the three staff eat 1.5 in all, 0.5 a head, on half
            // rations.
            Assert.Equal(98.5, _level.Human.Resources["food"], 3);
            Assert.True(_level.Human.Metadata["globalMorale"] < 500);
            Assert.False(_staff[0].HasState("hunger"));
        }

        [Fact]
        public void Without_food_the_staff_go_hungry_then_starve_at_the_next_missed_meal()
        {
            _level.Human.Resources["food"] = 0;
            RunToHour(13);
            Assert.True(_staff[0].HasState("hunger"));
            Assert.True(_level.Human.Metadata["globalMorale"] < 500);
            // The meals at 19 and 7 bring the clock round to the next 13 o'clock meal, still
            // without food, which turns hunger into starvation.
            RunToHour(19);
            RunToHour(7);
            RunToHour(13);
            Assert.False(_staff[0].HasState("hunger"));
            Assert.True(_staff[0].HasState("starvation"));
            // With food restored, the next 13 o'clock meal clears starvation.
            _level.Human.Resources["food"] = 100;
            RunToHour(19);
            RunToHour(7);
            RunToHour(13);
            Assert.False(_staff[0].HasState("starvation"));
        }

        [Fact]
        public void Nutritious_rations_need_the_kitchen_upgrade_and_fall_back_to_normal_without_alcohol()
        {
            _level.Human.Resources["food"] = 100;
            // Normal rations are chosen first, so the refused nutritious request shows up as
            // rationType staying at normal.
            ChooseRation("normal_rations");
            Assert.Equal("normal_rations", ChooseRation("nutritious_rations"));
            BuildingRoom room = _kitchen.GetRoom();
            // Beginning and then finishing FKT_U3 applies the upgrade that nutritious rations
            // need.
            room.BeginConstruction("FKT_U3");
            room.FinishConstruction("FKT_U3");
            Assert.Equal("nutritious_rations", ChooseRation("nutritious_rations"));
            _level.Human.Resources["alcohol"] = 1;
            RunToHour(13);
            // 1.5 food and 0.5 alcohol a head: the first two eat well, then the alcohol runs out.
            Assert.Equal("normal_rations", TempData.GetString("rationType"));
            Assert.True(_level.Human.Resources["alcohol"] < 0.01);
            // The rest eat normal rations; nobody goes hungry.
            Assert.DoesNotContain(_staff, actor => actor.HasState("hunger"));
        }
    }
}
