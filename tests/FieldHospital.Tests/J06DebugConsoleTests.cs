using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J06 Debug console: the console the game creates on its first scene load runs typed lines against the live level.
    public class J06DebugConsoleTests : IDisposable
    {
        /// <summary>
        /// Each test starts on a fresh player loop, so the console and level of one test never
        /// reach the next.
        /// </summary>
        public J06DebugConsoleTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        /// <summary>
        /// Returns the console's last line, which is the command's reply only if the command
        /// printed one; otherwise it is an earlier line.
        /// </summary>
        private static string Run(DebugConsole console, string line)
        {
            console.OnCommand(line);
            return console.Lines.Last();
        }

        [Fact]
        public void Typed_lines_reach_their_commands_and_act_on_the_live_level()
        {
            J05Level.Start();
            DebugConsole console = DebugConsole.Instance;
            Assert.IsType<DebugConsoleFH>(console);
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);

            // resources and meta
            Run(console, "PlayerSetResource freight 50");
            Assert.Equal(50, human.Resources.GetAmount("freight"), 0);
            Run(console, "ChangeMetaParam morale 33");
            Assert.Equal("33", Run(console, "GetMetaParam morale"));
            // world and time: the two-argument overload gets both numbers
            Run(console, "ForceHour 14 15");
            Assert.Equal(14, DayTimeController.Hour);
            Assert.InRange(DayTimeController.Minutes, 14, 15); // ForceHour sets the minute a hair short of it
            // an artillery strike and two medics where the middle of the screen meets the level's terrain
            Run(console, "ArtilleryStrike");
            Assert.Equal(10f, PlayerLoop.GetField<float>(GameObject.Find("EventPosition").GetComponent<EventPosition>(), "randomisationRadius"));
            // events and quests read GameFlowManager's quest list
            Assert.Equal("No active quests found", Run(console, "QuestInfo"));
            // selection and actors: a random soldier gets selected, then hurt through the selection
            Assert.Equal("Found no actors of this type!", Run(console, "SelectRandomActor soldier"));
            ActorHuman soldier = human.Actors.CreateRandomActor("soldier");
            Run(console, "SelectRandomActor soldier");
            Assert.Same(soldier.gameObject, console.selected);
            Run(console, "ActorSetHealth 25");
            // ActorSetHealth takes a percentage of the maximum: 25 gives HealthMax / 4.
            Assert.Equal(soldier.HealthMax / 4, soldier.Health);
            Assert.Equal("Invalid job name - no actor found", Run(console, "ActorSpawn nobody 2 1"));
            // two medics where the camera looks, its root's place on the terrain
            Assert.StartsWith("Spawned actor", Run(console, "ActorSpawn medic_t1 2"));
            // Exactly two medics must stand on the camera root's terrain point, so a medic placed
            // anywhere else fails the count.
            Assert.Equal(2, human.Actors.GetAllActors().OfType<ActorHuman>().Count(a => a.IsJob("medic") && a.transform.position == new Vector3(40f, 0f, 60f)));
            console.Select(new GameObject("Crate"));
            Assert.Equal("Invalid building", Run(console, "BuildingListRooms"));
            // patients and saves
            Run(console, "OperationsAcceptAll");
            Run(console, "DebugSaveIntoLog");
            Assert.DoesNotContain(console.Lines, l => l.StartsWith("Error in"));
            // a cheat toggles
            Assert.Equal("allres on", Run(console, "allres"));
            Assert.Equal(1, DebugConsole.GetCheat("allres"));
            // The second toggle turns the cheat back off.
            Run(console, "allres");
            // an unknown command and a missing argument
            Assert.Equal("Unknown command Teleport with 0 argument(s)", Run(console, "Teleport"));
            // With one argument the two-argument PlayerSetResource is not matched and nothing
            // runs, so the amount below is still the 50 set earlier.
            Assert.Equal("Unknown command PlayerSetResource with 1 argument(s)", Run(console, "PlayerSetResource freight"));
            Assert.Equal(50, human.Resources.GetAmount("freight"), 0);
        }

        [Fact]
        public void Quest_commands_list_a_running_quest_and_force_its_triggers_to_the_end()
        {
            J05Level.Start();
            DebugConsole console = DebugConsole.Instance;
            GameFlowManager.InitializeQuest(new GameEventQuest.QuestRawData
            {
                questName = "supply_run",
                questDataType = GameEventQuest.QuestType.Quest,
                conditionsData = new[] { new GameEventFSMObject.TriggerData { trigger = GameEvent.TriggerType.BuyResource, name = "buy", required = true, properties = new[] { new GameEventFSMObject.TriggerData.Property { name = "count", intValue = 3 } } } },
                failConditionsData = new GameEventFSMObject.TriggerData[0],
            });
            // The quest list is private and read by reflection; Single also requires exactly one
            // quest with exactly one trigger.
            GameEventTrigger trigger = PlayerLoop.GetField<List<GameEventQuest>>(GameFlowManager.Instance, "_quests").Single().QuestTriggers.Single();

            console.OnCommand("QuestInfo");
            Assert.Equal("supply_run", console.Lines.Last());
            // Progress 0 against the "count" property of 3 given in the trigger data.
            Assert.Equal(" - BuyResource 0 / 3", Run(console, "QuestInfo supply_run"));
            Assert.Equal("Forcing quest finish...", Run(console, "QuestForce supply_run"));
            // Forcing the finish drives the trigger's progress up to its required 3.
            Assert.Equal(3, trigger.Progress);
            Assert.Equal("Quest not found!", Run(console, "QuestForce no_such_quest"));
        }
    }
}
