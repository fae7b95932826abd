/*
 * Runs level graphs on the FSM runtime and checks what their nodes leave behind. Each test builds
 * a ScriptableParentNode from a JSON string, fires it on a NodeThread or loads it through
 * GameFlowManager, and then advances PlayerLoop. The checks cover children shown under EventObject
 * holders, TempData keys, actor assignments and save data. Most graphs end in a
 * SetScenarioToLoadNode, and the LevelToLoad value it writes shows which output a node raised. The
 * named objects a graph looks up must exist before it is fired. J28EventsQuestsTests reuses
 * Scene.Log and ScriptSaveWorker from here.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J27 Level scripts: a level graph from Resources/Levels runs on the FSM runtime through its real nodes.
    public class J27LevelScriptTests : IDisposable
    {
        /// <summary>
        /// PlayerLoop, PlayersManager and TempData are reached statically, so each test resets all
        /// three to keep earlier state out. Without this, the Assert.Null checks on TempData keys
        /// would see values left by a previous test.
        /// </summary>
        public J27LevelScriptTests() { PlayerLoop.Reset(); PlayersManager.FlushPlayers(); TempData.Clear(); }
        /// <summary>
        /// TempData is left as it is here; the next test's constructor clears it.
        /// </summary>
        public void Dispose() { PlayerLoop.Reset(); PlayersManager.FlushPlayers(); }

        /// <summary>
        /// These helpers build the scene objects the graphs rely on. J28EventsQuestsTests calls Log
        /// from here.
        /// </summary>
        internal static class Scene
        {
            // A level's event object (EventObject) with child objects the script shows and hides.
            public static GameObject EventObject(string name, int children)
            {
                GameObject go = new GameObject(name);
                for (int i = 0; i < children; i++)
                {
                    GameObject child = new GameObject(name + "_" + i);
                    child.transform.SetParent(go.transform);
                    // Every child starts inactive, so Shown(go) stays false until the script
                    // activates all of them. With children set to 0, Shown is true from the start.
                    child.SetActive(false);
                }
                go.AddComponent<EventObject>();
                return go;
            }

            /// <summary>
            /// FromJsonOverwrite writes only the fields the JSON names into the fresh asset. The
            /// asset name is not in the JSON, so it is set by hand afterwards.
            /// </summary>
            public static ScriptableParentNode Graph(string name, string json)
            {
                ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
                JsonUtility.FromJsonOverwrite(json, graph);
                graph.name = name;
                return graph;
            }

            // The game's log while the action runs.
            public static string Log(Action action)
            {
                // The previous writer is restored in finally, so an action that throws does not
                // leave Console redirected for later tests. Callers only search the returned text
                // for substrings.
                System.IO.TextWriter console = Console.Out;
                System.IO.StringWriter log = new System.IO.StringWriter();
                Console.SetOut(log);
                try { action(); } finally { Console.SetOut(console); }
                return log.ToString();
            }

            // The human player as GameManager creates it on a level start (the level scene holds the draft-point quests manager it reads).
            public static PlayerHuman Player()
            {
                // The manager is created only when no instance exists, so calling Player more than
                // once in a test does not add a second one.
                if (MonoSingleton<DraftPointQuestsManager>.Instance == null) new GameObject("DraftPointQuests").AddComponent<DraftPointQuestsManager>();
                PlayerHuman player = new GameObject("Player").AddComponent<PlayerHuman>();
                player.Initialize("Player", 0, Color.white);
                // The player is registered with PlayersManager, whose list the test constructor
                // and Dispose flush.
                PlayersManager.AddPlayer(player);
                return player;
            }

            /// <summary>
            /// Returns true only when every direct child has activeSelf set; grandchildren are not
            /// checked. An object with no children counts as shown.
            /// </summary>
            public static bool Shown(GameObject go)
            {
                foreach (Transform child in go.transform)
                {
                    if (!child.gameObject.activeSelf) return false;
                }
                return true;
            }
        }

        [Fact]
        public void Chapter_1_shows_its_intro_for_ten_seconds_then_its_hint_at_thirty()
        {
            // Both holders are created before LoadLevel. The graph starts inside LoadLevel and
            // shows the intro at once, as the assert right after it shows, with no frame run.
            GameObject intro = Scene.EventObject("Intro_Chapter_1", 2);
            GameObject hint = Scene.EventObject("Hint_Chapter_1", 1);
            GameFlowManager flow = new GameObject("GameFlowManager").AddComponent<GameFlowManager>();
            flow.LoadLevel("Chapter_1");

            Assert.Equal("Chapter_1", TempData.GetString("LastLevel"));
            Assert.True(Scene.Shown(intro));
            Assert.False(Scene.Shown(hint));
            // 10.5 s leaves half a second of margin past the intro's ten seconds. By then the
            // intro children are hidden again and the hint is not yet shown.
            PlayerLoop.RunSeconds(10.5f);
            Assert.False(Scene.Shown(intro));
            Assert.False(Scene.Shown(hint));
            // The total is now 30.5 s, past the thirty-second hint. Showing the hint also sets the
            // TempData flag named after its holder.
            PlayerLoop.RunSeconds(20f);
            Assert.True(Scene.Shown(hint));
            Assert.True(TempData.GetFlag("Hint_Chapter_1"));
        }

        // The cinematic splash of a chapter end: a skip (two presses) raises onSkip, a finished clip raises vidReady.
        private const string SplashGraph = @"{
  ""nodes"": [
    { ""type"": ""LoadSplashNode"", ""name"": ""splash"" },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""skipped"", ""values"": [ { ""key"": ""scenario"", ""value"": ""skipped"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""ready"", ""values"": [ { ""key"": ""scenario"", ""value"": ""ready"" } ] }
  ],
  ""links"": [
    { ""from"": ""splash"", ""output"": ""onSkip"", ""to"": ""skipped"", ""input"": ""in"" },
    { ""from"": ""splash"", ""output"": ""vidReady"", ""to"": ""ready"", ""input"": ""in"" }
  ],
  ""start"": [ ""splash"" ]
}";

        /// <summary>
        /// The first skip press leaves LevelToLoad null, and the second routes through onSkip to
        /// the 'skipped' node. So the node counts presses before it raises onSkip.
        /// </summary>
        [Fact]
        public void Splash_node_raises_onSkip_on_the_second_skip_press()
        {
            new GameObject("Main Camera").AddComponent<Camera>();
            // Wiring and starting the graph happen inside FireThread. Logging that call shows that
            // neither onSkip nor vidReady is reported as an output the node does not create.
            string log = Scene.Log(() => NodeThread.GetThread().FireThread(Scene.Graph("Splash", SplashGraph).GetNode()));
            Assert.DoesNotContain("does not create", log);

            Events.Player.Input.OnSkipCinematic.Invoke();
            Assert.Null(TempData.GetString("LevelToLoad"));
            Events.Player.Input.OnSkipCinematic.Invoke();
            Assert.Equal("skipped", TempData.GetString("LevelToLoad"));
        }

        /// <summary>
        /// The splash graph is rewritten into a ControllerConditionableNode named mode, linked from
        /// outputs Keyboard and MouseKB. The log names Keyboard as an output this node does not
        /// create, yet the other link still runs and reaches 'ready'.
        /// </summary>
        [Fact]
        public void A_link_from_an_output_the_node_never_creates_is_reported_and_the_rest_of_the_graph_runs()
        {
            GameObject intro = Scene.EventObject("Intro", 1);
            // Replacing the quoted "splash" renames the node in its declaration, in both links and
            // in the start list at once. The type name LoadSplashNode holds no quoted "splash", so
            // it is replaced separately.
            string json = SplashGraph.Replace("\"splash\"", "\"mode\"").Replace("LoadSplashNode", "ControllerConditionableNode")
                .Replace("\"onSkip\"", "\"Keyboard\"").Replace("\"vidReady\"", "\"MouseKB\"");
            string log = Scene.Log(() => NodeThread.GetThread().FireThread(Scene.Graph("Mislinked", json).GetNode()));
            Assert.Contains("mode.Keyboard, an output ControllerConditionableNode does not create", log);
            Assert.Equal("ready", TempData.GetString("LevelToLoad"));
        }

        // The save containers the level script's state rests on (the level and players containers, which need the whole level scene, are left out).
        internal class ScriptSaveWorker : GameSaveWorker
        {
            /// <summary>
            /// The save tests assign the same instance to GameSave before saving and again after
            /// the reset. That way FindContainer returns the container the load has just filled.
            /// </summary>
            public ScriptSaveWorker()
            {
                // The save tests fetch this container back after LoadGameState to set its
                // LevelToLoad.
                AddContainer(new FSMGameSaveContainer());
                AddContainer(new ActorsGameSaveContainer());
                AddContainer(new PlayersGameSaveContainer());
                AddContainer(new BuildingGameSaveContainer());
                AddContainer(new BehavioursGameSaveContainer());
            }
        }

        /// <summary>
        /// Chapter_1 runs for 5 s, is saved, and all global state is wiped; then the scene is
        /// rebuilt and the save loaded. The intro then has 10 − 5 = 5 s left, so 5.5 s more hides
        /// it. Another 20 s shows the hint, the same 30.5 s of script time as the uninterrupted
        /// test.
        /// </summary>
        [Fact]
        public void Chapter_1_script_survives_a_save_and_load_mid_way()
        {
            ScriptSaveWorker worker = new ScriptSaveWorker();
            // GameSave works through the assigned worker, so the containers must be in place
            // before SaveGameState.
            Singleton<GameSave>.Instance.AssignWorker(worker);
            Scene.Player();
            Scene.EventObject("Intro_Chapter_1", 2);
            Scene.EventObject("Hint_Chapter_1", 1);
            new GameObject("GameFlowManager").AddComponent<GameFlowManager>().LoadLevel("Chapter_1");
            PlayerLoop.RunSeconds(5f);
            // The save is taken 5 s in, while the ten-second intro is still up.
            GameSave.SaveGameState("j27_chapter_1");

            // This is the same wipe the constructor does, so only the save carries the script's
            // progress forward.
            PlayerLoop.Reset();
            TempData.Clear();
            PlayersManager.FlushPlayers();
            Singleton<GameSave>.Instance.AssignWorker(worker);
            Scene.Player();
            // The holders are recreated under the same names, with inactive children, for the
            // restored script to show and hide.
            GameObject intro = Scene.EventObject("Intro_Chapter_1", 2);
            GameObject hint = Scene.EventObject("Hint_Chapter_1", 1);
            // LoadGameState runs first. The FSM container's LevelToLoad is then set by hand to the
            // level before LoadLevel is called.
            GameSave.LoadGameState("j27_chapter_1");
            worker.FindContainer<FSMGameSaveContainer>().LevelToLoad = "Chapter_1";
            new GameObject("GameFlowManager").AddComponent<GameFlowManager>().LoadLevel("Chapter_1");
            // Right after LoadLevel the intro is still hidden, unlike on a fresh load. Within
            // three frames the restore has finished, LoadPending is false and the intro is shown
            // again.
            Assert.False(Scene.Shown(intro));
            PlayerLoop.Run(3);
            Assert.False(GameSave.LoadPending);
            Assert.True(Scene.Shown(intro));
            // 5.5 s covers the intro's remaining five seconds with half a second to spare.
            PlayerLoop.RunSeconds(5.5f);
            Assert.False(Scene.Shown(intro));
            Assert.False(Scene.Shown(hint));
            PlayerLoop.RunSeconds(20f);
            Assert.True(Scene.Shown(hint));
        }

        // A quest node with two success conditions linked into its one "conditions" port.
        private const string TwoConditionQuest = @"{
  ""nodes"": [
    { ""type"": ""QuestNode"", ""name"": ""Q_Two"" },
    { ""type"": ""TriggerNode"", ""name"": ""three_minutes"", ""values"": [ { ""key"": ""TriggerType"", ""value"": ""14"" }, { ""key"": ""count"", ""value"": ""3"" } ] },
    { ""type"": ""TriggerNode"", ""name"": ""five_minutes"", ""values"": [ { ""key"": ""TriggerType"", ""value"": ""14"" }, { ""key"": ""count"", ""value"": ""5"" } ] }
  ],
  ""links"": [
    { ""from"": ""three_minutes"", ""output"": """", ""to"": ""Q_Two"", ""input"": ""conditions"" },
    { ""from"": ""five_minutes"", ""output"": """", ""to"": ""Q_Two"", ""input"": ""conditions"" }
  ],
  ""start"": [ ""Q_Two"" ]
}";

        /// <summary>
        /// The quest runs inside an event that fires at 8:00 through the J28 helpers. After that
        /// minute, Q_Two's saved data holds two progress entries, one per condition. So both links
        /// into the single conditions port reached the node.
        /// </summary>
        [Fact]
        public void Several_links_into_one_port_reach_the_node_as_one_condition_each()
        {
            J28EventsQuestsTests.Scene.Event("J27_Two", "J27Level", Scene.Graph("J27_Two", TwoConditionQuest),
                J28EventsQuestsTests.Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            // The level graph is empty; the event registered for chapter J27Level is what starts
            // the quest.
            GameFlowManager flow = J28EventsQuestsTests.Scene.Level("J27Level", Scene.Graph("J27Level", @"{ ""nodes"": [] }"));

            J28EventsQuestsTests.Scene.Minutes(8, 0, 1);
            flow.GetQuestDataForSave(out LevelGameSaveContainer.QuestData[] saved);
            Assert.Equal(2, Array.Find(saved, d => d.qst == "Q_Two").prg.Length);
        }

        // A node that waits for a pad button: B (Cancel) goes on to the next node.
        private const string WaitForCancel = @"{
  ""nodes"": [
    { ""type"": ""OnGamepadInputActionNode"", ""name"": ""wait_b"", ""values"": [ { ""key"": ""EnumValue"", ""value"": ""1"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""next"", ""values"": [ { ""key"": ""scenario"", ""value"": ""pressed"" } ] }
  ],
  ""links"": [ { ""from"": ""wait_b"", ""output"": ""out"", ""to"": ""next"", ""input"": ""in"" } ],
  ""start"": [ ""wait_b"" ]
}";

        /// <summary>
        /// Each call creates a new input action with the given name. When performed, it raises
        /// Events.UI.Input.OnAction with that name and the callback context, which is the event the
        /// waiting node reacts to.
        /// </summary>
        private static void Press(string actionName)
        {
            UnityEngine.InputSystem.InputAction action = new UnityEngine.InputSystem.InputAction(actionName);
            // The handler is attached before Enable and Trigger, so it is in place when Trigger
            // performs the action.
            action.performed += context => Events.UI.Input.OnAction.Invoke(actionName, context);
            action.Enable();
            action.Trigger();
            action.Release();
        }

        /// <summary>
        /// On the first thread, an 'Action' press plus a frame leaves the node waiting, and
        /// 'Cancel' moves it on at once without a frame. On the second thread, ForceEndThread(true)
        /// takes the thread out of NodeTicker's active list, and a later Cancel no longer reaches
        /// 'next'.
        /// </summary>
        [Fact]
        public void A_waiting_node_goes_on_only_on_its_own_input_and_a_forced_end_stops_the_thread()
        {
            NodeThread waiting = NodeThread.GetThread();
            waiting.FireThread(Scene.Graph("WaitB", WaitForCancel).GetNode());
            Press("Action");
            PlayerLoop.Frame();
            Assert.Null(TempData.GetString("LevelToLoad"));
            Press("Cancel");
            Assert.Equal("pressed", TempData.GetString("LevelToLoad"));

            // TempData is cleared so that any new LevelToLoad written by the second thread would
            // show.
            TempData.Clear();
            NodeThread stopped = NodeThread.GetThread();
            stopped.FireThread(Scene.Graph("WaitB", WaitForCancel).GetNode());
            Assert.Contains(stopped, NodeTicker.Instance.ActiveThreads);
            stopped.ForceEndThread(true);
            Press("Cancel");
            Assert.Null(TempData.GetString("LevelToLoad"));
            Assert.DoesNotContain(stopped, NodeTicker.Instance.ActiveThreads);
        }

        // A level script hands its starting nurse to the admission tent on the building's day shift (the first of two twelve-hour shifts; the clock stands at noon).
        private const string SpawnAndAssign = @"{
  ""nodes"": [
    { ""type"": ""SpawnActorSpecificAtPosNode"", ""name"": ""nurse"", ""values"": [ { ""key"": ""jobTier"", ""value"": ""nurse_t1"" }, { ""key"": ""name"", ""value"": ""Mary"" }, { ""key"": ""surname"", ""value"": ""Seacole"" }, { ""key"": ""pos"", ""value"": ""Staff_Start"" } ] },
    { ""type"": ""AssignJobToActorNode"", ""name"": ""to_admission"", ""values"": [ { ""key"": ""assign"", ""value"": ""tendWounded/ADS"" }, { ""key"": ""shift"", ""value"": ""1"" } ] }
  ],
  ""links"": [
    { ""from"": ""nurse"", ""output"": ""out"", ""to"": ""to_admission"", ""input"": ""in"" },
    { ""from"": ""nurse"", ""output"": ""actor"", ""to"": ""to_admission"", ""input"": ""actor"" }
  ],
  ""start"": [ ""nurse"" ]
}";

        /// <summary>
        /// The spawn node hands its actor to the assign node through the actor link. The test then
        /// finds that actor among all ActorHuman objects by surname.
        /// </summary>
        [Fact]
        public void A_spawned_nurse_assigned_by_the_script_goes_to_her_building_on_its_shift()
        {
            using J12Level level = new J12Level();
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding admission = level.Building("admission_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.AdmissionTentLoop, 4, SlotType.Worker, 2);
            // The tent's nurse shift type is set to Shift12H before the graph runs. This is why
            // shift value 1 in the graph comes out as Shift12H1.
            admission.GetCurrentBehaviour<AIBehaviourWorkerBuildingBase>(false).CurrentBuildingNursesShiftType = BuildingShiftType.Shift12H;
            // This is the EventPosition that the spawn node's pos value names, 10 units in front
            // of the tent at z = 20.
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(0f, 0f, 10f);

            NodeThread.GetThread().FireThread(Scene.Graph("Assign", SpawnAndAssign).GetNode());
            ActorHuman nurse = Array.Find(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), a => a.LastName == "Seacole");
            ActorSideDataWorker worker = nurse.GetSideData<ActorSideDataWorker>();
            Assert.Equal("admission_tent", worker.AssignedBuildingType);
            Assert.Equal(ActorSideDataWorker.ActorShiftType.Shift12H1, worker.AssignedShiftType);
            // 15 s covers the 10-unit walk from (0,0,10) to the tent at (0,0,20), and the nurse is
            // then inside it.
            PlayerLoop.RunSeconds(15f);
            Assert.Same(admission, nurse.ActorContaining);
        }

        [Fact]
        public void An_engineer_assigned_to_produce_medicine_works_in_the_pharmacy_on_that_product()
        {
            using J21to25Level level = new J21to25Level();
            // Freight is stocked and physical_medicine starts at 0, so the final amount counts
            // only what was made during the run.
            level.Human.Resources["freight"] = 50;
            level.Human.Resources["physical_medicine"] = 0;
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(15f, 0f, 0f);
            // This is the same spawn-and-assign graph, with the job tier and the assignment
            // swapped by string replacement.
            string json = SpawnAndAssign.Replace("nurse_t1", "engineer_t1").Replace("tendWounded/ADS", "produce/RedMed");

            NodeThread.GetThread().FireThread(Scene.Graph("Assign", json).GetNode());
            ActorHuman engineer = Array.Find(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), a => a.LastName == "Seacole");
            AIBehaviourProductionBuilding pharmacy = (AIBehaviourProductionBuilding)level.Human.Actors.FindBuilding("pharmacy").CurrentBehaviour;
            // The assignment 'produce/RedMed' comes out as physical_medicine being made for this
            // worker, checked before any frame runs.
            Assert.Equal("physical_medicine", pharmacy.GetResourceBeingCreated(engineer));
            PlayerLoop.RunSeconds(200f, 0.1f);
            Assert.Equal("Pharmacy", engineer.ActorContaining.ToString());
            // After 200 s the engineer is inside the Pharmacy and at least two units have been
            // produced.
            Assert.True(level.Human.Resources["physical_medicine"] >= 2);
        }

        [Fact]
        public void A_nurse_the_script_sets_to_produce_medicine_becomes_a_pharmacy_worker_on_that_product()
        {
            using J21to25Level level = new J21to25Level();
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(15f, 0f, 0f);

            // No frame is run after firing, so the job change to engineer and the product choice
            // are both in place once FireThread returns.
            NodeThread.GetThread().FireThread(Scene.Graph("Assign", SpawnAndAssign.Replace("tendWounded/ADS", "produce/RedMed")).GetNode());
            ActorHuman nurse = Array.Find(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), a => a.LastName == "Seacole");
            AIBehaviourProductionBuilding pharmacy = (AIBehaviourProductionBuilding)level.Human.Actors.FindBuilding("pharmacy").CurrentBehaviour;
            Assert.True(nurse.IsJob("engineer"));
            Assert.Equal("physical_medicine", pharmacy.GetResourceBeingCreated(nurse));
        }

        // The script sends its spawned nurse to a spot of the level for a while, then lets her go back to work.
        private const string SpawnAndSend = @"{
  ""nodes"": [
    { ""type"": ""SpawnActorSpecificAtPosNode"", ""name"": ""nurse"", ""values"": [ { ""key"": ""jobTier"", ""value"": ""nurse_t1"" }, { ""key"": ""name"", ""value"": ""Mary"" }, { ""key"": ""surname"", ""value"": ""Seacole"" }, { ""key"": ""pos"", ""value"": ""Staff_Start"" } ] },
    { ""type"": ""SendToLocationNode"", ""name"": ""to_trench"", ""values"": [ { ""key"": ""Location"", ""value"": ""Trench_Spot"" }, { ""key"": ""Duration"", ""value"": ""10"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""reached"", ""values"": [ { ""key"": ""scenario"", ""value"": ""reached"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""back"", ""values"": [ { ""key"": ""scenario"", ""value"": ""back"" } ] }
  ],
  ""links"": [
    { ""from"": ""nurse"", ""output"": ""out"", ""to"": ""to_trench"", ""input"": ""in"" },
    { ""from"": ""nurse"", ""output"": ""actor"", ""to"": ""to_trench"", ""input"": ""Units"" },
    { ""from"": ""to_trench"", ""output"": ""OnReachedDestination"", ""to"": ""reached"", ""input"": ""in"" },
    { ""from"": ""to_trench"", ""output"": ""out"", ""to"": ""back"", ""input"": ""in"" }
  ],
  ""start"": [ ""nurse"" ]
}";

        /// <summary>
        /// The spawn point at (0,0,10) and the spot at (30,0,-30) are 50 units apart (30 across, 40
        /// deep). At 10 s the nurse is still moving and OnReachedDestination has not fired. By 20 s
        /// it has fired and she is within 0.5 of the spot. At 25 s she is waiting there. By 33 s
        /// the out link has reached 'back', and by 73 s she is in the lodging.
        /// </summary>
        [Fact]
        public void A_spawned_nurse_sent_to_a_spot_walks_there_and_goes_back_to_work_when_her_time_is_up()
        {
            using J12Level level = new J12Level();
            ActorBuilding lodging = level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(0f, 0f, 10f);
            new GameObject("Trench_Spot").AddComponent<EventPosition>().transform.position = new Vector3(30f, 0f, -30f);

            NodeThread.GetThread().FireThread(Scene.Graph("Send", SpawnAndSend).GetNode());
            ActorHuman nurse = Array.Find(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), a => a.LastName == "Seacole");
            Vector3 spot = new Vector3(30f, 0f, -30f);
            PlayerLoop.RunSeconds(10f);
            // The nurse is still in MoveTo halfway, so OnReachedDestination has not yet reached
            // 'reached'.
            Assert.Equal(BehaviourType.MoveTo, nurse.CurrentBehaviour.Type);
            Assert.Null(TempData.GetString("LevelToLoad"));
            PlayerLoop.RunSeconds(10f);
            Assert.Equal("reached", TempData.GetString("LevelToLoad"));
            Assert.True(Vector3.Distance(spot, nurse.transform.position) < 0.5f);
            PlayerLoop.RunSeconds(5f);
            Assert.Equal(BehaviourType.WaitForTime, nurse.CurrentBehaviour.Type);
            // ten game minutes after she came (about a second each)
            PlayerLoop.RunSeconds(8f);
            Assert.Equal("back", TempData.GetString("LevelToLoad"));
            // After the send ends, the assignment reads staff_lodging, the only building built in
            // this level.
            Assert.Equal("staff_lodging", nurse.GetSideData<ActorSideDataWorker>().AssignedBuildingType);
            PlayerLoop.RunSeconds(40f);
            Assert.Same(lodging, nurse.ActorContaining);
        }

        // The script keeps the admission tent's doctors (a value node lists them) and sends its other staff back to the lodging.
        private const string KeepDoctors = @"{
  ""nodes"": [
    { ""type"": ""GetActorsAssignedToBuildingNode"", ""name"": ""doctors"", ""values"": [ { ""key"": ""building"", ""value"": ""admission_tent"" }, { ""key"": ""job"", ""value"": ""doctor"" } ] },
    { ""type"": ""UnassignOtherActorsNode"", ""name"": ""unassign"", ""values"": [ { ""key"": ""building"", ""value"": ""admission_tent"" } ] }
  ],
  ""links"": [ { ""from"": ""doctors"", ""output"": ""actors"", ""to"": ""unassign"", ""input"": ""actors"" } ],
  ""start"": [ ""unassign"" ]
}";

        /// <summary>
        /// The graph starts at the unassign node, which reads its actor list from the 'doctors'
        /// value node through the actors link. Of the three actors in admission_tent, the doctor
        /// stays and both nurses move to staff_lodging. The nurse in rehab_tent is untouched.
        /// </summary>
        [Fact]
        public void The_script_unassigns_all_but_the_listed_actors_of_a_building()
        {
            using J12Level level = new J12Level();
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            level.Building("admission_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.AdmissionTentLoop, 4, SlotType.Worker, 2);
            ActorHuman doctor = level.Human.Actors.CreateRandomActor("doctor");
            ActorHuman[] nurses = { level.Human.Actors.CreateRandomActor("nurse"), level.Human.Actors.CreateRandomActor("nurse") };
            ActorHuman elsewhere = level.Human.Actors.CreateRandomActor("nurse");
            elsewhere.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            // The roster is assigned by hand, so the script sees a known set of one doctor and two
            // nurses in the tent.
            foreach (ActorHuman actor in new[] { doctor, nurses[0], nurses[1] }) actor.GetSideData<ActorSideDataWorker>().AssignBuilding("admission_tent");

            NodeThread.GetThread().FireThread(Scene.Graph("Unassign", KeepDoctors).GetNode());
            Assert.Equal("admission_tent", doctor.GetSideData<ActorSideDataWorker>().AssignedBuildingType);
            Assert.All(nurses, n => Assert.Equal("staff_lodging", n.GetSideData<ActorSideDataWorker>().AssignedBuildingType));
            Assert.Equal("rehab_tent", elsewhere.GetSideData<ActorSideDataWorker>().AssignedBuildingType);
        }

        // The script waits for a complication during an operation (em_bleeding is one).
        private const string OnComplication = @"{
  ""nodes"": [
    { ""type"": ""OnOperationEventNode"", ""name"": ""complication"", ""values"": [ { ""key"": ""opEvent"", ""value"": ""OperationComplication"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""fired"", ""values"": [ { ""key"": ""scenario"", ""value"": ""fired"" } ] }
  ],
  ""links"": [ { ""from"": ""complication"", ""output"": ""out"", ""to"": ""fired"", ""input"": ""in"" } ],
  ""start"": [ ""complication"" ]
}";

        /// <summary>
        /// The patient's operation_force_success modifier and the TempData key forced_emergency set
        /// to em_bleeding prepare the operation. The graph is fired before the operation starts.
        /// RunUntil stops once the operation has an emergency pending. At that point its type is
        /// Complication and the waiting node has already written 'fired'.
        /// </summary>
        [Fact]
        public void The_script_waiting_for_a_complication_goes_on_when_an_operation_has_one()
        {
            J17HospitalLevel.Build();
            ActorHuman patient = J17HospitalLevel.Wounded("physical_2");
            patient.SetParamModifier("operation_force_success", 1);
            TempData.SetString("forced_emergency", "em_bleeding");
            NodeThread.GetThread().FireThread(Scene.Graph("Complication", OnComplication).GetNode());

            AIBehaviourOperate operation = J17HospitalLevel.Operate(J17HospitalLevel.Building("hospital_surgical_ward"), J17HospitalLevel.Staff("doctor"), patient);
            J17HospitalLevel.RunUntil(() => operation.EmergencyPending);
            Assert.Equal(EmergencyType.Complication, operation.CurrentEmergency.Type);
            Assert.Equal("fired", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void A_plague_spreads_slower_by_the_reduction_once_for_an_upgraded_surgical_ward()
        {
            using J21to25Level level = new J21to25Level();
            // The ward's upgrade tier is set before the plague node runs, so the node sees the
            // upgraded ward.
            level.Human.Actors.FindBuildingRoom("hospital_surgical_ward").SetUpgradeTier(2);
            NodeThread.GetThread().FireThread(Scene.Graph("Plague", @"{ ""nodes"": [ { ""type"": ""StartPlagueNode"", ""name"": ""plague"", ""values"": [
                { ""key"": ""spreadRate"", ""value"": ""10"" }, { ""key"": ""buildingUpgradeRateReductionPercent"", ""value"": ""50"" } ] } ], ""links"": [], ""start"": [ ""plague"" ] }").GetNode());
            // A spread rate of 10 with a 50 percent reduction gives a stored value of 9.5 scaled
            // by Actor.STAT_RESOLUTION and cast to int.
            Assert.Equal((int)(9.5f * Actor.STAT_RESOLUTION), level.Human.Metadata["spreadRate"]);
        }
    }
}
