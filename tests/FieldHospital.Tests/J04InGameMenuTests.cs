/*
 * Drives the in-game menu over a hosted Chapter_1 level: opening and closing it with the Start
 * action, the options tab's music slider and how it is saved, the save slot screen, the speed keys
 * and speed buttons, leaving for the main menu, and opening on lost window focus. The constructor
 * hosts the level and, in its furnish callback, builds the HUD hierarchy and writes the
 * components' private serialized fields with PlayerLoop.SetField before the HUD is activated.
 * Press plays one input action through a frame and half a second, after which tests read
 * HUDView.Current, the pause markers and Time.timeScale.
 */
using System;
using Base;
using FieldHospital;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J04: the in-game menu over a running level, its options tab, and the game speed keys.
    public class J04InGameMenuTests : IDisposable
    {
        /// <summary>
        /// Built by the constructor and driven by the tests; xUnit makes a new instance for each
        /// fact, so every test gets its own menu and level.
        /// </summary>
        private HUDIGM _igm;
        private HUDOptions _options;
        private Slider _music;
        private HUDIGMMainSubview _main;
        private HUDSaveLoad _saveLoad;

        public J04InGameMenuTests()
        {
            J03Level.ResetWorld();
            // furnish runs after the level scene is built but before the scene-load event
            // initializes the level, so the menu exists when the level starts.
            J03Level.Host(furnish: () =>
            {
                // The HUD root is switched on only at the end of this callback, once every field
                // below has been set.
                GameObject hud = J03Level.Inactive("HUD");
                hud.AddComponent<HUDInitializer>();
                GameObject igm = J03Level.Inactive("IGM", hud.transform);
                _igm = igm.AddComponent<HUDIGM>();
                GameObject main = J03Level.Inactive("IGM_Main", igm.transform);
                GameObject options = J03Level.Inactive("IGM_Options", igm.transform);
                _options = options.AddComponent<HUDOptions>();
                GameObject general = J03Level.Inactive("Options_General", options.transform);
                GameObject tabs = new GameObject("Tabs");
                tabs.transform.SetParent(options.transform);
                tabs.AddComponent<HUDOptionsSettingsTab>();
                // The options view's only tab button; it gets its HUDButton further down, where it
                // is handed to the options view.
                GameObject tab = new GameObject("Tab_General");
                tab.transform.SetParent(tabs.transform);
                tab.AddComponent<Button>();
                GameObject sliderGo = J03Level.Inactive("MusicVolume", general.transform);
                sliderGo.AddComponent<Selectable>();
                _music = sliderGo.AddComponent<Slider>();
                HUDSliderOptions sliderOption = sliderGo.AddComponent<HUDSliderOptions>();
                // The slider option binds this slider to the MusicVolume option key and needs a
                // text object to show the value.
                PlayerLoop.SetField(sliderOption, "slider", _music);
                PlayerLoop.SetField(sliderOption, "optionsKey", "MusicVolume");
                PlayerLoop.SetField(sliderOption, "text", new GameObject("MusicVolumeText").AddComponent<TextMeshProUGUI>());
                // The slider object is activated on its own, ahead of the HUD root.
                sliderGo.SetActive(true);
                // One sub view for the general options, paired with the one tab button set on the
                // next line.
                PlayerLoop.SetField(_options, "subViews", new HUDView[] { general.AddComponent<HUDAutoView>() });
                PlayerLoop.SetField(_options, "tabButtons", new[] { tab.AddComponent<HUDButton>() });
                PlayerLoop.SetField(_options, "optionDescriptionText", new GameObject("Description").AddComponent<TextMeshProUGUI>());
                PlayerLoop.SetField(_options, "confirmation", new GameObject("Confirmation"));
                PlayerLoop.SetField(_options, "setDefaultButton", new GameObject("SetDefault"));
                PlayerLoop.SetField(_options, "setDefaultGamePadButton", new GameObject("SetDefaultPad"));
                _main = main.AddComponent<HUDIGMMainSubview>();
                // The main sub view's buttons sit on children of IGM_Main named MainMenu,
                // BackToEditor and Quit, the names the exit test looks up.
                PlayerLoop.SetField(_main, "mainMenuButton", J02Menu.Child<Button>(main.transform, "MainMenu").gameObject.AddComponent<HUDButton>());
                PlayerLoop.SetField(_main, "backToEditorButton", J02Menu.Child<Button>(main.transform, "BackToEditor").gameObject.AddComponent<HUDButton>());
                PlayerLoop.SetField(_main, "quitGameButton", J02Menu.Child<Button>(main.transform, "Quit").gameObject.AddComponent<HUDButton>());
                PlayerLoop.SetField(_main, "confirmationParent", J03Level.Inactive("Confirmation", main.transform));
                PlayerLoop.SetField(_main, "confirmationText", J02Menu.Child<TextMeshProUGUI>(main.transform, "ConfirmationText"));
                // The same save/load view J05Level builds, placed under the menu and listed as its
                // third sub view.
                _saveLoad = J05Level.SaveLoadView(igm.transform);
                PlayerLoop.SetField(_main, "saveLoadSubview", _saveLoad);
                PlayerLoop.SetField(_igm, "subViews", new HUDView[] { _main, _options, _saveLoad });
                hud.SetActive(true);
            });
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
        }

        /// <summary>
        /// FindAction's second argument makes a missing action name throw. The action is held for a
        /// single frame so handlers that poll it see one press, then released, then half a second
        /// runs so menu transitions and speed changes settle before the caller checks.
        /// </summary>
        private static void Press(string action)
        {
            InputAction input = PlayerAgent.Input.asset.FindAction(action, true);
            input.Trigger();
            PlayerLoop.Frame();
            input.Release();
            PlayerLoop.RunSeconds(0.5f);
        }

        [Fact]
        public void Start_opens_the_menu_paused_and_pressing_it_again_resumes()
        {
            Press("UI/Start");
            Assert.Same(_igm, HUDView.Current);
            // The menu pauses with the UI marker, which brings the time scale to 0.
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.UI));
            Assert.Equal(0f, Time.timeScale);

            Press("UI/Start");
            Assert.False(_igm.gameObject.activeSelf);
            Assert.False(GameSpeedManager.IsPaused);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void An_option_moved_in_the_menu_is_saved_on_leaving_and_loaded_back()
        {
            Press("UI/Start");
            _igm.ActivateSubView(_options);
            // Moving the slider writes the option at once, before the menu is closed.
            _music.value = 0.3f;
            Assert.Equal(0.3f, GameOptions.GetFloatOption("MusicVolume"));
            Press("UI/Start");

            // The value in memory is overwritten, then the options are loaded again: reading 0.3
            // shows it was stored when the menu closed.
            GameOptions.SetFloatOption("MusicVolume", 0.9f);
            Singleton<GameOptions>.Instance.LoadOptions();
            Assert.Equal(0.3f, GameOptions.GetFloatOption("MusicVolume"));

            // The slider keeps the option's range: 1.7 is cut to the option's maximum.
            Press("UI/Start");
            _igm.ActivateSubView(_options);
            // 1.7 lies above the option's range, so the stored value is 1.
            _music.value = 1.7f;
            Assert.Equal(1f, GameOptions.GetFloatOption("MusicVolume"));
            Press("UI/Start");
        }

        [Fact]
        public void Save_in_the_menu_opens_the_slots_screen_on_its_first_slot()
        {
            Press("UI/Start");
            // Opening the save screen from the menu selects its first slot, the one the check
            // reads from the scroll view.
            _main.OnSaveButton();
            PlayerLoop.Run(2);
            Assert.True(_saveLoad.gameObject.activeInHierarchy);
            Assert.True(PlayerLoop.GetField<HUDScrollView>(_saveLoad, "slotsParent").First.GetComponent<HUDButton>().IsSelected);
        }

        [Fact]
        public void Speed_keys_set_the_preset_and_a_manual_pause_outlasts_the_menu()
        {
            // Each speed key sets its preset; TimeScale3 gives 3, TimeScale2 gives 2, and the
            // pause key gives 0.
            Press("General/TimeScale3");
            Assert.Equal(3f, Time.timeScale);
            Press("General/TimeScale2");
            Assert.Equal(2f, Time.timeScale);
            Press("General/TimeScalePause");
            Assert.Equal(0f, Time.timeScale);

            // Opening and closing the menu adds and removes only the UI marker; the manual pause
            // set by the key stays, so the time scale stays 0.
            Press("UI/Start");
            Press("UI/Start");
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.MANUAL));
            Assert.Equal(0f, Time.timeScale);

            // A speed key lifts the manual pause and sets its own preset.
            Press("General/TimeScale1");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void Speed_buttons_pause_and_pick_a_preset_and_light_their_icon()
        {
            // Four buttons as the panel holds them; the clicks below show button 0 pausing and
            // buttons 1 to 3 giving speeds 1 to 3.
            GameObject panel = J03Level.Inactive("GameSpeed");
            Button[] buttons = new Button[4];
            Image[] icons = new Image[4];
            for (int i = 0; i < buttons.Length; i++)
            {
                GameObject button = new GameObject("Speed" + i);
                button.transform.SetParent(panel.transform);
                buttons[i] = button.AddComponent<Button>();
                icons[i] = button.AddComponent<Image>();
            }
            HUDGameSpeed speed = panel.AddComponent<HUDGameSpeed>();
            PlayerLoop.SetField(speed, "buttons", buttons);
            PlayerLoop.SetField(speed, "buttonIcons", icons);
            // The chosen button's icon turns white and all the others black.
            PlayerLoop.SetField(speed, "colorActive", Color.white);
            PlayerLoop.SetField(speed, "colorInactive", Color.black);
            panel.SetActive(true);

            buttons[3].onClick.Invoke();
            Assert.Equal(3f, Time.timeScale);
            Assert.Equal(Color.white, icons[3].color);
            Assert.Equal(Color.black, icons[1].color);

            buttons[0].onClick.Invoke();
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(Color.white, icons[0].color);
            Assert.Equal(Color.black, icons[3].color);

            buttons[2].onClick.Invoke();
            Assert.Equal(2f, Time.timeScale);
            Assert.Equal(Color.black, icons[0].color);
            Assert.Equal(Color.white, icons[2].color);
        }

        [Fact]
        public void Exit_to_menu_asks_first_and_leaves_the_level_unpaused()
        {
            // The Menu scene holds only a marker object, so leaving can be checked by the active
            // scene's name.
            PlayerLoop.RegisterScene("Menu", () => new GameObject("MenuMarker"));
            Press("UI/Start");
            // In a normal level the main menu button shows and the back-to-editor button is
            // hidden.
            Assert.True(_main.transform.Find("MainMenu").gameObject.activeSelf);
            Assert.False(_main.transform.Find("BackToEditor").gameObject.activeSelf);

            _main.OnExitButton();
            Assert.True(_main.transform.Find("Confirmation").gameObject.activeSelf);
            // Cancel closes the confirmation and the level stays loaded.
            Press("UI/Cancel");
            Assert.False(_main.transform.Find("Confirmation").gameObject.activeSelf);
            Assert.NotEqual("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            _main.OnExitButton();
            _main.Confirm();
            PlayerLoop.Run(3);
            Assert.Equal("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // Leaving clears the menu's UI pause, so the new scene runs at speed 1.
            Assert.False(GameSpeedManager.IsPaused);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void Losing_the_window_focus_opens_the_menu_paused()
        {
            // One frame after the window loses focus the menu is open and paused; focus is
            // restored at the end of the test.
            PlayerLoop.SetApplicationFocus(false);
            PlayerLoop.Frame();
            Assert.Same(_igm, HUDView.Current);
            Assert.Equal(0f, Time.timeScale);
            PlayerLoop.SetApplicationFocus(true);
        }
    }
}
