using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace FieldHospital.Tests
{
    // J01: the boot scene's start sequence (logos, intro cinematic, hand-over to the menu) on the player loop.
    public class J01StartSequenceTests : IDisposable
    {
        private Image[] _logos;
        private Slider _loadingBar;

        public J01StartSequenceTests()
        {
            // The reset runs here and in Dispose, so each test starts from an empty world whatever
            // ran before it.
            J03Level.ResetWorld();
            // Loading these scenes builds only a marker object, so a test sees the switch without
            // building the real menu.
            PlayerLoop.RegisterScene("Menu", () => new GameObject("MenuMarker"));
            PlayerLoop.RegisterScene("Skipped", () => new GameObject("SkippedMarker"));
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
        }

        // The boot scene as the host builds it: camera, start manager with the shipped sequence, logo screen, loading screen.
        private void BuildBootScene()
        {
            Program.BuildStartScene();
            Transform screen = GameObject.Find("LogoScreen").transform;
            _logos = new[] { screen.Find("Logo0").GetComponent<Image>(), screen.Find("Logo1").GetComponent<Image>() };
            _loadingBar = GameObject.Find("SceneLoader").transform.Find("Progress").GetComponent<Slider>();
        }

        [Fact]
        public void The_start_sequence_shows_each_logo_in_turn_then_loads_the_menu()
        {
            BuildBootScene();
            // At 1.5 s only the first logo shows, fully faded in, and the save singleton already
            // has the host's worker.
            PlayerLoop.RunSeconds(1.5f);
            Assert.IsType<FHGameSaveWorker>(PlayerLoop.GetField<GameSaveWorker>(Singleton<GameSave>.Instance, "_worker"));
            Assert.True(_logos[0].gameObject.activeSelf);
            Assert.False(_logos[1].gameObject.activeSelf);
            Assert.Equal(1f, _logos[0].color.a, 2);

            // At 4.5 s the first logo has given way to the second.
            PlayerLoop.RunSeconds(3f);
            Assert.False(_logos[0].gameObject.activeSelf);
            Assert.True(_logos[1].gameObject.activeSelf);

            List<float> progress = new List<float>();
            // Subscribed only now, so the list holds the menu load's progress, and its last report
            // must be 1.
            Base.Events.Scene.OnLoadProgress += progress.Add;
            PlayerLoop.RunSeconds(6f); // the second logo's end, then the intro's clip (4 s)
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
            Assert.NotNull(GameObject.Find("MenuMarker"));
            Assert.Equal(1f, progress[progress.Count - 1]);
            Assert.Equal(1f, _loadingBar.value);
        }

        [Fact]
        public void A_skip_cuts_the_logos_short_then_the_intro_plays_its_clip_until_a_second_skip()
        {
            BuildBootScene();
            PlayerLoop.RunSeconds(1f);
            // No player exists in the boot scene yet: any key skips.
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(true);
            // The key is held for a single frame and then released, so the next press counts as a
            // new press.
            PlayerLoop.Frame();
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(false);
            // One second after the skip, both logos are hidden and the intro has started.
            PlayerLoop.RunSeconds(1f);
            Assert.False(_logos[0].gameObject.activeSelf);
            Assert.False(_logos[1].gameObject.activeSelf);
            // The intro node names the shipped clip: it plays with its music until a key skips it.
            GameObject camera = GameObject.Find("Main Camera");
            // The intro plays on a VideoPlayer on the camera tagged MainCamera.
            VideoPlayer intro = camera.GetComponent<VideoPlayer>();
            Assert.Equal("Intro", intro.clip.name);
            Assert.True(intro.isPlaying);
            Assert.Equal("event:/Music/Intro", camera.GetComponent<FMODUnity.StudioEventEmitter>().Event);
            Assert.True(camera.GetComponent<FMODUnity.StudioEventEmitter>().IsPlaying());
            // The first skip only ended the logos. This second press is what stops the intro and
            // loads the menu.
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(true);
            PlayerLoop.Frame();
            UnityEngine.InputSystem.Keyboard.current.leftShiftKey.SetPressed(false);
            PlayerLoop.RunSeconds(1f);
            Assert.False(intro.isPlaying);
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        }

        // The intro splash alone: "Splash" comes from the thread, "out" loads Menu, "onSkip" loads Skipped.
        private static VideoPlayer PlaySplash(double seconds)
        {
            // The splash looks up the camera by its MainCamera tag, not by its name.
            new GameObject("Main Camera").AddComponent<Camera>().gameObject.tag = "MainCamera";
            ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
            graph.nodes = new List<NodeData>
            {
                new NodeData { type = "FSM.ValueNode", name = "intro" },
                new NodeData { type = "FieldHospital.LoadSplashNode", name = "splash" },
                new NodeData { type = "FSM.LoadSceneNode", name = "menu", values = new List<NodeValue> { new NodeValue { key = "scene", value = "Menu" } } },
                new NodeData { type = "FSM.LoadSceneNode", name = "skipped", values = new List<NodeValue> { new NodeValue { key = "scene", value = "Skipped" } } }
            };
            graph.links = new List<NodeLink>
            {
                new NodeLink { from = "intro", output = "Splash", to = "splash", input = "Splash" },
                new NodeLink { from = "splash", output = "onSkip", to = "skipped", input = "in" },
                new NodeLink { from = "splash", output = "out", to = "menu", input = "in" }
            };
            // The thread starts at the splash node. "intro" is never started; it only feeds the
            // "Splash" input through its link.
            graph.start = new List<string> { "splash" };
            NodeThread thread = NodeThread.GetThread();
            // The clip is 'seconds' long at 1920 by 1080. It is read from the thread's "Splash"
            // object.
            thread.SetObject("Splash", new VideoClip(seconds, 1920, 1080));
            thread.FireThread(graph.GetNode());
            // Three frames let the splash node start its clip and set the cinematic pause.
            PlayerLoop.Run(3);
            return GameObject.Find("Main Camera").GetComponent<VideoPlayer>();
        }

        [Fact]
        public void The_intro_cinematic_plays_paused_game_and_ends_with_its_clip()
        {
            // A 2 s clip, so the 2.5 s run below passes its end and leaves by "out".
            VideoPlayer player = PlaySplash(2.0);
            Assert.True(player.isPlaying);
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Cinematic));

            PlayerLoop.RunSeconds(2.5f);
            Assert.False(player.isPlaying);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Cinematic));
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void The_intro_cinematic_skips_on_the_second_skip_press_only()
        {
            // The 30 s clip cannot end on its own within the test, so only a skip can stop it.
            VideoPlayer player = PlaySplash(30.0);
            Events.Player.Input.OnSkipCinematic.Invoke();
            PlayerLoop.Run(3);
            Assert.True(player.isPlaying);

            Events.Player.Input.OnSkipCinematic.Invoke();
            PlayerLoop.Run(3);
            Assert.False(player.isPlaying);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Cinematic));
            Assert.Equal("Skipped", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void In_the_HUD_video_surface_the_first_skip_press_shows_the_skip_legend_and_the_second_skips()
        {
            // The surface is built inactive and only activated at the end, so its components start
            // with the toggle's field already set.
            GameObject hud = J03Level.Inactive("HUDVideo");
            VideoPlayer hudPlayer = hud.AddComponent<VideoPlayer>();
            hudPlayer.playOnAwake = false;
            hud.AddComponent<HUDVideo>();
            GameObject legend = J03Level.Inactive("SkipLegend", hud.transform);
            PlayerLoop.SetField(hud.AddComponent<HUDVideoControlsToggle>(), "controllerStateToggle", legend.AddComponent<HUDControllerStateToggle>());
            hud.SetActive(true);

            // With a HUD video surface present, the splash plays there, and no VideoPlayer is
            // added to the camera.
            Assert.Null(PlaySplash(30.0));
            Assert.True(hudPlayer.isPlaying);
            // The skip legend stays hidden until the first skip press.
            Assert.False(legend.activeSelf);

            Events.Player.Input.OnSkipCinematic.Invoke();
            PlayerLoop.Run(3);
            Assert.True(hudPlayer.isPlaying);
            Assert.True(legend.activeSelf);

            Events.Player.Input.OnSkipCinematic.Invoke();
            PlayerLoop.Run(3);
            Assert.False(hudPlayer.isPlaying);
            Assert.False(legend.activeSelf);
            Assert.Equal("Skipped", SceneManager.GetActiveScene().name);
        }
    }
}
