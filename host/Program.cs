// The host example: does the Unity host's part and no more. It builds the boot scene's objects from the
// game's real classes, sets their serialized fields as the scene file would, and runs the player loop.
using System;
using System.Globalization;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace FieldHospitalHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 12f;

            PlayerLoop.RegisterScene("StartScene", BuildStartScene);
            PlayerLoop.LoadSceneNow("StartScene");

            // The release build turns its own log off in StartSceneManager.Start; the host prints it.
            PlayerLoop.Frame();
            Debug.unityLogger.logEnabled = true;
            Debug.Log("[host] boot scene started, start sequence thread running: " + (ThreadCount() > 0));

            Slider loadingBar = GameObject.Find("SceneLoader").GetComponent<SceneLoaderUI>() != null
                ? GameObject.Find("SceneLoader/Progress").GetComponent<Slider>()
                : null;
            Base.Events.Scene.OnLoadProgress.Invoke(0.5f);
            Debug.Log("[host] loading bar shows " + loadingBar.value);

            Image logo = GameObject.Find("LogoScreen").transform.Find("Logo0").GetComponent<Image>();
            Events.UI.Other.OnShowSimpleLogo.Invoke(0, 3f);
            for (float t = 0f; t < seconds; t += 1f)
            {
                PlayerLoop.RunSeconds(1f);
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[host] t={0:0}s logo alpha {1:0.00} active {2}, threads {3}, time scale {4}",
                    Time.unscaledTime, logo.color.a, logo.gameObject.activeSelf, ThreadCount(), Time.timeScale));
            }
        }

        // The boot scene: the start manager with its start-sequence graph, the logo screen and the loading screen.
        private static void BuildStartScene()
        {
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();

            GameObject start = Inactive("StartSceneManager");
            StartSceneManager manager = start.AddComponent<StartSceneManager>();
            PlayerLoop.SetField(manager, "startSceneSequence", Resources.Load<ScriptableParentNode>("Sequences/StartSceneSequence"));
            start.SetActive(true);

            GameObject logoScreen = Inactive("LogoScreen");
            SimpleLogoScreen logos = logoScreen.AddComponent<SimpleLogoScreen>();
            Image[] images = new Image[2];
            for (int i = 0; i < images.Length; i++)
            {
                GameObject logo = new GameObject("Logo" + i);
                logo.transform.SetParent(logoScreen.transform);
                images[i] = logo.AddComponent<Image>();
                logo.SetActive(false);
            }
            PlayerLoop.SetField(logos, "fadeTime", 0.5f);
            PlayerLoop.SetField(logos, "logos", images);
            logoScreen.SetActive(true);

            GameObject loader = Inactive("SceneLoader");
            GameObject bar = new GameObject("Progress");
            bar.transform.SetParent(loader.transform);
            SceneLoaderUI loaderUI = loader.AddComponent<SceneLoaderUI>();
            PlayerLoop.SetField(loaderUI, "slider", bar.AddComponent<Slider>());
            loader.SetActive(true);
        }

        private static int ThreadCount()
        {
            return NodeTicker.Instance != null ? NodeTicker.Instance.ActiveThreads.Count : 0;
        }

        private static GameObject Inactive(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }
    }
}
