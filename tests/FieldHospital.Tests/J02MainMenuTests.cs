/*
 * Drives the host-built menu scene frame by frame through PlayerLoop, with simulated keys, input
 * actions and button clicks. The tests check what the menu hands on: TempData's "LevelToLoad", the
 * active scene, the save picked for Continue, chapter unlocking, mod levels, credits scrolling,
 * the intro splash and quitting. Each test starts and ends with a reset world and an emptied save
 * directory. J02Menu.Build must run before its static fields are read, since they hold the objects
 * of the last scene it built.
 */
using System;
using System.IO;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // The menu scene's objects, as the host builds them.
    internal static class J02Menu
    {
        /// <summary>
        /// The fields are overwritten by every Build and point at the previous test's objects until
        /// Build runs again.
        /// </summary>
        public static MainMenu Menu;
        public static HUDCredits Credits;
        public static RectTransform CreditsContent;

        public static T Child<T>(Transform parent, string name) where T : Component => Program.Child<T>(parent, name);

        // The host's menu scene; it opens on the main menu view once its HUD is initialized.
        public static MainMenu Build()
        {
            Program.BuildMenuScene();
            // The lookups below come after four frames, so the scene's start-up code has run
            // before the menu is searched for.
            PlayerLoop.Run(4);
            Menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
            // The true argument includes inactive objects, so the credits view is found while it
            // is hidden.
            Credits = UnityEngine.Object.FindObjectOfType<HUDCredits>(true);
            // Reads the credits' field named "content" by name. The credits test measures
            // scrolling by this transform's y position.
            CreditsContent = PlayerLoop.GetField<RectTransform>(Credits, "content");
            return Menu;
        }

        // The player presses a key: the intro splash closes.
        public static void CloseIntro()
        {
            // Shift is held for two simulated seconds and then released, enough for the menu to
            // register a first input.
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(true);
            PlayerLoop.RunSeconds(2f);
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(false);
        }

        public static void Press(string action)
        {
            // Passing true makes FindAction throw for an unknown action name instead of returning
            // null, so a renamed action fails here.
            UnityEngine.InputSystem.InputAction input = PlayerAgent.Input.asset.FindAction(action, true);
            input.Trigger();
            // Two frames with the action held, then two after the release, so both the press and
            // the release reach the game before the caller checks.
            PlayerLoop.Run(2);
            input.Release();
            PlayerLoop.Run(2);
        }

        public static void Click(string button)
        {
            // GameObject.Find only finds active objects, so the button must be showing, or this
            // throws on the null result.
            GameObject.Find(button).GetComponent<HUDButton>().SimulateClick();
            PlayerLoop.Run(3);
        }
    }

    public class J02MainMenuTests : IDisposable
    {
        public J02MainMenuTests()
        {
            // A new FHGameSaveWorker is assigned for each test. The level scene is registered as a
            // bare marker object, so loading it only changes the active scene name that the tests
            // check.
            J03Level.ResetWorld();
            ClearSaves();
            Singleton<GameSave>.Instance.AssignWorker(new FHGameSaveWorker());
            PlayerLoop.RegisterScene("Field_Hospital_Main_Scene", () => new GameObject("LevelMarker"));
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
            ClearSaves();
        }

        private static void ClearSaves()
        {
            // The existence check is needed because Directory.Delete throws on a missing
            // directory. The true argument removes the saved files with it.
            if (Directory.Exists(GameSave.SaveDirectory))
            {
                Directory.Delete(GameSave.SaveDirectory, true);
            }
        }

        /// <summary>
        /// A save is chapter, '#', seconds played, a newline and the level JSON. For example,
        /// ("state2", "Chapter_1", 9 * 86400) writes "Chapter_1#777600" on the first line.
        /// </summary>
        private static void WriteState(string slot, string chapter, int seconds, DateTime written)
        {
            GameSave.Save(slot, chapter + "#" + seconds + "\n{\"scene\":\"Field_Hospital_Main_Scene\",\"containers\":{}}", null);
            // The write time is set after Save so Save's own write does not replace it. This lets
            // each test order saves by date rather than by when they were written.
            File.SetLastWriteTimeUtc(Path.Combine(GameSave.SaveDirectory, slot + GameSave.Extension), written);
        }

        [Fact]
        public void New_game_sets_the_first_chapter_and_loads_the_level_scene()
        {
            MainMenu menu = J02Menu.Build();
            menu.NewGameButton();
            PlayerLoop.Run(3);
            Assert.Equal("Chapter_1", TempData.GetString("LevelToLoad"));
            Assert.Equal("Field_Hospital_Main_Scene", SceneManager.GetActiveScene().name);
        }

        // The menu's part of Continue only: a worker without the level's containers (restoring them is J05's).
        private class MenuOnlySaveWorker : GameSaveWorker
        {
        }

        [Fact]
        public void Continue_shows_and_loads_the_newest_save()
        {
            // The worker is swapped before any save is written or the menu is built.
            Singleton<GameSave>.Instance.AssignWorker(new MenuOnlySaveWorker());
            WriteState("state1", "Chapter_1", 3 * 86400, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            WriteState("state2", "Chapter_1", 9 * 86400, new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc));
            WriteState("state3", "Chapter_1", 5 * 86400, new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc));
            MainMenu menu = J02Menu.Build();
            // state3 is written last but dated February, and state2 is dated March, so the menu's
            // pick is not simply the file written last.
            Assert.Equal("state2", PlayerLoop.GetField<string>(menu, "_mostRecentSaveFile"));
            Assert.True(PlayerLoop.GetField<HUDButton>(menu, "continueButtonControllable").gameObject.activeSelf);
            Assert.Equal(GameData.Lang["Chapter_1"], PlayerLoop.GetField<TMP_Text>(menu, "chapterName").text);

            menu.OnContinueButton();
            PlayerLoop.Run(5);
            Assert.Equal("Field_Hospital_Main_Scene", SceneManager.GetActiveScene().name);
            // After the five frames no load is still waiting, so the Continue load was carried
            // out, not just queued.
            Assert.False(GameSave.LoadPending);
        }

        [Fact]
        public void Continue_stays_hidden_without_a_save_or_for_a_locked_chapter()
        {
            MainMenu menu = J02Menu.Build();
            Assert.False(PlayerLoop.GetField<HUDButton>(menu, "continueButtonControllable").gameObject.activeSelf);
            menu.OnContinueButton();
            PlayerLoop.Run(3);
            // With no save, Continue loads nothing and the menu scene stays active.
            Assert.NotEqual("Field_Hospital_Main_Scene", SceneManager.GetActiveScene().name);

            // A save of chapter 3 while chapter 2 was never finished: the chapter is locked, Continue stays hidden.
            WriteState("state1", "Chapter_3", 86400, DateTime.UtcNow);
            // The menu does not notice the new file by itself; the save list is re-read only on
            // this call.
            menu.RefreshMostRecentSaveFile();
            PlayerLoop.Run(3);
            Assert.False(PlayerLoop.GetField<HUDButton>(menu, "continueButtonControllable").gameObject.activeSelf);
        }

        [Fact]
        public void Cancel_does_not_close_the_main_menu()
        {
            MainMenu menu = J02Menu.Build();
            J02Menu.CloseIntro();
            // Cancel on the top-level menu has nowhere to go back to. The asserts below check that
            // the view, its buttons and HUDView.Current are unchanged.
            J02Menu.Press("UI/Cancel");
            Assert.True(menu.gameObject.activeSelf);
            Assert.Same(menu, HUDView.Current);
            Assert.True(PlayerLoop.GetField<HUDView>(menu, "buttonsParent").gameObject.activeSelf);
        }

        [Fact]
        public void A_chapter_unlocks_once_the_previous_chapter_is_saved_and_loads_from_the_chapter_select()
        {
            J02Menu.Build();
            J02Menu.CloseIntro();
            J02Menu.Click("ChapterSelect");
            ChaptersUI chapters = UnityEngine.Object.FindObjectOfType<ChaptersUI>();
            Assert.NotNull(chapters);
            Assert.True(GameObject.Find("Chapter_1").GetComponent<Button>().interactable);
            Assert.False(GameObject.Find("Chapter_2").GetComponent<Button>().interactable);
            // Clicking a locked chapter loads nothing.
            J02Menu.Click("Chapter_2");
            Assert.NotEqual("Field_Hospital_Main_Scene", SceneManager.GetActiveScene().name);

            // Chapter 1 saved; Cancel goes back to the menu's buttons, which look the saves up again.
            GameSave.Save("Chapter_1", "{}", null);
            // Cancel closes the chapter list. Going back makes the menu look up the saves again,
            // so the new Chapter_1 save counts from here on.
            J02Menu.Press("UI/Cancel");
            Assert.False(chapters.gameObject.activeSelf);
            // Saving the slot "Chapter_1" unlocks only the next chapter, not chapter 3.
            Assert.True(MainMenu.IsChapterUnlocked("Chapter_2"));
            Assert.False(MainMenu.IsChapterUnlocked("Chapter_3"));
            J02Menu.Click("ChapterSelect");
            J02Menu.Click("Chapter_2");
            Assert.Equal("Chapter_2", TempData.GetString("LevelToLoad"));
            Assert.Equal("Field_Hospital_Main_Scene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void A_mod_level_is_listed_and_started_from_its_button()
        {
            // The process id keeps the mod folder name apart from that of another test process
            // using the same streaming assets.
            string name = "TestMod" + Environment.ProcessId;
            string folder = Path.Combine(Application.streamingAssetsPath, "Mods", name);
            Directory.CreateDirectory(folder);
            // The .mod file holds one node that spawns a doctor_t1 named Joseph Lister at
            // Staff_Start and is listed as the start, with no links.
            File.WriteAllText(Path.Combine(folder, name + ".mod"), "{ \"nodes\": [ { \"type\": \"FieldHospital.SpawnActorSpecificAtPosNode\", \"name\": \"surgeon\", \"values\": ["
                + " { \"key\": \"jobTier\", \"value\": \"doctor_t1\" }, { \"key\": \"name\", \"value\": \"Joseph\" }, { \"key\": \"surname\", \"value\": \"Lister\" },"
                + " { \"key\": \"pos\", \"value\": \"Staff_Start\" } ] } ], \"links\": [], \"start\": [ \"surgeon\" ] }");
            // The bare marker scene is replaced by the full level scene, so the mod's node has a
            // level to spawn its actor in.
            PlayerLoop.RegisterScene("Field_Hospital_Main_Scene", Program.BuildLevelScene);
            try
            {
                J02Menu.Build();
                J02Menu.CloseIntro();
                J02Menu.Click("ChapterSelect");
                Assert.Equal(name, UnityEngine.Object.FindObjectOfType<ChaptersUI>().GetComponentInChildren<CustomLevelButton>().GetComponentInChildren<TMP_Text>().text);
                J02Menu.Press("UI/Cancel");
                J02Menu.Click("CustomLevels");
                CustomLevelButton button = UnityEngine.Object.FindObjectOfType<CustomLevelsUI>().GetComponentInChildren<CustomLevelButton>();
                Assert.Equal(name, button.GetComponentInChildren<TMP_Text>().text);

                // onClick is invoked directly with no frame run, so the TempData check below sees
                // what the click set at once.
                button.GetComponent<HUDButton>().Button.onClick.Invoke();
                // A mod level is named "MOD", the directory separator and the mod's name, so the
                // expected value differs between platforms.
                Assert.Equal("MOD" + Path.DirectorySeparatorChar + name, TempData.GetString("LevelToLoad"));
                PlayerLoop.Run(10);
                Assert.Equal("MOD" + Path.DirectorySeparatorChar + name, GameFlowManager.Instance.Level);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ActorHuman>(), actor => actor.Job.StartsWith("doctor"));
            }
            finally
            {
                // The mod folder is removed even when an assert fails, so the next run does not
                // list a stale mod.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Credits_scroll_faster_on_their_input_and_return_to_the_menu_at_the_end()
        {
            MainMenu menu = J02Menu.Build();
            // Sub-view 1 is the view whose content this test measures; three frames let it open
            // before the start position is taken.
            menu.ActivateSubView(1);
            PlayerLoop.Run(3);
            float start = J02Menu.CreditsContent.position.y;
            PlayerLoop.RunSeconds(1f);
            // One second at normal speed must move the content upward. That distance is the
            // baseline for the faster scroll.
            float normal = J02Menu.CreditsContent.position.y - start;
            Assert.True(normal > 0f);

            UnityEngine.InputSystem.InputAction scroll = PlayerAgent.Input.asset.FindAction("UI/ScrollCredits", true);
            scroll.Trigger();
            float before = J02Menu.CreditsContent.position.y;
            PlayerLoop.RunSeconds(1f);
            // Precision 0 rounds both values to whole numbers before comparing. For example, a
            // baseline of 50 expects 200, and a measured 199.6 passes.
            Assert.Equal(4f * normal, J02Menu.CreditsContent.position.y - before, 0);
            scroll.Release();

            // Ten more seconds let the credits run to their end. The view then closes and the main
            // menu is current again.
            PlayerLoop.RunSeconds(10f);
            Assert.False(J02Menu.Credits.gameObject.activeSelf);
            Assert.Same(menu, HUDView.Current);
        }

        [Fact]
        public void The_first_key_closes_the_intro_offline_and_quit_asks_the_application_to_quit()
        {
            MainMenu menu = J02Menu.Build();
            MenuCameraManager cameraManager = PlayerLoop.GetField<MenuCameraManager>(menu, "menuCameraManager");
            // The splash shows from the start until the first key.
            Assert.True(cameraManager.SplashscreenOn);
            J02Menu.CloseIntro();
            Assert.True(cameraManager.FirstInputPressed);
            Assert.False(cameraManager.SplashscreenOn);

            // Offline: no Steam name, the modding button is hidden.
            Assert.Equal("", GameManager.GetPlayerName());
            Assert.False(PlayerLoop.GetField<GameObject>(menu, "moddingButton").activeSelf);

            // QuitRequested is static, so it is cleared before the call and again after, leaving
            // no trace for other tests.
            PlayerLoop.QuitRequested = false;
            menu.Quit();
            Assert.True(PlayerLoop.QuitRequested);
            PlayerLoop.QuitRequested = false;
        }
    }
}
