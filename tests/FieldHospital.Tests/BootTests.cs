using System;
using Base;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J01 Boot: the boot scene's objects, built as the scene file builds them, run on the player loop.
    public class BootTests : IDisposable
    {
        public BootTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void StartSceneManager_boots_the_services_and_fires_the_start_sequence()
        {
            GameSpeedManager.Pause(GameSpeedManager.PauseType.GameStart);
            GameObject go = new GameObject("StartSceneManager");
            go.SetActive(false);
            StartSceneManager manager = go.AddComponent<StartSceneManager>();
            ScriptableParentNode sequence = Resources.Load<ScriptableParentNode>("Sequences/StartSceneSequence");
            PlayerLoop.SetField(manager, "startSceneSequence", sequence);
            go.SetActive(true);

            PlayerLoop.Frame();
            Debug.unityLogger.logEnabled = true;

            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.GameStart));
            Assert.IsType<FHGameSaveWorker>(PlayerLoop.GetField<GameSaveWorker>(Singleton<GameSave>.Instance, "_worker"));
            NodeThread thread = PlayerLoop.GetField<NodeThread>(manager, "_startSequenceThread");
            Assert.NotNull(thread);
            // The start sequence opens with its first logo, which runs on the thread.
            Assert.Contains(thread, NodeTicker.Instance.ActiveThreads);
        }

        [Fact]
        public void SimpleLogoScreen_fades_a_logo_in_and_out_and_a_skip_cuts_it_short()
        {
            GameObject screen = new GameObject("LogoScreen");
            screen.SetActive(false);
            SimpleLogoScreen logos = screen.AddComponent<SimpleLogoScreen>();
            Image[] images = { new GameObject("Logo0").AddComponent<Image>(), new GameObject("Logo1").AddComponent<Image>() };
            foreach (Image image in images)
            {
                image.gameObject.SetActive(false);
            }
            PlayerLoop.SetField(logos, "fadeTime", 0.5f);
            PlayerLoop.SetField(logos, "logos", images);
            screen.SetActive(true);

            Events.UI.Other.OnShowSimpleLogo.Invoke(1, 3f);
            PlayerLoop.RunSeconds(1f);
            Assert.True(images[1].gameObject.activeSelf);
            Assert.False(images[0].gameObject.activeSelf);
            Assert.Equal(1f, images[1].color.a, 2);

            Events.UI.Other.OnSkipSimpleLogo.Invoke();
            PlayerLoop.RunSeconds(1.5f);
            Assert.False(images[1].gameObject.activeSelf);
        }

        [Fact]
        public void SceneLoaderUI_shows_the_load_progress()
        {
            GameObject go = new GameObject("SceneLoader");
            go.SetActive(false);
            SceneLoaderUI loader = go.AddComponent<SceneLoaderUI>();
            Slider slider = new GameObject("Progress").AddComponent<Slider>();
            PlayerLoop.SetField(loader, "slider", slider);
            go.SetActive(true);

            Base.Events.Scene.OnLoadProgress.Invoke(0.25f);
            Assert.Equal(0.25f, slider.value);
            Base.Events.Scene.OnLoadProgress.Invoke(0.75f);
            Assert.Equal(0.75f, slider.value);
        }
    }
}
