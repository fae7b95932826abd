using System;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // The level scene's objects, built as the level scene file builds them (the host's BuildLevelScene also gives the
    // buildings their slots and doors and the level its people); the day time, seasons and weather are the host's.
    internal static class J03Level
    {
        // A fresh engine and game clock for each test: the game's speed and pause state are static, like the engine's.
        public static void ResetWorld()
        {
            PlayerLoop.Reset();
            // The pause state is static and outlives a test, so a pause marker left behind would
            // hold the time scale at zero in the next one.
            GameSpeedManager.UnpauseTotal();
            GameSpeedManager.TimePreset = GameSpeedManager.Preset.NORMAL;
        }

        public static readonly string[] Buildings = Program.LevelBuildings;

        // Each building prefab's default behaviour, in the order of Buildings.
        public static readonly BehaviourType[] BuildingLoops = Program.BuildingLoops;

        public static GameObject Inactive(string name, Transform parent = null) => Program.Inactive(name, parent);

        // The render holders a scene object points at (lights, volumes, particles, probes): one child object each.
        public static void FillSceneHolders(Component component) => Program.FillSceneHolders(component);

        // The host's level scene loaded as the game loads it, with the level graph "level" (or the test's own graph, given
        // as JSON); "furnish" adds what the test's case needs to the scene before the level is initialized.
        public static void Host(string level = "Chapter_1", string graph = null, Action furnish = null)
        {
            ResetWorld();
            PlayersManager.FlushPlayers();
            if (graph != null)
            {
                ScriptableParentNode node = ScriptableObject.CreateInstance<ScriptableParentNode>();
                JsonUtility.FromJsonOverwrite(graph, node);
                PlayerLoop.RegisterAsset("Levels/" + level, node);
            }
            TempData.SetString("LevelToLoad", level);
            Program.BuildLevelScene();
            // Runs after the scene is built and before the load event below, so what it adds is in
            // place when the level initializes.
            furnish?.Invoke();
            Base.Events.Scene.OnLoadPreFinish.Invoke();
            // A few frames let the level's start run before the caller looks at it.
            PlayerLoop.Run(3);
        }
    }

    public class J03LevelSessionTests : IDisposable
    {
        public J03LevelSessionTests()
        {
            J03Level.ResetWorld();
            Debug.unityLogger.logEnabled = true;
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
        }

        [Fact]
        public void Scene_load_initializes_the_level_players_and_runs_its_graph()
        {
            bool initialized = false;
            Events.Player.State.OnLevelInitialized += () => initialized = true;
            int minutes = 0;
            Events.Gameplay.Time.OnMinutePass += (h, m) => minutes++;
            J03Level.Host();
            // One game minute a second at normal speed (a frame is at most a third of a second): three game hours.
            PlayerLoop.Run(540, 1f / 3f);

            Assert.True(initialized);
            Assert.Equal("Chapter_1", GameFlowManager.Instance.Level);
            Assert.IsType<PlayerHuman>(PlayersManager.GetPlayerAgent(0));
            Assert.IsType<PlayerEnemy>(PlayersManager.GetPlayerAgent(1));
            Assert.IsType<PlayerDummy>(PlayersManager.GetPlayerAgent(2));
            // The clock reads hour 12 after 180 game minutes, so the level starts in hour 9.
            Assert.Equal(12, DayTimeController.Hour);
            // The range allows a minute or two either side of 180 for the first frames and the
            // rounding of frame time.
            Assert.InRange(minutes, 178, 181);
            Assert.False(string.IsNullOrEmpty(DayTimeController.Instance.CurrentWeather));
            Assert.Equal(new Vector3(40f, 0f, 60f), RTSCamera.Instance.transform.position);
            foreach (string id in J03Level.Buildings)
            {
                ActorBuilding building = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding(id);
                // Buildings and BuildingLoops are parallel arrays: an id's index in one picks its
                // behaviour in the other.
                Assert.Equal(J03Level.BuildingLoops[Array.IndexOf(J03Level.Buildings, id)], building.CurrentBehaviour.Type);
            }
        }

        [Fact]
        public void Losing_loads_the_game_over_scene_with_its_reason_and_the_level_counters()
        {
            PlayerLoop.RegisterScene("GameOver", Program.BuildGameOverScene);
            J03Level.Host();
            // Two deaths and five healed, which the game over screen shows below as "2" and "5".
            TempData.ChangeNumber("sum_deaths", 1);
            TempData.ChangeNumber("sum_deaths", 1);
            TempData.ChangeNumber("sum_healed", 5);
            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Metadata["MemorialUnlocked"] = 1;

            // The cheat holds off a defeat.
            DebugConsole.SetCheat("irollnat21", 1);
            GameManager.Instance.ProcessPlayerLosing("GameOverReason_defenseLost");
            PlayerLoop.Run(3);
            Assert.NotEqual("GameOver", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // Cleared so the next loss is not held off.
            DebugConsole.SetCheat("irollnat21", 0);

            GameManager.Instance.ProcessPlayerLosing("GameOverReason_defenseLost");
            PlayerLoop.Run(3);
            Assert.Equal("GameOver", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.NotNull(TempData.GetObject("DeceasedList"));
            GameObject view = UnityEngine.Object.FindObjectOfType<GameOver>().gameObject;
            Assert.Equal(GameData.Lang["GameOverReason_defenseLost"], view.transform.Find("Reason").GetComponent<TMPro.TMP_Text>().text);
            // Makes sure the language table translates the key, so the check above cannot pass on
            // the raw key echoed back.
            Assert.NotEqual("GameOverReason_defenseLost", GameData.Lang["GameOverReason_defenseLost"]);
            Assert.Equal("2", view.transform.Find("Died").GetComponent<TMPro.TMP_Text>().text.Trim());
            Assert.Equal("5", view.transform.Find("Saved").GetComponent<TMPro.TMP_Text>().text.Trim());
            // No civilian counter was changed, so it shows zero.
            Assert.Equal("0", view.transform.Find("Civilians").GetComponent<TMPro.TMP_Text>().text.Trim());
        }

        [Fact]
        public void The_chapter_report_stamps_the_humane_choices_the_chapter_saved()
        {
            PlayerLoop.RegisterScene("HQReport", Program.BuildReportScene);
            J03Level.Host();
            // The chapter's end: a humane choice, then its graph saves the chapter state.
            NodeThread.GetThread().FireThread(J05Level.Graph("Chapter_1_End", "{'nodes':[{'type':'FieldHospital.ChangeMetaParamNode','name':'humane','values':[{'key':'metaParam','value':'H_R'},{'key':'value','value':'2'}]},"
                + "{'type':'FieldHospital.SaveChapterStateNode','name':'save','values':[{'key':'levelName','value':'Chapter_1'}]}],'links':[{'from':'humane','output':'out','to':'save','input':'in'}],'start':['humane']}").GetNode());
            PlayerLoop.Run(2);
            SceneLoader.LoadSceneSimple("HQReport");
            PlayerLoop.Run(5);
            TMPro.TMP_Text stamp = GameObject.Find("HQReport").transform.Find("Stamp").GetComponent<TMPro.TMP_Text>();
            // StartsWith, as the stamp may carry more text after the evaluation's name.
            Assert.StartsWith(GameData.Lang["ENDUI_eval_humanitarian"], stamp.text);
        }

        [Fact]
        public void A_level_without_a_graph_is_reported_and_not_started()
        {
            bool initialized = false;
            Events.Player.State.OnLevelInitialized += () => initialized = true;
            J03Level.Host("Chapter_9");
            Assert.False(initialized);
            // No level is recorded when the level does not start, yet the players are still
            // created.
            Assert.Null(GameFlowManager.Instance.Level);
            Assert.IsType<PlayerHuman>(PlayersManager.GetPlayerAgent(0));
        }
    }
}
