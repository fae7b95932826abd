/*
 * Tests of the player's resources: adding, spending, warehouse caps and their upgrades, passive
 * drafts and freight income with its bonus, and an engineer turning freight into medicine in the
 * pharmacy. Each test gets a freshly hosted level, disposed afterwards; Res is shorthand for the
 * human player's resource container.
 */
using System;
using System.Collections.Generic;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J23 Resources, warehouse, production (the shop and its trains: J24TrainsTests).
    public class J23ResourcesTests : IDisposable
    {
        private readonly J21to25Level _level = new J21to25Level();
        private readonly ITestOutputHelper _out;
        public J23ResourcesTests(ITestOutputHelper output) { _out = output; }
        public void Dispose() { _level.Dispose(); }

        private PlayerResourcesContainer Res => _level.Human.Resources;

        [Fact]
        public void Resources_change_are_spent_and_capped_by_the_warehouse_tier()
        {
            ActorBuilding warehouse = _level.Building("warehouse");
            // At warehouse tier 0 the food cap is 200, so adding 1000 leaves 200. Alcohol gets 30,
            // which the spending check below relies on.
            Res.ChangeAmount("food", 1000);
            Res.ChangeAmount("alcohol", 30);
            _out.WriteLine("tier 0: food " + Res["food"] + " cap " + Res.GetCurrentCap("food") + ", loop " + warehouse.CurrentBehaviour);
            Assert.Equal(200, Res["food"]);
            // Tier 1 raises the food cap to 350, so a further 1000 stops at 350.
            warehouse.GetRoom().SetUpgradeTier(1);
            Res.ChangeAmount("food", 1000);
            _out.WriteLine("tier 1: food " + Res["food"] + " cap " + Res.GetCurrentCap("food"));
            Assert.Equal(350, Res["food"]);
            // the red warehouse upgrade doubles the physical medicine cap of the tier
            Assert.Equal(200, Res.GetCurrentCap("physical_medicine"));
            warehouse.GetRoom().FinishConstruction("RWH_U3", true);
            Assert.Equal(400, Res.GetCurrentCap("physical_medicine"));
            // Taking away more than is held floors the amount at 0.
            Res.ChangeAmount("food", -1000);
            Assert.Equal(0, Res["food"]);
            // Military drafts have no cap.
            Res.ChangeAmount("military_drafts", 100000);
            Assert.Equal(100000, Res["military_drafts"], 0);

            // Setting food directly to 300 goes through the indexer, not ChangeAmount. With 30
            // alcohol, a cost of 40 is refused and 20 is accepted; spending leaves 300 - 100 = 200
            // food and 30 - 20 = 10 alcohol.
            Res["food"] = 300;
            Dictionary<string, double> cost = new Dictionary<string, double> { { "food", 100 }, { "alcohol", 40 } };
            Assert.False(Res.HasSufficient(cost));
            cost["alcohol"] = 20;
            Assert.True(Res.HasSufficient(cost));
            Res.Spend(cost);
            _out.WriteLine("after spending: food " + Res["food"] + " alcohol " + Res["alcohol"]);
            Assert.Equal(200, Res["food"]);
            Assert.Equal(10, Res["alcohol"]);
        }

        [Fact]
        public void Drafts_and_freight_come_in_passively_and_the_drafts_bonus_raises_the_income()
        {
            // what came in while the level loaded
            double drafts0 = Res["military_drafts"], freight0 = Res["freight"];
            PlayerLoop.RunSeconds(10f);
            double drafts = Res["military_drafts"] - drafts0;
            double freight = Res["freight"] - freight0;
            _out.WriteLine("10 s: drafts " + drafts + " freight " + freight);
            Assert.True(drafts > 0 && freight > 0);
            // passive_income 5 and 2 a minute: drafts come 2.5 times faster than freight.
            Assert.Equal(2.5, drafts / freight, 2);
            // A bonus of 100 doubles the drafts income: the second ten seconds must bring twice
            // the drafts of the first, within one decimal place.
            _level.Human.Metadata["drafts_income_bonus"] = 100;
            PlayerLoop.RunSeconds(10f);
            _out.WriteLine("20 s with +100%: drafts " + Res["military_drafts"] + " freight " + Res["freight"]);
            Assert.Equal(2 * drafts, Res["military_drafts"] - drafts0 - drafts, 1);
        }

        [Fact]
        public void An_engineer_assigned_to_the_pharmacy_turns_freight_into_medicine()
        {
            _level.Human.Resources["physical_medicine"] = 0;
            ActorHuman engineer = _level.Actor("engineer_t1");
            // The engineer starts away from the pharmacy and has to walk there before producing.
            engineer.transform.position = new Vector3(15f, 0f, 0f);
            // CUIWorkersAssignmentProduction: the worker is assigned to the product it makes.
            ActorSideDataWorker worker = engineer.GetSideData<ActorSideDataWorker>();
            // A 24-hour shift keeps the engineer on duty for the whole run.
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
            worker.AssignBuilding("physical_medicine", true);
            PlayerLoop.RunSeconds(30f, 0.1f);
            _out.WriteLine("engineer " + engineer.ActorContaining + "/" + engineer.CurrentBehaviour);
            Assert.Equal("Pharmacy", engineer.ActorContaining.ToString());
            // Freight is given only after the engineer is inside the pharmacy, and production has
            // 200 seconds to turn it into medicine.
            _level.Human.Resources["freight"] = 50;
            PlayerLoop.RunSeconds(200f, 0.1f);
            _out.WriteLine("200 s: freight " + Res["freight"] + " medicine " + Res["physical_medicine"]);
            // A unit a game hour (production_time 1), each costing one freight.
            Assert.True(Res["physical_medicine"] >= 2);
        }
    }
}
