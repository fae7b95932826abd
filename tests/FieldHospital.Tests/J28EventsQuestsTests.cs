/*
 * Tests FSM level events and quests. Events are registered as assets under Events/, with triggers
 * and a chapter mask naming the level, and the level graph is registered under Levels/ and loaded
 * through GameFlowManager. The tests then drive game minutes, actor creation or deaths to fire the
 * triggers. A QuestNode turns the TriggerNodes linked into its ports into success and fail
 * conditions, seen through the Quest OnStart/OnSuccess/OnFail events and the LevelToLoad written
 * by SetScenarioToLoadNode outputs. The Scene helpers fill private fields through
 * PlayerLoop.SetField and record event subscriptions so Dispose can remove them.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FSM;
using UnityEngine;
using TMPro;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J28 Events and quests: FSM events from their container, their triggers, QuestNode -> GameEventQuest -> node outputs.
    public class J28EventsQuestsTests : IDisposable
    {
        /// <summary>
        /// This is the same static-state reset as in J27LevelScriptTests.
        /// </summary>
        public J28EventsQuestsTests() { PlayerLoop.Reset(); PlayersManager.FlushPlayers(); TempData.Clear(); }
        /// <summary>
        /// Handlers are detached before the reset, since the quest events are static and would
        /// otherwise keep recording into an earlier test's lists.
        /// </summary>
        public void Dispose() { Scene.Unsubscribe(); PlayerLoop.Reset(); PlayersManager.FlushPlayers(); }

        // A quest whose success is three game minutes and whose failure is the event "J28_Raid" firing.
        private const string QuestGraph = @"{
  ""nodes"": [
    { ""type"": ""QuestNode"", ""name"": ""Q_Supplies"" },
    { ""type"": ""TriggerNode"", ""name"": ""wait_minutes"", ""values"": [ { ""key"": ""TriggerType"", ""value"": ""14"" }, { ""key"": ""count"", ""value"": ""3"" } ] },
    { ""type"": ""TriggerNode"", ""name"": ""raid"", ""values"": [ { ""key"": ""TriggerType"", ""value"": ""65536"" }, { ""key"": ""event"", ""value"": ""J28_Raid"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""won"", ""values"": [ { ""key"": ""scenario"", ""value"": ""won"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""lost"", ""values"": [ { ""key"": ""scenario"", ""value"": ""lost"" } ] }
  ],
  ""links"": [
    { ""from"": ""wait_minutes"", ""output"": """", ""to"": ""Q_Supplies"", ""input"": ""conditions"" },
    { ""from"": ""raid"", ""output"": """", ""to"": ""Q_Supplies"", ""input"": ""failConditions"" },
    { ""from"": ""Q_Supplies"", ""output"": ""success"", ""to"": ""won"", ""input"": ""in"" },
    { ""from"": ""Q_Supplies"", ""output"": ""fail"", ""to"": ""lost"", ""input"": ""in"" }
  ],
  ""start"": [ ""Q_Supplies"" ]
}";

        internal static class Scene
        {
            /// <summary>
            /// Each (event, handler) pair that Quests subscribes is stored here so Unsubscribe can
            /// detach the same delegate. The list is static and keeps growing until Unsubscribe
            /// clears it.
            /// </summary>
            private static readonly List<(Base.Events.Event<GameEventQuest>, Action<GameEventQuest>)> Subscriptions = new List<(Base.Events.Event<GameEventQuest>, Action<GameEventQuest>)>();

            // The names of the quests an event reports (the subscription ends with the test).
            public static List<string> Quests(Base.Events.Event<GameEventQuest> ev, Action<GameEventQuest> also = null)
            {
                List<string> names = new List<string>();
                // The handler appends the name before calling also. The returned list is the one
                // it appends to, so callers see names as the events fire.
                Action<GameEventQuest> handler = q => { names.Add(q.QuestName); also?.Invoke(q); };
                ev.Subscribe(handler);
                Subscriptions.Add((ev, handler));
                return names;
            }

            public static void Unsubscribe()
            {
                // Handlers are detached in the order they were added, and the list is emptied, so
                // a second call does nothing.
                foreach ((Base.Events.Event<GameEventQuest> ev, Action<GameEventQuest> handler) in Subscriptions) ev.Unsubscribe(handler);
                Subscriptions.Clear();
            }

            public static ScriptableParentNode Graph(string name, string json)
            {
                ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
                JsonUtility.FromJsonOverwrite(json, graph);
                graph.name = name;
                return graph;
            }

            /// <summary>
            /// The trigger data's name is the enum name. Each (name, value, text) tuple becomes one
            /// property: ('hour', 8, null) gives intValue 8 and a null stringValue. With no tuples,
            /// the properties array is empty.
            /// </summary>
            public static GameEventFSMObject.TriggerData Trigger(GameEvent.TriggerType type, params (string name, int value, string text)[] properties)
            {
                GameEventFSMObject.TriggerData data = new GameEventFSMObject.TriggerData { trigger = type, name = type.ToString(), properties = new GameEventFSMObject.TriggerData.Property[properties.Length] };
                for (int i = 0; i < properties.Length; i++)
                {
                    data.properties[i] = new GameEventFSMObject.TriggerData.Property { name = properties[i].name, intValue = properties[i].value, stringValue = properties[i].text };
                }
                return data;
            }

            // An FSM event asset of the Resources "Events" folder.
            public static GameEventFSMObject Event(string name, string chapters, ScriptableParentNode graph, params GameEventFSMObject.TriggerData[] triggers)
            {
                GameEventFSMObject ev = ScriptableObject.CreateInstance<GameEventFSMObject>();
                ev.name = name;
                // The private fields are set by name: the given triggers, no fail triggers, a
                // trigger chance of 100, one-time, the chapter mask and the graph. The tests
                // register events before Scene.Level loads the level.
                PlayerLoop.SetField(ev, "triggers", triggers);
                PlayerLoop.SetField(ev, "failTriggers", new GameEventFSMObject.TriggerData[0]);
                PlayerLoop.SetField(ev, "triggerChance", 100);
                PlayerLoop.SetField(ev, "oneTime", true);
                PlayerLoop.SetField(ev, "chaptersMask", chapters);
                PlayerLoop.SetField(ev, "node", graph);
                PlayerLoop.RegisterAsset("Events/" + name, ev);
                return ev;
            }

            // The level scene's flow manager with the level graph of Resources "Levels/<level>".
            public static GameFlowManager Level(string level, ScriptableParentNode graph)
            {
                // The graph is registered under the level's name before LoadLevel is called with
                // that name.
                PlayerLoop.RegisterAsset("Levels/" + level, graph);
                GameFlowManager flow = new GameObject("GameFlowManager").AddComponent<GameFlowManager>();
                flow.LoadLevel(level);
                return flow;
            }

            // The level HUD's main quest banner.
            public static GameObject MainQuestBanner(out TMP_Text title, out TMP_Text description, out TMP_Text time)
            {
                GameObject banner = new GameObject("HUDMainQuest");
                // The banner is filled while inactive and activated at the end. The test then
                // finds it inactive again, so the HUD hides itself once it starts.
                banner.SetActive(false);
                banner.AddComponent<RectTransform>();
                HUDMainQuest quest = banner.AddComponent<HUDMainQuest>();
                banner.AddComponent<HUDMainQuestManager>();
                // Each field is backed by a named child. Title, description and time texts go back
                // to the test through the out parameters.
                PlayerLoop.SetField(quest, "QuestDummy", Child(banner, "Dummy").AddComponent<RectTransform>().gameObject);
                PlayerLoop.SetField(quest, "questAnimator", banner.AddComponent<Animator>());
                PlayerLoop.SetField(quest, "questObjectives", Child(banner, "Objectives").transform);
                PlayerLoop.SetField(quest, "mainQuestDesc", description = Child(banner, "Description").AddComponent<TextMeshProUGUI>());
                PlayerLoop.SetField(quest, "questNameText", title = Child(banner, "Title").AddComponent<TextMeshProUGUI>());
                PlayerLoop.SetField(quest, "questTimeText", time = Child(banner, "Time").AddComponent<TextMeshProUGUI>());
                PlayerLoop.SetField(quest, "questTimeHiddenText", Child(banner, "TimeHidden").AddComponent<TextMeshProUGUI>());
                GameObject location = Child(banner, "Location");
                // The Location child carries a Button next to the HUDButton stored in
                // questLocationButton.
                location.AddComponent<Button>();
                PlayerLoop.SetField(quest, "questLocationButton", location.AddComponent<HUDButton>());
                banner.SetActive(true);
                return banner;
            }

            private static GameObject Child(GameObject parent, string name)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent.transform);
                return go;
            }

            // The level's draft-point quests manager with its quests, and the human player as GameManager creates it.
            public static PlayerHuman Player(params DraftPointQuestsManager.DraftPointQuest[] draftQuests)
            {
                GameObject go = new GameObject("DraftPointQuests");
                // The quest list is set while the object is inactive and the object is then
                // activated, so the manager starts with these quests. With no arguments, the list
                // is an empty array.
                go.SetActive(false);
                PlayerLoop.SetField(go.AddComponent<DraftPointQuestsManager>(), "draftPointQuests", draftQuests);
                go.SetActive(true);
                // This is the same human player setup as J27LevelScriptTests.Scene.Player.
                PlayerHuman player = new GameObject("Player").AddComponent<PlayerHuman>();
                player.Initialize("Player", 0, Color.white);
                PlayersManager.AddPlayer(player);
                return player;
            }

            // The HQ telegraph line: the order travels along its poles for "duration" seconds.
            public static void TelegraphLine(float duration)
            {
                GameObject line = new GameObject("TelegraphLine");
                // The line is built inactive, with three particle-system poles at x = 0, 10 and
                // 20, a flat height curve from 0 to 0, and a 0.5 s final delay, and is then
                // activated. With a duration of 2, the quest test sees nothing at 2 s and its
                // quest started by 3 s.
                line.SetActive(false);
                TelegraphicLineSignal signal = line.AddComponent<TelegraphicLineSignal>();
                ParticleSystem[] poles = new ParticleSystem[3];
                for (int i = 0; i < poles.Length; i++)
                {
                    poles[i] = Child(line, "Pole" + i).AddComponent<ParticleSystem>();
                    poles[i].transform.position = new Vector3(i * 10f, 0f, 0f);
                }
                PlayerLoop.SetField(signal, "points", poles);
                PlayerLoop.SetField(signal, "electricSignal", Child(line, "Signal").AddComponent<ParticleSystem>());
                PlayerLoop.SetField(signal, "shaderEffectPivot", Child(line, "Pivot").transform);
                PlayerLoop.SetField(signal, "heightOffset", AnimationCurve.Linear(0f, 0f, 1f, 0f));
                PlayerLoop.SetField(signal, "finalDelay", 0.5f);
                PlayerLoop.SetField(line.AddComponent<TelegraphLineOrder>(), "duration", duration);
                line.SetActive(true);
            }

            // The pooled bubble prefab and a level event position it can float over.
            public static void BubblePlace(string position)
            {
                GameObject bubble = new GameObject("HUD_BubbleQuest");
                // The inactive prefab is registered in ObjectPool under HUD_BubbleQuest, with a
                // collider and a Selection so the player's selection can pick it. The
                // EventPosition named by position is what the spawn node's Location refers to.
                bubble.SetActive(false);
                bubble.AddComponent<SphereCollider>();
                bubble.AddComponent<Selection>();
                bubble.AddComponent<BubbleQuestHandle>();
                ObjectPool.RegisterPrefab("HUD_BubbleQuest", bubble);
                new GameObject(position).AddComponent<EventPosition>();
            }

            /// <summary>
            /// Raises OnMinutePass for count consecutive minutes of one hour: Minutes(7, 58, 2)
            /// raises 7:58 and 7:59. The hour is fixed and minutes are not wrapped.
            /// </summary>
            public static void Minutes(int hour, int from, int count)
            {
                for (int m = from; m < from + count; m++)
                {
                    Events.Gameplay.Time.OnMinutePass.Invoke(hour, m);
                }
            }
        }

        /// <summary>
        /// The event fires at 8:00 through its OnTime trigger: 7:58 and 7:59 start nothing, and
        /// 8:00 starts Q_Supplies. After 8:01 and 8:02 nothing is won yet, and at 8:03, the third
        /// minute after the start, success routes to 'won'.
        /// </summary>
        [Fact]
        public void Level_event_fires_on_its_trigger_and_its_quest_node_raises_success()
        {
            Scene.Event("J28_Supplies", "J28Level", Scene.Graph("J28_Supplies", QuestGraph), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            List<string> started = Scene.Quests(Events.Gameplay.Quest.OnStart);

            Scene.Minutes(7, 58, 2);
            Assert.Empty(started);
            Scene.Minutes(8, 0, 1);
            Assert.Equal(new[] { "Q_Supplies" }, started);
            Scene.Minutes(8, 1, 2);
            Assert.Null(TempData.GetString("LevelToLoad"));
            Scene.Minutes(8, 3, 1);
            Assert.Equal("won", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void Level_event_on_more_than_one_nurse_waits_until_the_second_nurse_comes()
        {
            using J12Level level = new J12Level();
            string graph = @"{ ""nodes"": [ { ""type"": ""SetScenarioToLoadNode"", ""name"": ""fired"", ""values"": [ { ""key"": ""scenario"", ""value"": ""fired"" } ] } ], ""links"": [], ""start"": [ ""fired"" ] }";
            // With compare 2, countUnits 1 and job nurse, the first nurse leaves the trigger quiet
            // and the second fires it. The trigger is checked as each actor is created, with no
            // frame run.
            Scene.Event("J28_Nurses", "J28Level", Scene.Graph("J28_Nurses", graph), Scene.Trigger(GameEvent.TriggerType.HaveXUnitsOfType, ("compare", 2, null), ("countUnits", 1, null), ("job", 0, "nurse")));
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));

            Assert.Null(TempData.GetString("LevelToLoad"));
            level.Human.Actors.CreateRandomActor("nurse");
            Assert.Null(TempData.GetString("LevelToLoad"));
            level.Human.Actors.CreateRandomActor("nurse");
            Assert.Equal("fired", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void Level_event_on_deaths_in_admission_counts_a_patient_waiting_for_a_regular_operation()
        {
            using J12Level level = new J12Level();
            ActorBuilding admission = level.Building("admission_tent", 3, new Vector3(0f, 0f, 20f), BehaviourType.Null, 0, SlotType.Worker, 2);
            string graph = @"{ ""nodes"": [ { ""type"": ""SetScenarioToLoadNode"", ""name"": ""fired"", ""values"": [ { ""key"": ""scenario"", ""value"": ""fired"" } ] } ], ""links"": [], ""start"": [ ""fired"" ] }";
            Scene.Event("J28_Died", "J28Level", Scene.Graph("J28_Died", graph), Scene.Trigger(GameEvent.TriggerType.PatientsDiedInAdmission, ("count", 1, null), ("waitingOpRegular", 1, null)));
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));

            ActorHuman patient = level.Human.Actors.CreateRandomActor("soldier");
            // The soldier enters as a patient, is marked ready_for_operation and is then killed.
            // The body is still in the tent, and the count-1 trigger has fired.
            admission.Holder.ActorEnter(patient, SlotType.Patient);
            patient.SetParamModifier("ready_for_operation", 1);
            patient.KillActor();
            Assert.Same(admission, patient.ActorContaining);
            Assert.Equal("fired", TempData.GetString("LevelToLoad"));
        }

        // Chapter_1's shipped triage event, on the host's level: its trigger is the first two wounded brought into the admission tent.
        // A save taken while its quest runs continues with the quest in the HUD's quest list.
        [Fact]
        public void Chapter_1s_triage_event_fires_when_its_wounded_reach_the_admission_tent_and_gives_its_quest_that_a_save_keeps()
        {
            int inTent = 0;
            // Counts soldiers inside an object named admission_tent. It runs inside the OnStart
            // handler, so inTent holds the count at the moment the quest starts.
            Func<int> woundedInTent = () => Array.FindAll(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), a => a.Job.StartsWith("soldier") && a.ActorContaining != null && a.ActorContaining.name == "admission_tent").Length;
            List<string> started = Scene.Quests(Events.Gameplay.Quest.OnStart, q => inTent = woundedInTent());
            // J05Level.Start sets up the shipped Chapter_1 level; no quest has started yet at that
            // point.
            J05Level.Start();
            Assert.Empty(started);

            // This runs up to 180 s, until a quest starts. That quest must be the triage one, with
            // exactly two soldiers in the tent when it starts.
            J17HospitalLevel.RunUntil(() => started.Count > 0, 180f);
            Assert.Equal(new[] { "Q_Chapter_1_Triage" }, started);
            Assert.Equal(2, inTent);

            GameSave.SaveGameState("j28_triage");
            // The load runs until LoadPending clears, with its console output captured. The output
            // must hold no [Error] line, and HUDQuestManager's private quests list must hold the
            // triage quest again.
            string log = J27LevelScriptTests.Scene.Log(() => { GameSave.LoadGameState("j28_triage"); J05Level.RunWhile(() => GameSave.LoadPending); });
            Assert.DoesNotContain("[Error]", log);
            Assert.Contains(PlayerLoop.GetField<List<HUDQuest>>(MonoSingleton<HUDQuestManager>.Instance, "quests"), q => q.Quest.QuestName == "Q_Chapter_1_Triage");
        }

        [Fact]
        public void A_raid_event_firing_fails_the_quest_and_later_minutes_do_not_win_it()
        {
            // The supply quest starts at 8:00, and the raid event, whose firing is the quest's
            // fail condition, fires at 8:01.
            Scene.Event("J28_Supplies", "J28Level", Scene.Graph("J28_Supplies", QuestGraph), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Event("J28_Raid", "J28Level", Scene.Graph("J28_Raid", @"{ ""nodes"": [] }"), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 1, null)));
            GameFlowManager flow = Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            List<string> failed = Scene.Quests(Events.Gameplay.Quest.OnFail);

            Scene.Minutes(8, 0, 1);
            flow.GetQuestDataForSave(out LevelGameSaveContainer.QuestData[] saved);
            LevelGameSaveContainer.QuestData quest = Array.Find(saved, d => d.qst == "Q_Supplies");
            Assert.Equal((int)GameEvent.EventType.Quest, quest.typ);
            // Right after the start, the saved quest has type Quest and a single progress value of
            // 0, one entry for its one success condition. The fail condition adds none.
            Assert.Equal(new[] { 0f }, quest.prg);
            Scene.Minutes(8, 1, 1);
            Assert.Equal(new[] { "Q_Supplies" }, failed);
            Assert.Equal("lost", TempData.GetString("LevelToLoad"));
            // Five more minutes, past the three that success needs, leave 'lost' in place, so a
            // failed quest does not also win.
            Scene.Minutes(8, 2, 5);
            Assert.Equal("lost", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void A_raid_failing_a_quest_with_a_trigger_delay_loses_it_when_the_delay_is_up()
        {
            // A triggerDelay of 2 is added by replacing the QuestNode's JSON declaration.
            string graph = QuestGraph.Replace(@"{ ""type"": ""QuestNode"", ""name"": ""Q_Supplies"" }", @"{ ""type"": ""QuestNode"", ""name"": ""Q_Supplies"", ""values"": [ { ""key"": ""triggerDelay"", ""value"": ""2"" } ] }");
            Scene.Event("J28_Supplies", "J28Level", Scene.Graph("J28_Supplies", graph), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Event("J28_Raid", "J28Level", Scene.Graph("J28_Raid", @"{ ""nodes"": [] }"), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 1, null)));
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            List<string> failed = Scene.Quests(Events.Gameplay.Quest.OnFail);
            List<string> succeeded = Scene.Quests(Events.Gameplay.Quest.OnSuccess);

            // The raid fires at 8:01, but the quest has not failed by the end of that minute. The
            // failure lands during 8:02–8:04, OnSuccess stays empty even though 8:03 completes
            // three minutes, and LevelToLoad ends as 'lost'.
            Scene.Minutes(8, 0, 2);
            Assert.Empty(failed);
            Scene.Minutes(8, 2, 3);
            Assert.Equal(new[] { "Q_Supplies" }, failed);
            Assert.Empty(succeeded);
            Assert.Equal("lost", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void Main_quest_node_fills_the_banner_and_show_hide_node_hides_it()
        {
            GameObject banner = Scene.MainQuestBanner(out TMP_Text title, out TMP_Text description, out TMP_Text time);
            Assert.False(banner.activeSelf);
            string graph = @"{
  ""nodes"": [
    { ""type"": ""MainQuestNode"", ""name"": ""main"", ""values"": [ { ""key"": ""MainQuestTitle"", ""value"": ""mq_hold_the_line"" }, { ""key"": ""MainQuestDesc"", ""value"": ""mq_hold_the_line_desc"" }, { ""key"": ""MainQuestTime"", ""value"": ""1500"" } ] },
    { ""type"": ""ShowHideMainQuestNode"", ""name"": ""hide"", ""values"": [ { ""key"": ""Show"", ""value"": ""false"" } ] }
  ],
  ""links"": [],
  ""start"": [ ""main"" ]
}";
            // Both nodes are fired by name from the same graph. Because of this, 'hide', which has
            // no incoming link, runs on its own.
            ParentNode node = Scene.Graph("MainQuest", graph).GetNode();
            NodeThread.GetThread().FireThreadByName(node, "main");
            Assert.True(banner.activeSelf);
            // Firing 'main' activates the banner and fills the title and description from
            // GameData.Lang keys. The time text is visible and not empty for MainQuestTime 1500.
            Assert.Equal(GameData.Lang["mq_hold_the_line"], title.text);
            Assert.Equal(GameData.Lang["mq_hold_the_line_desc"], description.text);
            Assert.True(description.gameObject.activeSelf);
            Assert.True(time.gameObject.activeSelf);
            Assert.NotEqual("", time.text);

            NodeThread.GetThread().FireThreadByName(node, "hide");
            Assert.False(banner.activeSelf);
        }

        [Fact]
        public void Draft_point_quest_pays_hiring_points_on_success_and_only_one_runs_at_a_time()
        {
            DraftPointQuestsManager.DraftPointQuest draft = new DraftPointQuestsManager.DraftPointQuest
            {
                type = DraftPointQuestsManager.Type.Quest,
                name = "dq_patrol",
                characterArt = "Officer",
                easyTriggers = new[] { Scene.Trigger(GameEvent.TriggerType.Time, ("count", 2, null)) },
                mediumTriggers = new[] { Scene.Trigger(GameEvent.TriggerType.Time, ("count", 4, null)) },
            };
            PlayerHuman player = Scene.Player(draft);
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            List<string> started = Scene.Quests(Events.Gameplay.Quest.OnStart);

            // Medium is spawned first and Easy second, but only one quest starts, so the second
            // spawn is refused while the first runs.
            MonoSingleton<DraftPointQuestsManager>.Instance.ForceSpawnQuest(DraftPointQuestsManager.Difficulty.Medium);
            MonoSingleton<DraftPointQuestsManager>.Instance.ForceSpawnQuest(DraftPointQuestsManager.Difficulty.Easy);
            Assert.Equal(new[] { "dq_patrol" }, started);
            // The running quest is the medium one, with a Time trigger count of 4. Three minutes
            // pay nothing, and the fourth, 9:03, pays the medium reward in hiring_pts.
            Scene.Minutes(9, 0, 3);
            Assert.Equal(0.0, player.Resources.GetAmount("hiring_pts"));
            Scene.Minutes(9, 3, 1);
            Assert.Equal(GameData.Etc.draft_quests.medium_reward_int, player.Resources.GetAmount("hiring_pts"));
        }

        [Fact]
        public void Quest_with_a_telegraph_order_starts_when_the_signal_arrives()
        {
            Scene.TelegraphLine(2f);
            // Here the quest graph is itself the level graph, so telegraphOrder true makes its
            // QuestNode wait for the 2 s telegraph line built above.
            string graph = QuestGraph.Replace(@"{ ""type"": ""QuestNode"", ""name"": ""Q_Supplies"" }", @"{ ""type"": ""QuestNode"", ""name"": ""Q_Supplies"", ""values"": [ { ""key"": ""telegraphOrder"", ""value"": ""true"" } ] }");
            Scene.Level("J28Level", Scene.Graph("J28Level", graph));
            List<string> started = Scene.Quests(Events.Gameplay.Quest.OnStart);

            PlayerLoop.RunSeconds(2f);
            Assert.Empty(started);
            // The quest has started between 2 s and 3 s, and the next three minutes win it.
            PlayerLoop.RunSeconds(1f);
            Assert.Equal(new[] { "Q_Supplies" }, started);
            Scene.Minutes(10, 0, 3);
            Assert.Equal("won", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void Quest_HUD_lists_the_started_quest_with_its_objectives_and_fills_its_progress()
        {
            // QuestList gives the RectTransform that HUDQuestManager adds quest rows to.
            RectTransform list = FieldHospitalHost.Program.QuestList();
            Scene.Event("J28_Supplies", "J28Level", Scene.Graph("J28_Supplies", QuestGraph), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            // The quest prompt (HUDQuestView) hands a started quest to the side list when it closes.
            Scene.Quests(Events.Gameplay.Quest.OnStart, q => MonoSingleton<HUDQuestManager>.Instance.AddQuest(q));

            Scene.Minutes(8, 0, 1);
            Assert.Equal(1, list.childCount);
            HUDQuest quest = list.GetChild(0).GetComponent<HUDQuest>();
            Assert.Equal("Q_Supplies", quest.Quest.QuestName);
            // The row has two objective entries; QuestGraph links one condition and one fail
            // condition.
            Assert.Equal(2, PlayerLoop.GetField<Transform>(quest, "questObjectives").childCount);
            Image progress = PlayerLoop.GetField<Image>(quest, "questProgress");
            Scene.Minutes(8, 1, 1);
            // Progress fills by a third per minute of the three-minute condition: 1/3 after 8:01
            // and 1 after 8:03.
            Assert.Equal(1f / 3f, progress.fillAmount, 3);
            Scene.Minutes(8, 2, 2);
            Assert.Equal(1f, progress.fillAmount, 3);
        }

        [Fact]
        public void A_quest_taken_again_from_the_pool_after_a_failure_can_succeed()
        {
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            List<string> failed = Scene.Quests(Events.Gameplay.Quest.OnFail);
            List<string> succeeded = Scene.Quests(Events.Gameplay.Quest.OnSuccess);
            // InitializeQuest starts a quest straight from raw data, without a graph.
            GameFlowManager.InitializeQuest(new GameEventQuest.QuestRawData
            {
                questName = "q_first",
                conditionsData = new[] { Scene.Trigger(GameEvent.TriggerType.Time, ("count", 5, null)) },
                failConditionsData = new[] { Scene.Trigger(GameEvent.TriggerType.Time, ("count", 1, null)) },
            });
            // The fail condition, Time count 1, is met before the five-minute success, so q_first
            // fails within 12:00–12:01.
            Scene.Minutes(12, 0, 2);
            Assert.Equal(new[] { "q_first" }, failed);
            GameFlowManager.InitializeQuest(new GameEventQuest.QuestRawData
            {
                questName = "q_second",
                conditionsData = new[] { Scene.Trigger(GameEvent.TriggerType.Time, ("count", 1, null)) },
                failConditionsData = new GameEventFSMObject.TriggerData[0],
            });
            // q_second starts after that failure and succeeds on its one-minute condition at
            // 12:02.
            Scene.Minutes(12, 2, 1);
            Assert.Equal(new[] { "q_second" }, succeeded);
        }

        private const string BubbleGraph = @"{
  ""nodes"": [
    { ""type"": ""SpawnBubbleNode"", ""name"": ""bubble"", ""values"": [ { ""key"": ""Location"", ""value"": ""field_gate"" }, { ""key"": ""Duration"", ""value"": ""5"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""clicked"", ""values"": [ { ""key"": ""scenario"", ""value"": ""clicked"" } ] },
    { ""type"": ""ToggleEventObjectNode"", ""name"": ""removed"", ""values"": [ { ""key"": ""objParent"", ""value"": ""bubble_gone"" }, { ""key"": ""state"", ""value"": ""true"" } ] }
  ],
  ""links"": [
    { ""from"": ""bubble"", ""output"": ""OnClick"", ""to"": ""clicked"", ""input"": ""in"" },
    { ""from"": ""bubble"", ""output"": ""OnRemove"", ""to"": ""removed"", ""input"": ""in"" }
  ],
  ""start"": [ ""bubble"" ]
}";

        /// <summary>
        /// A click through the player's selection writes 'clicked' and sets bubble_gone at once, so
        /// clicking also removes the bubble. Without a click, neither has happened at 4 s. By 5.5 s
        /// the five-second Duration has run out and OnRemove has set the flag, while LevelToLoad
        /// stays null.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Bubble_node_raises_OnClick_when_the_player_picks_it_and_OnRemove_when_it_closes(bool click)
        {
            PlayerHuman player = Scene.Player();
            Scene.BubblePlace("field_gate");
            GameObject gone = new GameObject("bubble_gone");
            gone.AddComponent<EventObject>();
            NodeThread.GetThread().FireThread(Scene.Graph("Bubble", BubbleGraph).GetNode());
            BubbleQuestHandle bubble = UnityEngine.Object.FindObjectOfType<BubbleQuestHandle>();
            Assert.NotNull(bubble);

            if (click) player.Selection.Select(bubble);
            else PlayerLoop.RunSeconds(4f);
            Assert.Equal(click ? "clicked" : null, TempData.GetString("LevelToLoad"));
            Assert.Equal(click, TempData.GetFlag("bubble_gone"));
            PlayerLoop.RunSeconds(1.5f);
            Assert.True(TempData.GetFlag("bubble_gone"));
            Assert.Equal(click ? "clicked" : null, TempData.GetString("LevelToLoad"));
        }

        private const string TaskGraph = @"{
  ""nodes"": [
    { ""type"": ""ShowTaskViewNode"", ""name"": ""task"", ""values"": [ { ""key"": ""Count"", ""value"": ""3"" }, { ""key"": ""title"", ""value"": ""task_dig_trench"" }, { ""key"": ""time"", ""value"": ""120"" },
        { ""key"": ""param0"", ""value"": ""engineer"" }, { ""key"": ""paramOut0"", ""value"": ""2"" }, { ""key"": ""param1"", ""value"": ""medic"" }, { ""key"": ""paramOut1"", ""value"": ""1"" },
        { ""key"": ""param2"", ""value"": ""engineer"" }, { ""key"": ""paramOut2"", ""value"": ""1"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""accepted"", ""values"": [ { ""key"": ""scenario"", ""value"": ""accepted"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""closed"", ""values"": [ { ""key"": ""scenario"", ""value"": ""closed"" } ] }
  ],
  ""links"": [
    { ""from"": ""task"", ""output"": ""OnAccept"", ""to"": ""accepted"", ""input"": ""in"" },
    { ""from"": ""task"", ""output"": ""OnClose"", ""to"": ""closed"", ""input"": ""in"" }
  ],
  ""start"": [ ""task"" ]
}";

        [Fact]
        public void Task_view_node_asks_for_its_workers_and_goes_on_only_when_its_own_task_is_accepted()
        {
            Dictionary<string, int> asked = null;
            string askedTitle = null;
            // The job counts are copied, so the assert sees the values passed at the time of the
            // call.
            Action<Dictionary<string, int>, string, string, int> view = (jobs, title, objective, time) => { asked = new Dictionary<string, int>(jobs); askedTitle = title; };
            Events.UI.Other.OnCallTaskView.Subscribe(view);
            try
            {
                ParentNode graph = Scene.Graph("Task", TaskGraph).GetNode();
                NodeThread.GetThread().FireThread(graph);
                Assert.Equal("task_dig_trench", askedTitle);
                // The three parameter pairs name engineer twice, and the node adds them up:
                // engineer 2 + 1 = 3 and medic 1.
                Assert.Equal(new Dictionary<string, int> { { "engineer", 3 }, { "medic", 1 } }, asked);

                // An accept for another task's title is ignored, and only the matching title
                // writes 'accepted'.
                Events.UI.Other.OnAcceptTaskView.Invoke("task_other", new List<ActorHuman>());
                Assert.Null(TempData.GetString("LevelToLoad"));
                Events.UI.Other.OnAcceptTaskView.Invoke("task_dig_trench", new List<ActorHuman>());
                Assert.Equal("accepted", TempData.GetString("LevelToLoad"));
                // The close after the accept does not replace 'accepted' with 'closed'.
                Events.UI.Other.OnTaskViewClose.Invoke();
                Assert.Equal("accepted", TempData.GetString("LevelToLoad"));
            }
            finally
            {
                // This subscription is removed here because Dispose only detaches the Scene.Quests
                // handlers.
                Events.UI.Other.OnCallTaskView.Unsubscribe(view);
            }
        }

        [Fact]
        public void A_running_quest_comes_back_after_a_save_and_load_and_still_raises_success()
        {
            // This follows the save, reset and load steps of the Chapter_1 save test in
            // J27LevelScriptTests, using its worker. The quest starts at 8:00 and is saved after
            // 8:01.
            J27LevelScriptTests.ScriptSaveWorker worker = new J27LevelScriptTests.ScriptSaveWorker();
            Singleton<GameSave>.Instance.AssignWorker(worker);
            ScriptableParentNode questGraph = Scene.Graph("J28_Supplies", QuestGraph);
            Scene.Event("J28_Supplies", "J28Level", questGraph, Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Player();
            FieldHospitalHost.Program.QuestList();
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            Scene.Minutes(8, 0, 2);
            GameSave.SaveGameState("j28_quest");

            // The quest subscriptions are detached before the reset, and the event asset and
            // player are then set up again as for a new session.
            Scene.Unsubscribe();
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            TempData.Clear();
            Singleton<GameSave>.Instance.AssignWorker(worker);
            Scene.Event("J28_Supplies", "J28Level", Scene.Graph("J28_Supplies", QuestGraph), Scene.Trigger(GameEvent.TriggerType.OnTime, ("hour", 8, null), ("minute", 0, null)));
            Scene.Player();
            // QuestList is called again, to get the new list that the loaded quest must appear in.
            RectTransform list = FieldHospitalHost.Program.QuestList();
            GameSave.LoadGameState("j28_quest");
            // LevelToLoad is set by hand after the load, before LoadLevel, as in the J27 save
            // test.
            worker.FindContainer<FSMGameSaveContainer>().LevelToLoad = "J28Level";
            Scene.Level("J28Level", Scene.Graph("J28Level", @"{ ""nodes"": [] }"));
            PlayerLoop.Run(3);
            Assert.False(GameSave.LoadPending);
            Assert.Equal(1, list.childCount);
            Assert.Equal("Q_Supplies", list.GetChild(0).GetComponent<HUDQuest>().Quest.QuestName);
            // Minutes 8:02–8:04 complete the condition, and the loaded quest still routes success
            // to 'won'.
            Scene.Minutes(8, 2, 3);
            Assert.Equal("won", TempData.GetString("LevelToLoad"));
        }

        [Fact]
        public void Trigger_pool_returns_each_trigger_under_its_own_type()
        {
            List<string> wrong = new List<string>();
            // Every TriggerType except names starting with UNUSED is checked. Each null trigger,
            // or trigger reporting another EnumType, is recorded as 'type -> null' or 'type ->
            // class enumtype', so one failing run lists every mismatch.
            foreach (GameEvent.TriggerType type in Enum.GetValues(typeof(GameEvent.TriggerType)))
            {
                if (type.ToString().StartsWith("UNUSED")) continue;
                GameEventTrigger trigger = GameEventFactory.GetTrigger(type);
                if (trigger == null || trigger.EnumType != type) wrong.Add(type + " -> " + (trigger == null ? "null" : trigger.GetType().Name + " " + trigger.EnumType));
            }
            Assert.Empty(wrong);
        }
    }
}
