// The host example: does the Unity host's part and no more. It builds each scene's objects from the game's real classes
// when the game loads that scene (boot scene, menu, level), sets their serialized fields as the scene files would,
// and runs the player loop: a player pressing a key and clicking a button is all it adds.
using System;
using System.Globalization;
using System.Reflection;
using Base;
using FieldHospital;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace FieldHospitalHost
{
    /// <summary>
    /// Builds every scene the game loads from its own component classes and drives frames from
    /// Main. Each Build method is registered for a scene name, so the scene-load machinery calls it
    /// whenever that scene becomes active.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Thirteen building ids. The order matters in three places: BuildingLoops is read by the
        /// same index, BuildLevelScene hands out scene IDs 1 to 13 in this order, and Main counts
        /// and lists the player's buildings by these ids.
        /// </summary>
        public static readonly string[] LevelBuildings = { "admission_tent", "hospital_surgical_ward", "field_kitchen", "cemetery", "warehouse", "train_station", "staff_lodging", "pharmacy", "engineering_depot", "rehab_tent", "barracks", "scout_tent", "emergency_waiting_place" };

        // The level's places with no loop of their own: the soldiers' including place at the front, their camp, the village's spots
        // and the trench's collection point for the wounded of its defence.
        public static readonly string[] LevelPlaces = { "includingPlace", "civilian_house", "meeting_spot", "soldiers_camp", "ccs_trench_1" };

        // Each building prefab's default behaviour, in the order of LevelBuildings.
        public static readonly BehaviourType[] BuildingLoops = { BehaviourType.AdmissionTentLoop, BehaviourType.HospitalLoop, BehaviourType.KitchenLoop, BehaviourType.GraveyardLoop, BehaviourType.Warehouse, BehaviourType.TrainStation, BehaviourType.RestingPlaceLoop, BehaviourType.ProductionBuilding, BehaviourType.ProductionBuilding, BehaviourType.Rehab, BehaviourType.BarracksLoop, BehaviourType.ScoutingLoop, BehaviourType.EmergencyMeasure };

        /// <summary>
        /// Boots the game, lets the menu start a new game, and runs the level hour by hour. It logs
        /// what the game reports along the way. If the chapter graph ends the chapter, it goes on
        /// through the report into the next chapter.
        /// </summary>
        public static void Main(string[] args)
        {
            // An optional first argument gives the number of game hours to run, with 6 as the
            // default. It is parsed with the invariant culture, so "1.5" means one and a half
            // whatever the machine locale. Because the hour loop compares whole counters with this
            // float, 1.5 runs one hour and 0 runs none.
            float hours = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 6f;

            // Registration has to come before the first LoadSceneNow, because loading a scene runs
            // the builder registered under that scene's name.
            PlayerLoop.RegisterScene("StartScene", BuildStartScene);
            PlayerLoop.RegisterScene("Menu", BuildMenuScene);
            PlayerLoop.RegisterScene("Field_Hospital_Main_Scene", BuildLevelScene);
            PlayerLoop.RegisterScene("HQReport", BuildReportScene);
            PlayerLoop.RegisterScene("GameOver", BuildGameOverScene);
            // The handlers below only write the game's own events to the log. They change no
            // state, so removing one affects nothing but the output.
            Base.Events.Scene.OnLoadPreFinish += () => Debug.Log("[host] scene loaded: " + SceneManager.GetActiveScene().name);
            Events.Player.State.OnLevelInitialized += () => Debug.Log("[host] level initialized: " + GameFlowManager.Instance.Level);
            Events.Gameplay.Time.OnDayStart += day => Debug.Log("[host] day starts: " + day);
            Events.Gameplay.Map.OnWeatherChanged += weather => Debug.Log("[host] weather: " + weather);
            Events.UI.Other.OnShowSimpleLogo += (id, time) => Debug.Log("[host] logo " + id + " for " + time + "s");
            Base.Events.Generic.Cinematics.OnCinematicStarted += player => Debug.Log("[host] intro cinematic starts (clip: " + (player.clip != null ? player.clip.name + ", " + player.clip.length + "s" : "none") + ")");
            Events.Gameplay.Flow.OnEventTriggered += name => Debug.Log("[host] event fires: " + name);
            Events.Gameplay.Quest.OnStart += quest => Debug.Log("[host] quest starts: " + quest.QuestName);

            // Boot: the release build turns its own log off in StartSceneManager.Start; the host prints it.
            PlayerLoop.LoadSceneNow("StartScene");
            // Start runs for the boot scene's components in this first frame, and
            // StartSceneManager.Start turns the logger off there. The logger is therefore switched
            // back on only after this frame, or Start would switch it off again.
            PlayerLoop.Frame();
            Debug.unityLogger.logEnabled = true;
            // GameObject.Find sees only active objects, and both roots were activated by
            // BuildStartScene. The children are reached through transform.Find by the names
            // BuildStartScene gave them. SceneLoader is kept across scene loads, so loadingBar can
            // still be read after the menu has replaced the boot scene.
            Slider loadingBar = GameObject.Find("SceneLoader").transform.Find("Progress").GetComponent<Slider>();
            Image logo = GameObject.Find("LogoScreen").transform.Find("Logo0").GetComponent<Image>();
            // Steps one second at a time for at most 12 seconds. It stops early once the start
            // sequence has switched the active scene away from StartScene.
            for (int second = 1; second <= 12 && SceneManager.GetActiveScene().name == "StartScene"; second++)
            {
                PlayerLoop.RunSeconds(1f);
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[host] t={0:0}s first logo alpha {1:0.00} active {2}, time scale {3}",
                    Time.unscaledTime, logo.color.a, logo.gameObject.activeSelf, Time.timeScale));
                // The player presses a key during the intro cinematic to skip it.
                UnityEngine.Video.VideoPlayer intro = UnityEngine.Object.FindObjectOfType<UnityEngine.Video.VideoPlayer>();
                // Looks for the intro video again each second because the start sequence creates
                // it along the way. The key is held for a single frame only while the video is
                // playing, and is released at once so no second press gets through.
                if (intro != null && intro.isPlaying)
                {
                    Debug.Log(string.Format(CultureInfo.InvariantCulture, "[host] the player presses a key {0:0.0}s into the intro", intro.time));
                    Keyboard.current.leftShiftKey.SetPressed(true);
                    PlayerLoop.Frame();
                    Keyboard.current.leftShiftKey.SetPressed(false);
                }
            }
            // By this point the boot scene has been unloaded. The slider survives only because its
            // root was marked DontDestroyOnLoad.
            Debug.Log("[host] loading bar showed " + loadingBar.value);

            // Menu: the player presses a key to close the intro, then clicks New game.
            MenuCameraManager menuCamera = UnityEngine.Object.FindObjectOfType<MenuCameraManager>();
            // Holding the key for 1.5 seconds of frames gives MenuCameraManager time to register
            // the first input and fade the splash out before the click below.
            Keyboard.current.leftShiftKey.SetPressed(true);
            PlayerLoop.RunSeconds(1.5f);
            Keyboard.current.leftShiftKey.SetPressed(false);
            Debug.Log("[host] menu intro closed: " + menuCamera.FirstInputPressed + ", continue shown: " + (GameObject.Find("Continue") != null) + ", player name: '" + GameManager.GetPlayerName() + "'");
            // Invokes the scene object's Button.onClick directly, the same event a pointer click
            // would raise.
            GameObject.Find("Play").GetComponent<Button>().onClick.Invoke();
            // Five frames are enough for the new-game sequence to store LevelToLoad and switch to
            // the level scene, which the log below reads back.
            PlayerLoop.Run(5);
            Debug.Log("[host] level to load: " + TempData.GetString("LevelToLoad") + ", scene " + SceneManager.GetActiveScene().name
                + ", the level graph shows the chapter intro: " + (GameObject.Find("Intro_Chapter_1_content") != null) + ", camera zoom blocked: " + CameraMainControls.ZoomingBlocked);

            // Level: the player sets the fastest speed (key 3); a frame is then one game minute.
            InputAction fastest = PlayerAgent.Input.asset.FindAction("General/TimeScale3", true);
            fastest.Trigger();
            // The action is triggered for one frame a third of a second long, the same step the
            // hourly loop below uses, and then released.
            PlayerLoop.Frame(1f / 3f);
            fastest.Release();
            Debug.Log("[host] game speed: time scale " + Time.timeScale);
            // Player index 0 is the first PlayerData entry BuildLevelScene gives GameManager, the
            // one named "Human".
            PlayerGameAgent human = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // Each pass runs one game hour and then reports. The loop ends early if the chapter
            // ends inside an hour.
            for (int hour = 1; hour <= hours; hour++)
            {
                // Sixty frames of a third of a second each. At the fastest speed one frame is one
                // game minute, so this is one game hour.
                PlayerLoop.Run(60, 1f / 3f);
                // A chapter whose graph finishes inside the hour has already loaded HQReport, and
                // the level objects read below are gone.
                if (SceneManager.GetActiveScene().name == "HQReport")
                {
                    break;
                }
                // The result runs from 0 to 13, the number of LevelBuildings ids that FindBuilding
                // can resolve in the human player's actors.
                int buildings = 0;
                foreach (string id in LevelBuildings)
                {
                    buildings += human.Actors.FindBuilding(id) != null ? 1 : 0;
                }
                // The intro and hint values are true only while the matching _content child is
                // active, because GameObject.Find skips inactive objects.
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[host] game time day {0} {1:00}:{2:00}, season {3}, weather {4}, {5} buildings of {6} players, intro shown: {7}, hint shown: {8}",
                    DayTimeController.DaySinceStart, DayTimeController.Hour, DayTimeController.Minutes, DayTimeController.timeOfYear,
                    DayTimeController.Instance.CurrentWeather, buildings, PlayersManager.PlayersCount, GameObject.Find("Intro_Chapter_1_content") != null,
                    GameObject.Find("Hint_Chapter_1_content") != null));
                // The level's people: what each of the staff does and where, and where the wounded are.
                var staff = new System.Collections.Generic.List<string>();
                // Per-hour tallies. They are rebuilt on every pass, so each log line describes
                // only the current moment.
                int wounded = 0, admitted = 0;
                var where = new System.Collections.Generic.List<string>();
                // Every ActorHuman in the scene is listed here, whichever player owns it, so
                // enemies, civilians and scouts are included.
                foreach (ActorHuman actor in UnityEngine.Object.FindObjectsOfType<ActorHuman>())
                {
                    // A job beginning with "soldier" marks a soldier. Soldiers are listed among
                    // the wounded and everyone else is counted as staff.
                    if (actor.Job.StartsWith("soldier"))
                    {
                        wounded++;
                        where.Add(actor.name + " " + (actor.CurrentBehaviour != null ? actor.CurrentBehaviour.Type.ToString() : "idle") + " in " + (actor.ActorContaining != null ? actor.ActorContaining.name : "the open") + " at " + actor.transform.position);
                        // A soldier counts as admitted only when the holder containing him is the
                        // building named admission_tent. A soldier carried by a medic or in an
                        // ambulance is not counted.
                        admitted += actor.ActorContaining != null && actor.ActorContaining.name == "admission_tent" ? 1 : 0;
                        continue;
                    }
                    // A person with no current behaviour shows as idle, and one not inside a
                    // holder shows as in the open.
                    staff.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1}) {2} in {3}, energy {4:0.00} at {5}", actor.name, actor.Job,
                        actor.CurrentBehaviour != null ? actor.CurrentBehaviour.Type.ToString() : "idle", actor.ActorContaining != null ? actor.ActorContaining.name : "the open", actor.EnergyPercentage, actor.transform.position));
                }
                // Vehicles join the staff list. One with no behaviour that is following a spline
                // is reported as on the road, together with how many actors its holder carries.
                foreach (ActorVehicle vehicle in UnityEngine.Object.FindObjectsOfType<ActorVehicle>())
                {
                    // Written as a chain of conditionals: the behaviour type if there is one,
                    // otherwise "on the road" when moving by spline, otherwise "idle".
                    staff.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} at {2}, carrying {3}", vehicle.name,
                        vehicle.CurrentBehaviour != null ? vehicle.CurrentBehaviour.Type.ToString() : vehicle.MovingBySpline ? "on the road" : "idle", vehicle.transform.position, vehicle.Holder.ActorsInsideCount));
                }
                Debug.Log("[host]   staff: " + string.Join("; ", staff));
                Debug.Log("[host]   wounded: " + wounded + ", in the admission tent: " + admitted + ": " + string.Join("; ", where));
            }
            // Reached either when the hour loop broke because the chapter ended, or when the
            // requested hours ran out while the level was still active.
            if (SceneManager.GetActiveScene().name == "HQReport")
            {
                // The chapter's graph ended it: the report, then its next-chapter button starts that chapter from the chapter's save.
                HUDHQReport report = UnityEngine.Object.FindObjectOfType<HUDHQReport>();
                // chapterTitle is a serialized field that BuildReportScene set, so it is read
                // through the reflection helper. LevelToLoad is the chapter the graph has queued
                // next.
                Debug.Log("[host] chapter ended, report: " + PlayerLoop.GetField<TMP_Text>(report, "chapterTitle").text + ", next chapter " + TempData.GetString("LevelToLoad"));
                // OnAction runs the report's next-chapter sequence, and five frames let the next
                // level load and initialize.
                report.OnAction();
                PlayerLoop.Run(5);
                // The player agent is looked up again after the new level has loaded, so the
                // listing below reads the agent of the level that is now running.
                human = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
                Debug.Log("[host] level " + GameFlowManager.Instance.Level + " starts with " + string.Join(", ", System.Linq.Enumerable.Select(human.Actors.GetAllActors(), a => a.name))
                    + ", morale " + human.Metadata["globalMorale"]);
            }
            // The closing report: each building's type and the class name of its current
            // behaviour. The ids are looked up in whichever level is active at this point.
            foreach (string id in LevelBuildings)
            {
                ActorBuilding building = human.Actors.FindBuilding(id);
                Debug.Log("[host] " + id + ": type " + building.Type + ", behaviour " + (building.CurrentBehaviour != null ? building.CurrentBehaviour.GetType().Name : "none"));
            }
        }

        // The boot scene: the start manager with its start-sequence graph, the logo screen and the loading screen.
        public static void BuildStartScene()
        {
            // The boot scene's camera. It is tagged MainCamera so Camera.main can find it.
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();

            // Every scene object is built inactive and activated only once its fields are set.
            // Components on an inactive object get Awake only on activation, so they see their
            // fields filled just as they would after loading from a scene file.
            GameObject start = Inactive("StartSceneManager");
            StartSceneManager manager = start.AddComponent<StartSceneManager>();
            // The start manager runs the start-sequence graph loaded from Resources. The graph is
            // what later switches the active scene away from StartScene.
            PlayerLoop.SetField(manager, "startSceneSequence", Resources.Load<ScriptableParentNode>("Sequences/StartSceneSequence"));
            start.SetActive(true);

            GameObject logoScreen = Inactive("LogoScreen");
            SimpleLogoScreen logos = logoScreen.AddComponent<SimpleLogoScreen>();
            Image[] images = new Image[2];
            // Two logo images, Logo0 and Logo1, each created on its own inactive child. Main reads
            // the alpha of Logo0 to follow the fade.
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = Inactive("Logo" + i, logoScreen.transform).AddComponent<Image>();
            }
            // Each logo fades in and out over half a second.
            PlayerLoop.SetField(logos, "fadeTime", 0.5f);
            PlayerLoop.SetField(logos, "logos", images);
            logoScreen.SetActive(true);

            GameObject loader = Inactive("SceneLoader");
            // The loading screen is kept across scene loads, which lets the boot sequence show
            // progress while the next scene loads and lets Main read the bar afterwards.
            DontDestroy(loader);
            SceneLoaderUI loaderUI = loader.AddComponent<SceneLoaderUI>();
            // The progress slider is a child named Progress. Main finds the slider under exactly
            // that name.
            PlayerLoop.SetField(loaderUI, "slider", Child<Slider>(loader.transform, "Progress"));
            loader.SetActive(true);
        }

        // The menu scene: the main menu view with its buttons and texts, the credits, the menu camera with the intro splash.
        public static void BuildMenuScene()
        {
            // The canvas root stays inactive until every child and field below has been set, so
            // HUDInitializer and the menu's components wake together.
            GameObject root = Inactive("MenuCanvas");
            root.AddComponent<Canvas>();
            root.AddComponent<HUDInitializer>();
            GameObject menuGo = Inactive("MainMenu", root.transform);
            MainMenu menu = menuGo.AddComponent<MainMenu>();
            GameObject buttonsGo = Inactive("Buttons", menuGo.transform);
            HUDAutoView buttons = buttonsGo.AddComponent<HUDAutoView>();
            // Play and Continue each get a HUDButton on the same object as their Button. Their
            // onClick events are replaced through reflection so that they call the menu's
            // handlers.
            HUDButton play = Child<Button>(buttonsGo.transform, "Play").gameObject.AddComponent<HUDButton>();
            UnityEvent newGame = new UnityEvent();
            newGame.AddListener(menu.NewGameButton);
            PlayerLoop.SetField(play, "onClick", newGame);
            // Continue is built even when no save exists. Main logs whether it is still found
            // active once the menu has run.
            HUDButton cont = Child<Button>(buttonsGo.transform, "Continue").gameObject.AddComponent<HUDButton>();
            UnityEvent continueGame = new UnityEvent();
            continueGame.AddListener(menu.OnContinueButton);
            PlayerLoop.SetField(cont, "onClick", continueGame);
            // Navigation is a struct, so it is copied out, changed and assigned back. Changing the
            // copy alone would leave the Selectable unchanged. Pressing right on Continue then
            // selects Play.
            Navigation navigation = cont.Selectable.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnRight = play.Selectable;
            cont.Selectable.navigation = navigation;

            // The credits view sits under the menu, next to its buttons, as one of the menu's
            // sub-views.
            HUDCredits credits = Credits(menuGo.transform);

            // The chapter select: a level button a chapter in a grid, where the mod levels' buttons go too.
            GameObject chaptersGo = Inactive("ChaptersUI", menuGo.transform);
            ChaptersUI chapters = chaptersGo.AddComponent<ChaptersUI>();
            RectTransform grid = Child<RectTransform>(chaptersGo.transform, "Grid");
            // The grid is 1600 by 800 with a base button size of 480 by 270, so three buttons side
            // by side take 1440 of its 1600 width.
            grid.sizeDelta = new Vector2(1600f, 800f);
            PlayerLoop.SetField(chapters, "buttonsParent", grid.gameObject.AddComponent<GridLayoutGroup>());
            PlayerLoop.SetField(chapters, "baseButtonSize", new Vector2(480f, 270f));
            PlayerLoop.SetField(chapters, "customLevelButtonPrefab", CustomLevelButtonPrefab());
            // One LevelButton for each chapter, with its level field set to that chapter's name,
            // wired to its own OnButtonClick.
            foreach (string chapter in new[] { "Chapter_1", "Chapter_2", "Chapter_3" })
            {
                LevelButton level = Child<RectTransform>(grid, chapter).gameObject.AddComponent<LevelButton>();
                PlayerLoop.SetField(level, "level", chapter);
                MenuClick(level.gameObject.AddComponent<HUDButton>(), level.OnButtonClick);
            }

            // The custom levels: a button a mod level, and the way back.
            GameObject customGo = Inactive("CustomLevelsUI", menuGo.transform);
            // The custom levels view gets its own copy of the button prefab. Each call to
            // CustomLevelButtonPrefab builds a separate holder.
            CustomLevelsUI customLevels = customGo.AddComponent<CustomLevelsUI>();
            PlayerLoop.SetField(customLevels, "customLevelButtonPrefab", CustomLevelButtonPrefab());
            Button exit = Child<Button>(customGo.transform, "Exit");
            // The exit button goes back to the buttons sub-view. It is wired straight on Unity's
            // Button event, not through a HUDButton.
            exit.onClick.AddListener(() => menu.ActivateSubView(buttons));
            PlayerLoop.SetField(customLevels, "exitButton", exit);
            // ChapterSelect and CustomLevels each open their own sub-view through the menu's
            // ActivateSubView.
            MenuClick(Child<Button>(buttonsGo.transform, "ChapterSelect").gameObject.AddComponent<HUDButton>(), () => menu.ActivateSubView(chapters));
            MenuClick(Child<Button>(buttonsGo.transform, "CustomLevels").gameObject.AddComponent<HUDButton>(), () => menu.ActivateSubView(customLevels));
            // Cancel in a sub-view goes back to the menu's buttons; on the buttons it does not close the menu.
            foreach (HUDView subView in new HUDView[] { credits, chapters, customLevels })
            {
                PlayerLoop.SetField(subView, "nestedSubviewParent", buttons);
            }
            // Keeps the back button from deactivating the menu when it is on its top-level
            // buttons.
            PlayerLoop.SetField(menu, "blockBackButtonDeactivation", true);

            // The menu camera is not a child of the canvas, so activating the canvas does not
            // depend on it. It is active from creation.
            GameObject cameraGo = new GameObject("MenuCamera");
            cameraGo.tag = "MainCamera";
            cameraGo.AddComponent<Camera>();
            MenuCameraManager cameraManager = cameraGo.AddComponent<MenuCameraManager>();
            // The CanvasGroup on the canvas root stands for the whole menu UI. MenuCameraManager
            // fades this group and the Splash group separately.
            PlayerLoop.SetField(cameraManager, "_menuUI", root.AddComponent<CanvasGroup>());
            PlayerLoop.SetField(cameraManager, "_splashScreen", Child<CanvasGroup>(root.transform, "Splash"));

            // New game and chapter loading run sequence graphs loaded from Resources.
            PlayerLoop.SetField(menu, "newGameNode", Resources.Load<ScriptableParentNode>("Sequences/NewGame"));
            PlayerLoop.SetField(menu, "loadChapterNode", Resources.Load<ScriptableParentNode>("Sequences/LoadChapter"));
            // The buttons view comes first among the menu's sub-views and is also its buttons
            // parent, the view the other sub-views return to.
            PlayerLoop.SetField(menu, "subViews", new HUDView[] { buttons, credits, chapters, customLevels });
            PlayerLoop.SetField(menu, "buttonsParent", buttons);
            PlayerLoop.SetField(menu, "continueButtonControllable", cont);
            PlayerLoop.SetField(menu, "playButtonControllable", play);
            PlayerLoop.SetField(menu, "chapterName", Child<TextMeshProUGUI>(menuGo.transform, "ChapterName"));
            PlayerLoop.SetField(menu, "inGameDate", Child<TextMeshProUGUI>(menuGo.transform, "InGameDate"));
            PlayerLoop.SetField(menu, "userID", Child<Text>(menuGo.transform, "UserID"));
            PlayerLoop.SetField(menu, "userIDScaleDummy", Child<Text>(menuGo.transform, "UserIDDummy"));
            PlayerLoop.SetField(menu, "userIDNoSave", Child<Text>(menuGo.transform, "UserIDNoSave"));
            PlayerLoop.SetField(menu, "userIDNoSaveScaleDummy", Child<Text>(menuGo.transform, "UserIDNoSaveDummy"));
            PlayerLoop.SetField(menu, "userLvl", Child<TextMeshProUGUI>(Child<RectTransform>(menuGo.transform, "UserLevel"), "Level"));
            PlayerLoop.SetField(menu, "userIconParent", new GameObject("UserIcon"));
            PlayerLoop.SetField(menu, "userImage", Child<Image>(menuGo.transform, "UserImage"));
            PlayerLoop.SetField(menu, "newsImage", Child<Image>(menuGo.transform, "NewsImage"));
            PlayerLoop.SetField(menu, "menuCameraManager", cameraManager);
            PlayerLoop.SetField(menu, "moddingButton", Child<Button>(menuGo.transform, "Modding").gameObject);
            PlayerLoop.SetField(menu, "quitButton", Child<Button>(menuGo.transform, "Quit").gameObject);
            // Activating the root wakes every component under it in one step. The opener is added
            // after this, so its first Update comes in the next frame, once the HUD has
            // initialized.
            root.SetActive(true);
            // The menu scene opens on the main menu view once its HUD is initialized.
            root.AddComponent<MenuOpener>().View = menu;
        }

        // A menu button's click, as the scene's button calls it.
        private static void MenuClick(HUDButton button, UnityAction click)
        {
            // A fresh UnityEvent with a single listener replaces the button's serialized onClick.
            // Any listener added earlier is not carried over.
            UnityEvent onClick = new UnityEvent();
            onClick.AddListener(click);
            PlayerLoop.SetField(button, "onClick", onClick);
        }

        // The custom level button prefab: a HUD button with the level's name. An asset is out of the scene, so the prefab
        // sits under an inactive holder and wakes only where it is instantiated.
        private static GameObject CustomLevelButtonPrefab()
        {
            // The holder stays inactive, so the button is inactive in the hierarchy even though
            // the button object itself is active. Its components wake only in instances placed
            // under an active parent.
            GameObject go = Child<RectTransform>(Inactive("CustomLevelButtonPrefab").transform, "CustomLevelButton").gameObject;
            go.AddComponent<HUDButton>();
            // The level's name is shown by a TextMeshPro child named LevelName.
            PlayerLoop.SetField(go.AddComponent<CustomLevelButton>(), "levelName", Child<TextMeshProUGUI>(go.transform, "LevelName"));
            return go;
        }

        // Opens a view once the HUD under it is initialized (its first frame), as the menu scene does on load.
        private class MenuOpener : MonoBehaviour
        {
            /// <summary>
            /// Set right after AddComponent, before the component's first Update, so Update never
            /// sees it empty.
            /// </summary>
            public HUDView View;

            /// <summary>
            /// The first Update comes one frame after the root is activated, when the HUD under it
            /// has already run its initialization.
            /// </summary>
            private void Update()
            {
                View.Activate();
                // Destroying the component after a single activation keeps the view from being
                // activated again on every later frame.
                Destroy(this);
            }
        }

        // The level scene: the managers, the world controllers, the camera with its bounds, the buildings with their
        // holders and the level's event objects; GameManager initializes it when the load finishes.
        public static void BuildLevelScene()
        {
            // The pooled prefabs the level spawns its people and its ambulance from (the Units sheet's pool names).
            foreach (string prefab in new[] { "Medic_A", "Medic_B", "Doctor_A", "Doctor_B", "Nurse_A", "Nurse_B", "Engineer_A", "Soldier_A", "Soldier_B", "Civilian_Male_A", "Civilian_Female_A", "EnemySoldier_A", "EnemySoldier_B", "Scout_A", "Scout_B" })
            {
                // Each unit name is both the pool name and the prefab name. UnitPrefab picks the
                // side data from the name.
                ObjectPool.RegisterPrefab(prefab, UnitPrefab(prefab));
            }
            // The ambulance has its own prefab builder because it is a vehicle with seats, not a
            // human unit.
            ObjectPool.RegisterPrefab("Ambulance", AmbulancePrefab());
            // The rifle the soldiers' weapon side data takes from its pool, and the trains' locomotive and wagon.
            RiflePrefab();
            // The train carts are registered under their pool names here, and Trains registers
            // prefabs under the same names again later on.
            foreach (string pool in new[] { "TRN_Locomotive", "TRN_Wagon" })
            {
                ObjectPool.RegisterPrefab(pool, TrainPrefab(pool));
            }
            // The model a body takes where it lies in a building or vehicle (ActorModelsContainer's dead model): a blank placeholder.
            GameObject deadBody = Inactive("DeadBody");
            // A body placeholder can be pooled and has an Animator on a child named Model, the
            // layout the unit prefabs use too.
            deadBody.AddComponent<PoolableObject>();
            Child<Animator>(deadBody.transform, "Model");
            ObjectPool.RegisterPrefab("DeadBody", deadBody);
            // The actor generator has to be registered before the level spawns anyone, because
            // spawned people take their names and faces from its presets.
            RegisterActorGenerator();
            // The point staff spawn at, 10 m along z from the origin.
            new GameObject("Staff_Start").AddComponent<EventPosition>().transform.position = new Vector3(0f, 0f, 10f);
            // The road the ambulances come in by to the admission tent and leave by.
            Road("Ambulance_Entry", new Vector3(-80f, 0f, -200f), new Vector3(-80f, 0f, 10f));
            Road("Ambulance_Exit", new Vector3(-80f, 0f, 10f), new Vector3(200f, 0f, -200f));

            // The terrain comes before the buildings are placed, so ground at y 0 already lies
            // under every position used below.
            BuildTerrain();

            // The camera prefab is pooled under CAM_MainCamera while its object is named with a
            // _prefab suffix. The Camera sits on a child, and RTSCameraFH on the root holds it.
            GameObject cameraPrefab = Inactive("CAM_MainCamera_prefab");
            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.SetParent(cameraPrefab.transform);
            PlayerLoop.SetField(cameraPrefab.AddComponent<RTSCameraFH>(), "cam", cam.AddComponent<Camera>());
            // An EventSystem is needed for Unity UI input in the level.
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            ObjectPool.RegisterPrefab("CAM_MainCamera", cameraPrefab);
            // CameraBounds and CameraRoot become the single camera space handed to GameManager
            // below.
            CameraBounds bounds = new GameObject("CameraBounds").AddComponent<CameraBounds>();
            Transform cameraRoot = new GameObject("CameraRoot").transform;
            cameraRoot.position = new Vector3(40f, 0f, 60f);

            // All buildings go under one inactive parent. Activating it at the end wakes them
            // together, after the village, front and trench setup below have changed some of them.
            GameObject buildings = Inactive("Buildings");
            // Scene IDs begin at 1 and go up by one for each building in order: 1 to 13 for
            // LevelBuildings, 14 to 18 for LevelPlaces, then 19 for the defensive point.
            int sceneID = 1;
            foreach (string id in System.Linq.Enumerable.Concat(LevelBuildings, LevelPlaces))
            {
                // sceneID is incremented after it is passed, so inside this loop sceneID - 2 is
                // the index of the current building.
                ActorBuilding actor = Building(buildings.transform, id, sceneID++);
                GameObject building = actor.gameObject;
                // The room is named from the id, such as admission_tent_room, and gets that id as
                // its buildingID.
                BuildingRoom room = Child<BuildingRoom>(building.transform, id + "_room");
                PlayerLoop.SetField(room, "buildingID", id);
                // Its slots, the camera's focus on each tier and its door in front.
                PlayerLoop.SetField(room, "slots", RoomSlots(room.transform, id));
                // One focus camera per tier, T0 to T3, named CameraFocus_ plus the tier.
                foreach (string tier in new[] { "T0", "T1", "T2", "T3" })
                {
                    Child<CutsceneCamera>(room.transform, "CameraFocus_" + tier);
                }
                PlayerLoop.SetField(actor, "mainRoom", room);
                Door(building.transform);
                // Buildings are laid out in rows of nine spaced 20 m apart. Index 0 gets x = -60
                // and z = 20; index 8 gets x = 100; index 9 starts a new row at x = -60 and z =
                // 60. The 18 entries fill two rows.
                building.transform.position = new Vector3(20f * ((sceneID - 2) % 9) - 60f, 0f, 20f + 40f * ((sceneID - 2) / 9));
            }
            // The village's path the civilians walk between their houses and the meeting spot.
            CivilianSplinesHolder village = Inactive("CivilianSplinesHolder").AddComponent<CivilianSplinesHolder>();
            // Both positions are world positions read after the grid placement above.
            Vector3 house = buildings.transform.Find("civilian_house").position, spot = buildings.transform.Find("meeting_spot").position;
            BezierSpline4PointWide path = new GameObject("VillagePath").AddComponent<BezierSpline4PointWide>();
            // A single spline part from the house to the spot, with its inner points at 30% and
            // 70% of the way along, so it runs in a straight line.
            PlayerLoop.SetField(path, "parts", new[] { new BezierSpline4PointWide.BezierPartWide((Vector5)house, Vector3.Lerp(house, spot, 0.3f), Vector3.Lerp(house, spot, 0.7f), (Vector5)spot) });
            // The path connects the house's ActorBuilding at its start with the meeting spot's at
            // its end.
            village.pathsWithPoints.Add(new CivilianSplinesHolder.PathWithStartAndEnd
            {
                startPoint = buildings.transform.Find("civilian_house").GetComponent<ActorBuilding>(), spline = path, endPoint = buildings.transform.Find("meeting_spot").GetComponent<ActorBuilding>()
            });
            // The holder is activated only after its path list is filled.
            village.gameObject.SetActive(true);
            // The front: the defensive point in the trench with its nest, its wounded carried to the trench's collection point,
            // and the trench's entry the attackers make for.
            Transform collection = buildings.transform.Find("ccs_trench_1");
            // This overrides the grid position of ccs_trench_1, which would otherwise be x 100, z
            // 60 at index 17. The collection point is placed 20 m behind the defensive point at z
            // 150.
            collection.position = new Vector3(0f, 0f, 130f);
            // The defensive point takes scene ID 19 and four defender places. Its wounded go to
            // the trench collection point's holder.
            DefensivePoint(buildings.transform, new Vector3(0f, 0f, 150f), 4, sceneID++, collection.GetComponent<ActorHolder>());
            new GameObject("TrenchEntry").AddComponent<POIEntryReference>().transform.position = new Vector3(0f, 0f, 160f);
            // All 18 buildings and the defensive point wake here, with their fields, rooms and
            // positions already set.
            buildings.SetActive(true);
            // The station holds arriving wounded and personnel, and the warehouse receives the
            // train's goods.
            Trains(buildings.transform.Find("train_station").GetComponent<ActorBuilding>(), buildings.transform.Find("warehouse").GetComponent<ActorBuilding>());
            foreach (string marker in new[] { "Intro_Chapter_1", "Hint_Chapter_1" })
            {
                // Each event object gets an inactive _content child. Main reports a marker as
                // shown only once something activates that child.
                GameObject eventObject = new GameObject(marker);
                eventObject.AddComponent<EventObject>();
                Inactive(marker + "_content", eventObject.transform);
            }

            // The quest HUD and its pools have to exist before GameManager initializes the level
            // and quests begin.
            QuestList();

            // The flow, quest and achievement managers are activated together, before the day time
            // and GameManager.
            GameObject managers = Inactive("Managers");
            managers.AddComponent<GameFlowManager>();
            managers.AddComponent<DraftPointQuestsManager>();
            managers.AddComponent<AchievementHelper>();
            // The train schedule, which the level's saves read (no tracks are laid: no train runs).
            managers.SetActive(true);

            BuildDayTime();

            // GameManager comes last. By the time it wakes, everything it receives here, and
            // everything the level initialization uses, already exists.
            GameObject gameManager = Inactive("GameManager");
            GameManager manager = gameManager.AddComponent<GameManager>();
            // Three players: Human (index 0) allied with Dummy (index 2), Dummy allied with Human,
            // and Enemy (index 1) with no allies. Only Human gets the 400 m house volume; the
            // others get a default box collider.
            PlayerLoop.SetField(manager, "players", new[]
            {
                new GameManager.PlayerData { name = "Human", color = Color.blue, allies = new[] { 2 }, houseVolume = HouseVolume("HumanHouse") },
                new GameManager.PlayerData { name = "Enemy", color = Color.red, allies = new int[0], houseVolume = new GameObject("EnemyHouse").AddComponent<BoxCollider>() },
                new GameManager.PlayerData { name = "Dummy", color = Color.gray, allies = new[] { 0 }, houseVolume = new GameObject("DummyHouse").AddComponent<BoxCollider>() }
            });
            // One camera space, made from the bounds and the root positioned at (40, 0, 60).
            PlayerLoop.SetField(manager, "cameraSpaces", new[] { new GameManager.CameraSpaceData { bounds = bounds, root = cameraRoot } });
            // GameManager takes its buildings from this single parent.
            PlayerLoop.SetField(manager, "buildingsParents", new[] { buildings });
            gameManager.SetActive(true);
        }

        // The level HUD's side quest list (HUDQuests) with its pooled quest, objective and fail-condition prefabs.
        public static RectTransform QuestList()
        {
            // The quest prefab is registered under UI_Quest before the objective pools and the HUD
            // manager.
            ObjectPool.RegisterPrefab("UI_Quest", QuestPrefab());
            // Objectives and fail conditions share one layout and differ only in their pool name.
            foreach (string pool in new[] { "UI_QuestObjective", "UI_QuestFailCondition" })
            {
                GameObject objective = Inactive(pool);
                HUDQuestObjective hud = objective.AddComponent<HUDQuestObjective>();
                GameObject name = Child<TextMeshProUGUI>(objective.transform, "Name").gameObject;
                PlayerLoop.SetField(hud, "objectiveNameText", name.AddComponent<TextFormattable>());
                PlayerLoop.SetField(hud, "objectiveCompleteObject", Child<RectTransform>(objective.transform, "Complete").gameObject);
                PlayerLoop.SetField(hud, "objectiveFailedObject", Child<RectTransform>(objective.transform, "Failed").gameObject);
                ObjectPool.RegisterPrefab(pool, objective);
            }
            // The quest HUD stays inactive until its list, dummy list and hover slide are set.
            GameObject side = Inactive("HUDQuests");
            HUDQuestManager manager = side.AddComponent<HUDQuestManager>();
            RectTransform list = Child<RectTransform>(side.transform, "List");
            PlayerLoop.SetField(manager, "questList", list);
            PlayerLoop.SetField(manager, "questDummyList", Child<RectTransform>(side.transform, "Dummies"));
            PlayerLoop.SetField(manager, "hoverSlide", side.AddComponent<HUDHoverSlide>());
            side.SetActive(true);
            // The returned list is the parent that quest entries are placed under.
            return list;
        }

        /// <summary>
        /// Builds the pooled quest entry: an Animator, named images and texts on children, the
        /// description, success and fail outcomes, the objectives area and a location button.
        /// </summary>
        private static GameObject QuestPrefab()
        {
            GameObject quest = Inactive("UI_Quest");
            // Adding a RectTransform replaces the object's Transform, so children created
            // afterwards are placed as UI.
            quest.AddComponent<RectTransform>();
            HUDQuest hud = quest.AddComponent<HUDQuest>();
            // QuestDummy is a public property and is set directly. The other references are
            // private fields set through reflection.
            hud.QuestDummy = Child<RectTransform>(quest.transform, "Dummy").gameObject;
            PlayerLoop.SetField(hud, "questAnimator", quest.AddComponent<Animator>());
            // Each field name is also used as the child's name, so the image fields each point to
            // a child of the same name.
            foreach (string image in new[] { "questIcon", "questProgress", "questFailProgress", "questTitleImage", "questIconBack" })
            {
                PlayerLoop.SetField(hud, image, Child<Image>(quest.transform, image));
            }
            foreach (string text in new[] { "questTimeText", "questTimeHiddenText", "questNameText" })
            {
                PlayerLoop.SetField(hud, text, Child<TextMeshProUGUI>(quest.transform, text));
            }
            // The description object carries both the TextMeshPro text and a TextFormattable, and
            // both are handed to the quest.
            GameObject description = Child<TextMeshProUGUI>(quest.transform, "Description").gameObject;
            PlayerLoop.SetField(hud, "questDescriptionText", description.AddComponent<TextFormattable>());
            PlayerLoop.SetField(hud, "questDescription", description);
            PlayerLoop.SetField(hud, "questTitle", Child<RectTransform>(quest.transform, "Title").gameObject);
            // The outcome array holds Success first and Fail second.
            PlayerLoop.SetField(hud, "questOutcome", new[] { Child<RectTransform>(quest.transform, "Success").gameObject, Child<RectTransform>(quest.transform, "Fail").gameObject });
            // The same Objectives RectTransform serves as the objectives background and as the
            // parent for objective entries.
            RectTransform objectives = Child<RectTransform>(quest.transform, "Objectives");
            PlayerLoop.SetField(hud, "questObjectivesBg", objectives);
            PlayerLoop.SetField(hud, "questObjectives", objectives.transform);
            PlayerLoop.SetField(hud, "questLocationButton", Child<Button>(quest.transform, "Location").gameObject.AddComponent<HUDButton>());
            return quest;
        }

        // The rifle prefab with its muzzle flash at the barrel's tip.
        public static void RiflePrefab()
        {
            // The rifle is registered under Rifle, the weapon name that UnitPrefab gives soldiers.
            GameObject rifle = Inactive("Rifle");
            // The muzzle flash is a ParticleSystem on the Tip child, and its transform is the
            // barrel tip.
            Transform tip = Child<ParticleSystem>(rifle.transform, "Tip").transform;
            PlayerLoop.SetField(rifle.AddComponent<ActorWeaponInstance>(), "barrelTip", tip);
            ObjectPool.RegisterPrefab("Rifle", rifle);
        }

        // The ActorGenerator asset with the presets of the staff's nationality: names and a face each.
        public static void RegisterActorGenerator()
        {
            // Built in memory rather than loaded, and then registered under the name
            // ActorGenerator.
            ActorGenerator generator = ScriptableObject.CreateInstance<ActorGenerator>();
            // Ten presets. Their names decide the name lists below: a german prefix gives German
            // names, a french prefix gives French names, and every other preset gets English ones.
            string[] presetNames = { "british_doctor", "british_nurse", "british_medic", "british_engineer", "british_infantry", "scottish_infantry", "british_officer", "german_infantry", "french_civilian_male", "french_civilian_female" };
            ActorPreset[] presets = new ActorPreset[presetNames.Length];
            // Each preset gets its name, an age range of 20 to 40, one face sprite and name and
            // surname lists.
            for (int i = 0; i < presets.Length; i++)
            {
                presets[i] = ScriptableObject.CreateInstance<ActorPreset>();
                presets[i].name = presetNames[i];
                // Every face is an 8 by 8 blank texture, and the sprite covers all of it with its
                // pivot at the corner.
                Texture2D face = new Texture2D(8, 8);
                face.name = presetNames[i] + "_face";
                PlayerLoop.SetField(presets[i], "ageRange", new Vector2Int(20, 40));
                PlayerLoop.SetField(presets[i], "icons", new[] { Sprite.Create(face, new Rect(0, 0, 8, 8), Vector2.zero) });
                // For example, french_civilian_female matches french, so it picks from Jean and
                // Marie with surnames Martin and Bernard.
                bool german = presetNames[i].StartsWith("german"), french = presetNames[i].StartsWith("french");
                PlayerLoop.SetField(presets[i], "availableNames", german ? new[] { "Hans", "Karl" } : french ? new[] { "Jean", "Marie" } : new[] { "John", "Thomas", "William", "Arthur" });
                PlayerLoop.SetField(presets[i], "availableSurnames", german ? new[] { "Müller", "Schmidt" } : french ? new[] { "Martin", "Bernard" } : new[] { "Smith", "Brown", "Taylor", "Evans" });
            }
            // The presets are handed over as one array, in the order of presetNames.
            PlayerLoop.SetField(generator, "presets", presets);
            PlayerLoop.RegisterAsset("ActorGenerator", generator);
        }

        // A building of the level (inactive until its parent is enabled): its holder, its selection with its outline (off),
        // its actor with its scene ID and its prefab's default behaviour.
        public static ActorBuilding Building(Transform parent, string id, int sceneID)
        {
            // Built inactive under the buildings parent, so it wakes only when that parent is
            // activated.
            GameObject building = Inactive(id, parent);
            ActorHolder holder = building.AddComponent<ActorHolder>();
            // A 10 by 4 by 10 box is the holder's inside area, the space counted as inside the
            // building.
            BoxCollider area = building.AddComponent<BoxCollider>();
            area.size = new Vector3(10f, 4f, 10f);
            PlayerLoop.SetField(holder, "insideArea", area);
            building.AddComponent<Selection>();
            // The outline child is disabled, so the building is not highlighted until something
            // enables it.
            Child<EPOOutline.Outlinable>(building.transform, "Outline").enabled = false;
            // Only the cemetery gets graveyard side data. The house and meeting spot get the spot
            // type the village path uses, and every other building has neither.
            if (id == "cemetery")
            {
                building.AddComponent<ActorSideDataGraveyard>();
            }
            else if (id == "civilian_house" || id == "meeting_spot")
            {
                PlayerLoop.SetField(building.AddComponent<CivilianPathSpot>(), "placeCategory", id == "meeting_spot" ? CivilianPathSpot.Category.meetingSpot : CivilianPathSpot.Category.building);
            }
            // The actor goes on after the holder, collider, selection and any side data, all on
            // the same still-inactive object.
            ActorBuilding actor = building.AddComponent<ActorBuilding>();
            PlayerLoop.SetField(actor, "buildingSceneID", sceneID);
            PlayerLoop.SetField(actor, "autoOwner", 1);
            // A place missing from LevelBuildings gives -1. For example, soldiers_camp gets type
            // None with behaviour Null, while cemetery, at index 3, gets its own GraveyardLoop.
            int loop = Array.IndexOf(LevelBuildings, id);
            PlayerLoop.SetField(actor, "behaviour", new ActorBuilding.BuildingBehaviour { type = loop < 0 ? ActorBuilding.BuildingBehaviour.Type.None : ActorBuilding.BuildingBehaviour.Type.OwnBehaviour, behaviourParam = loop < 0 ? BehaviourType.Null : BuildingLoops[loop] });
            return actor;
        }

        // A defensive point (poi) of the player (inactive until its parent is enabled): its side data with one nest facing the
        // front, the nest's defender places, its door and its loop; "aggregation" is where the wounded of its defence are carried.
        public static ActorBuilding DefensivePoint(Transform parent, Vector3 at, int slots, int sceneID, ActorHolder aggregation)
        {
            // Named poi and built inactive under the buildings parent, like the buildings it wakes
            // together with.
            GameObject root = Inactive("poi", parent);
            // The root is moved before its children are created. Child keeps a new child at the
            // world origin, so children under a moved root need explicit local positions.
            root.transform.position = at;
            root.AddComponent<BoxCollider>();
            root.AddComponent<ActorHolder>();
            root.AddComponent<Selection>();
            // The outline is disabled, as on the buildings.
            Child<EPOOutline.Outlinable>(root.transform, "Outline").enabled = false;
            ActorSideDataPOI data = root.AddComponent<ActorSideDataPOI>();
            ActorBuilding building = root.AddComponent<ActorBuilding>();
            PlayerLoop.SetField(building, "autoOwner", 1);
            PlayerLoop.SetField(building, "buildingSceneID", sceneID);
            // The defensive point always runs its own defensive loop, unlike the buildings, whose
            // loop comes from BuildingLoops.
            PlayerLoop.SetField(building, "behaviour", new ActorBuilding.BuildingBehaviour { type = ActorBuilding.BuildingBehaviour.Type.OwnBehaviour, behaviourParam = BehaviourType.DefensivePointLoop });
            POINest nest = Child<POINest>(root.transform, "Nest");
            // Reset to zero because the nest was created at the world origin and so sat at -at
            // relative to the root.
            nest.transform.localPosition = Vector3.zero;
            HolderSlot[] places = new HolderSlot[slots];
            // Defender places lie 2 m apart along x. With four slots they sit at 0, 2, 4 and 6,
            // each a worker and defender place for one person.
            for (int i = 0; i < slots; i++)
            {
                places[i] = Child<HolderSlot>(nest.transform, "Slot" + i);
                places[i].transform.localPosition = new Vector3(2f * i, 0f, 0f);
                PlayerLoop.SetField(places[i], "type", SlotType.Worker | SlotType.DefenderSlot);
                PlayerLoop.SetField(places[i], "maxCap", 1);
                PlayerLoop.SetField(places[i], "enterDistance", 1f);
            }
            // The nest's rooms take the building id poi, and its only focus camera is tier 1.
            PlayerLoop.SetField(nest, "buildingID", "poi");
            PlayerLoop.SetField(nest, "slots", places);
            Child<CutsceneCamera>(nest.transform, "CameraFocus_T1");
            PlayerLoop.SetField(building, "mainRoom", nest);
            PlayerLoop.SetField(data, "nests", new System.Collections.Generic.List<POINest> { nest });
            PlayerLoop.SetField(data, "adjacentPOIs", new System.Collections.Generic.List<ActorSideDataPOI>());
            PlayerLoop.SetField(data, "fitToTerrainParents", new Transform[0]);
            PlayerLoop.SetField(data, "ownerElements", new GameObject[0]);
            // The holder where the defenders' wounded are collected, passed in by the caller.
            PlayerLoop.SetField(data, "woundedAggregationPoint", aggregation);
            // The door is created after the root has been moved and gets an explicit local
            // position, so it sits 3 m in front of the poi.
            Door(root.transform);
            return building;
        }

        // The level's terrain with its collider on the "Terrain" layer, 600 m across under the level: its ground at y 0 is
        // half its 20 m height, so a shell's crater can go below it.
        public static TerrainManager BuildTerrain()
        {
            // Stays inactive until the height data, collider and deformation settings are in
            // place.
            GameObject go = Inactive("Terrain");
            // Put on the Terrain layer, so anything that tests that layer hits this collider.
            go.layer = LayerMask.NameToLayer("Terrain");
            // Offset by half the size, so the 600 m square reaches from -300 to 300 on x and z.
            go.transform.position = new Vector3(-300f, -10f, -300f);
            Terrain terrain = go.AddComponent<Terrain>();
            // 257 is 2 to the 8th power plus one, a heightmap resolution Unity accepts.
            terrain.terrainData = new TerrainData { heightmapResolution = 257, size = new Vector3(600f, 20f, 600f) };
            // The array is indexed row first, z then x, the order SetHeights reads.
            float[,] ground = new float[257, 257];
            for (int z = 0; z < 257; z++)
            {
                for (int x = 0; x < 257; x++)
                {
                    // A flat height of 0.5 on the 20 m scale gives a surface at -10 + 0.5 × 20 =
                    // 0.
                    ground[z, x] = 0.5f;
                }
            }
            terrain.terrainData.SetHeights(0, 0, ground);
            // The collider shares the same TerrainData, so any height change is seen by physics as
            // well.
            go.AddComponent<TerrainCollider>().terrainData = terrain.terrainData;
            TerrainManager manager = go.AddComponent<TerrainManager>();
            // Each deformation is 8 by 8 and follows a curve that runs linearly from -0.1 at 0 to
            // 0 at 1.
            manager.deformationWidth = 8;
            manager.deformationHeight = 8;
            manager.DeformationCurve = AnimationCurve.Linear(0f, -0.1f, 1f, 0f);
            go.SetActive(true);
            return manager;
        }

        // The day time controller with its sky and fog volumes, seasons and the weather kinds of the level.
        public static void BuildDayTime()
        {
            // The controller object carries the directional light and the volume of the sky
            // profile.
            GameObject time = Inactive("DayTimeController");
            time.AddComponent<Light>();
            // HDRP lights need HDAdditionalLightData next to the Light.
            time.AddComponent<HDAdditionalLightData>();
            VolumeProfile sky = ScriptableObject.CreateInstance<VolumeProfile>();
            // One profile with the DayTime and FogOfWar volume components, shared by the
            // controller's volume and by SkyFog.
            sky.Add<DayTime>();
            sky.Add<global::FogOfWar>();
            time.AddComponent<Volume>().sharedProfile = sky;
            DayTimeController dayTime = time.AddComponent<DayTimeController>();
            // SkyFog is a separate active object that uses the same profile as the controller's
            // volume.
            Volume skyFog = new GameObject("SkyFog").AddComponent<Volume>();
            skyFog.sharedProfile = sky;
            PlayerLoop.SetField(dayTime, "skyFogVolume", skyFog);
            // Every serialized reference still empty on the day time, seasons and weather
            // controllers gets a child holder, so no reference stays null.
            FillSceneHolders(dayTime);
            FillSceneHolders(time.AddComponent<SeasonsController>());
            WeatherController weather = time.AddComponent<WeatherController>();
            FillSceneHolders(weather);
            // WeatherType is a nested type that is not public, so its array and entries are built
            // through reflection.
            Type weatherType = typeof(WeatherController).GetNestedType("WeatherType", BindingFlags.NonPublic);
            string[] weathers = { "Sunny", "Cloudy", "Rain", "Fog", "Snow" };
            // A typed array is needed because the field expects WeatherType[], not object[].
            Array weatherIDs = Array.CreateInstance(weatherType, weathers.Length);
            for (int i = 0; i < weathers.Length; i++)
            {
                object entry = Activator.CreateInstance(weatherType);
                weatherType.GetField("name").SetValue(entry, weathers[i]);
                // The tsv name is the lowercase weather name, so Rain becomes rain.
                weatherType.GetField("tsvName").SetValue(entry, weathers[i].ToLowerInvariant());
                weatherIDs.SetValue(entry, i);
            }
            // Five weather kinds, with the duration bounds and check interval set as plain
            // numbers.
            PlayerLoop.SetField(weather, "weatherIDs", weatherIDs);
            PlayerLoop.SetField(weather, "minDuration", 120);
            PlayerLoop.SetField(weather, "maxDuration", 360);
            PlayerLoop.SetField(weather, "checkInterval", 60);
            // All three controllers wake together once their holders and weather list are set.
            time.SetActive(true);
        }

        // The level's train controller with its home and front tracks and its locomotive and wagon pools, unloading at "station"
        // (the scene holds the station's holder, set before the level enables its buildings), their goods going to "deposit".
        public static TrainController Trains(ActorBuilding station, ActorBuilding deposit)
        {
            // One prefab each for the locomotive and the wagon, both registered under the pool
            // names the controller reads below.
            foreach (string pool in new[] { "TRN_Locomotive", "TRN_Wagon" })
            {
                GameObject prefab = new GameObject(pool);
                prefab.SetActive(false);
                // Attachment is created first, so it is child 0, the one GetChild(0) returns
                // below.
                new GameObject("Attachment").transform.SetParent(prefab.transform);
                prefab.AddComponent<ActorHolder>();
                // Four special cargo places per cart, which are not patient or worker places.
                for (int i = 0; i < 4; i++)
                {
                    GameObject slot = new GameObject("CargoSlot" + i);
                    slot.transform.SetParent(prefab.transform);
                    PlayerLoop.SetField(slot.AddComponent<HolderSlot>(), "type", SlotType.Special);
                }
                TrainCart cart = prefab.AddComponent<TrainCart>();
                PlayerLoop.SetField(cart, "previousCartAttachment", prefab.transform.GetChild(0));
                // The wagon count is the range 2 to 2, so exactly two wagons.
                PlayerLoop.SetField(cart, "wagonsCount", new Vector2Int(2, 2));
                ObjectPool.RegisterPrefab(pool, prefab);
            }
            // The controller stays inactive until its tracks, pools, holders and speeds are set.
            GameObject go = new GameObject("TrainController");
            go.SetActive(false);
            TrainController trains = go.AddComponent<TrainController>();
            // The home track runs along z 0 and the front track along z 30. Each is a straight 600
            // m line with its rest point at x 0.
            PlayerLoop.SetField(trains, "tracksHome", Tracks("Home", 0f));
            PlayerLoop.SetField(trains, "tracksFront", Tracks("Front", 30f));
            // Personnel trains and resource trains use the same locomotive pool, and the same
            // wagon pool below.
            foreach (string field in new[] { "personnelLocomotivePool", "resourceLocomotivePool" })
                PlayerLoop.SetField(trains, field, "TRN_Locomotive");
            foreach (string field in new[] { "personnelWagonPool", "resourceWagonPool" })
                PlayerLoop.SetField(trains, field, "TRN_Wagon");
            PlayerLoop.SetField(trains, "resourcesDeposit", deposit);
            // Wounded and personnel both unload into the station's holder.
            PlayerLoop.SetField(trains, "woundedHolder", station.GetComponent<ActorHolder>());
            PlayerLoop.SetField(trains, "personelHolder", station.GetComponent<ActorHolder>());
            // Top speed 20, with acceleration and deceleration of 5 each.
            PlayerLoop.SetField(trains, "trainMaxSpeed", 20f);
            PlayerLoop.SetField(trains, "trainAcceleration", 5f);
            PlayerLoop.SetField(trains, "trainDecceleration", 5f);
            go.SetActive(true);
            return trains;
        }

        // A track of the scene: a straight spline through the station and the point where trains rest.
        private static TrainController.TrainTracks Tracks(string name, float z)
        {
            // One spline part from x -300 to 300 at the given z. Its inner points lie at x -100
            // and 100 on the same line, so the track is straight.
            GameObject splineGo = new GameObject("Tracks" + name);
            BezierSpline4Point spline = splineGo.AddComponent<BezierSpline4Point>();
            BezierSpline4Point.BezierPart part = new BezierSpline4Point.BezierPart
            {
                start = new Vector4(-300f, 0f, z, 0f), startTangent = new Vector3(-100f, 0f, z),
                endTangent = new Vector3(100f, 0f, z), end = new Vector4(300f, 0f, z, 0f),
            };
            PlayerLoop.SetField(spline, "parts", new[] { part });
            // The rest point is a bare transform at x 0 on the track, not parented to the spline.
            GameObject rest = new GameObject("Rest" + name);
            rest.transform.position = new Vector3(0f, 0f, z);
            return new TrainController.TrainTracks { spline = spline, restPoint = rest.transform };
        }

        // A player's house volume: the area of the level its people work in.
        private static BoxCollider HouseVolume(string name)
        {
            BoxCollider volume = new GameObject(name).AddComponent<BoxCollider>();
            // A 400 by 50 by 400 box around the origin, where the human player's people work.
            volume.size = new Vector3(400f, 50f, 400f);
            return volume;
        }

        // A straight road spline of the scene.
        public static BezierSpline4Point Road(string name, Vector3 from, Vector3 to)
        {
            // The road object is inactive while its spline is given its part, and is activated at
            // the end.
            GameObject road = Inactive(name);
            BezierSpline4Point spline = road.AddComponent<BezierSpline4Point>();
            // Inner points at 30% and 70% between the two ends keep the curve a straight line. For
            // example, -80, -200 to -80, 10 has its inner points at z -137 and -53.
            PlayerLoop.SetField(spline, "parts", new[] { new BezierSpline4Point.BezierPart
            {
                start = new Vector4(from.x, from.y, from.z, 0f), startTangent = Vector3.Lerp(from, to, 0.3f),
                endTangent = Vector3.Lerp(from, to, 0.7f), end = new Vector4(to.x, to.y, to.z, 0f)
            } });
            road.SetActive(true);
            return spline;
        }

        // A holder's door: its entry point in front of the holder.
        private static void Door(Transform parent)
        {
            // Each call adds a new Door child, so a holder has one door for every call.
            HolderDoor door = Child<HolderDoor>(parent, "Door");
            // 3 m along local -z, in front of the holder.
            door.transform.localPosition = new Vector3(0f, 0f, -3f);
            // The door is its own entry point. Its area is 3 by 3.
            PlayerLoop.SetField(door, "entryPoint", door.transform);
            PlayerLoop.SetField(door, "areaSize", new Vector2(3f, 3f));
        }

        // A room's slots as its prefab holds them, a slot a place with the job it takes (the data's tier 1 counts; a medic team
        // takes two places): the patients', the dead's, the staff's and the builders' places; the surgical ward's doctor place is linked to its
        // operating bed, the admission tent has its overflow area outside, a village spot takes any number of civilians.
        private static HolderSlot[] RoomSlots(Transform room, string id)
        {
            // Slots are created in call order and numbered by their position in this list, slot0,
            // slot1 and so on.
            System.Collections.Generic.List<HolderSlot> slots = new System.Collections.Generic.List<HolderSlot>();
            // Makes count slots of one type and job and returns the last one made. With a count of
            // 0 it returns null.
            Func<SlotType, string, int, HolderSlot> add = (type, job, count) =>
            {
                HolderSlot slot = null;
                for (int i = 0; i < count; i++)
                {
                    // Each slot is placed one metre further along x, 2 m in front of the room. For
                    // example, slot6 sits at (6, 0, 2).
                    slot = Child<HolderSlot>(room, "slot" + slots.Count);
                    slot.transform.localPosition = new Vector3(slots.Count, 0f, 2f);
                    PlayerLoop.SetField(slot, "type", type);
                    PlayerLoop.SetField(slot, "job", job);
                    slots.Add(slot);
                }
                return slot;
            };
            // Each room gets its own places from this switch. Every room then gets one builder
            // place as well.
            switch (id)
            {
                case "admission_tent":
                    // The admission tent: patients slot0 to slot5, medics slot6 to slot9, nurses
                    // slot10 and slot11, the overflow as slot12, the dead as slot13, and the
                    // builders' place as slot14.
                    add(SlotType.Patient, "", 6);
                    add(SlotType.Worker, "medic", 4);
                    add(SlotType.Worker, "nurse", 2);
                    HolderSlot overflow = add(SlotType.HolderCapacityOverflow, "", 1);
                    // The overflow place is moved outside the tent and holds any number of
                    // patients.
                    overflow.transform.localPosition = new Vector3(4f, 0f, -6f);
                    PlayerLoop.SetField(overflow, "isOutside", true);
                    PlayerLoop.SetField(overflow, "maxCap", -1);
                    // the tent's place for the bodies of those who die there, out of the patients' line
                    PlayerLoop.SetField(add(SlotType.Dead, "", 1), "isNotUsableByHolder", true);
                    break;
                case "hospital_surgical_ward":
                    // Arguments are evaluated left to right, so the doctor becomes slot0, the
                    // operating bed slot1, and the doctor's place is then linked to the bed.
                    PlayerLoop.SetField(add(SlotType.Worker, "doctor", 1), "linkedSlot", add(SlotType.Patient | SlotType.Special, "", 1));
                    add(SlotType.Worker, "nurse", 2);
                    add(SlotType.Patient, "", 2);
                    break;
                case "cemetery":
                    add(SlotType.Dead, "", 8);
                    add(SlotType.Worker, "medic", 2);
                    break;
                case "train_station":
                    add(SlotType.Patient, "", 4);
                    add(SlotType.Worker, "medic", 4);
                    break;
                case "staff_lodging":
                    add(SlotType.Worker, "doctor", 2);
                    add(SlotType.Worker, "nurse", 4);
                    add(SlotType.Worker, "medic", 4);
                    add(SlotType.Worker, "engineer", 4);
                    break;
                case "rehab_tent":
                    add(SlotType.Patient, "", 6);
                    add(SlotType.Worker, "nurse", 2);
                    break;
                case "barracks":
                case "includingPlace":
                case "soldiers_camp":
                    // The barracks get 10 soldier places, while the front's including place and
                    // the soldiers' camp get 4 each.
                    add(SlotType.Worker, "soldier", id == "barracks" ? 10 : 4);
                    break;
                case "scout_tent":
                    add(SlotType.Worker, "scout", 4);
                    break;
                case "emergency_waiting_place":
                    add(SlotType.Patient, "", 4);
                    break;
                case "ccs_trench_1":
                    // The trench collection point's four places are patient places flagged for
                    // aftermath.
                    add(SlotType.Patient | SlotType.Aftermath, "", 4);
                    break;
                case "civilian_house":
                case "meeting_spot":
                    // One idle place with an unlimited count.
                    PlayerLoop.SetField(add(SlotType.Idle, "", 1), "maxCap", -1);
                    break;
                default:
                    // Field kitchen and warehouse get 2 engineer places, while pharmacy,
                    // engineering depot and any id not listed above get 4.
                    add(SlotType.Worker, "engineer", id == "field_kitchen" || id == "warehouse" ? 2 : 4);
                    break;
            }
            // the builders' place, open from the unbuilt tier on
            PlayerLoop.SetField(add(SlotType.Repair, "", 1), "requiredTier", -1);
            // The room's fields take the slots as an array in creation order.
            return slots.ToArray();
        }

        // A train's locomotive or wagon: its holder with the cargo places and the attachment the next cart hangs on.
        private static GameObject TrainPrefab(string name)
        {
            // The cart stays inactive as a pooled prefab. The attachment the next cart hangs on is
            // an explicit child.
            GameObject go = Inactive(name);
            Transform attachment = new GameObject("Attachment").transform;
            attachment.SetParent(go.transform);
            go.AddComponent<ActorHolder>();
            for (int i = 0; i < 4; i++)
            {
                // Four special cargo places.
                PlayerLoop.SetField(Child<HolderSlot>(go.transform, "CargoSlot" + i), "type", SlotType.Special);
            }
            TrainCart cart = go.AddComponent<TrainCart>();
            // Two wagons per train, as in Trains.
            PlayerLoop.SetField(cart, "previousCartAttachment", attachment);
            PlayerLoop.SetField(cart, "wagonsCount", new Vector2Int(2, 2));
            return go;
        }

        // A unit prefab: its agent, collider and pool marker, its side data (a medic team's stretcher with its helper and
        // carried slots, a worker's data), the human actor and its model.
        public static GameObject UnitPrefab(string name)
        {
            // Built inactive, so nothing on the unit wakes until the pool creates an instance.
            GameObject go = Inactive(name);
            // Every unit walks by NavMeshAgent and can be selected and outlined.
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<PoolableObject>();
            go.AddComponent<Selection>();
            go.AddComponent<UnitOutline>().outlinable = go.AddComponent<EPOOutline.Outlinable>();
            // Branches are checked in order. Medic comes first, then Scout; then any name
            // containing Soldier, which includes EnemySoldier_A and EnemySoldier_B. Doctors,
            // nurses and engineers get worker data, and civilians get no side data.
            bool medic = name.StartsWith("Medic");
            if (medic)
            {
                // A medic team holds the patient it carries, so it gets a holder of its own.
                go.AddComponent<ActorSideDataMedicTeam>();
                go.AddComponent<ActorHolder>();
            }
            else if (name.StartsWith("Scout"))
            {
                go.AddComponent<ActorSideDataScout>();
            }
            else if (name.Contains("Soldier"))
            {
                // A soldier's rifle: where he holds it standing, running and shooting.
                go.AddComponent<Melravex.Graphic.LineOfFire>();
                // The weapon name Rifle matches the pool the rifle prefab is registered under.
                ActorSideDataWeapon weapon = go.AddComponent<ActorSideDataWeapon>();
                PlayerLoop.SetField(weapon, "weaponName", "Rifle");
                // Three hand positions, each a bare child transform at the unit's origin.
                foreach (string holder in new[] { "shootingWeaponHolder", "standingWeaponHolder", "runningWeaponHolder" })
                {
                    Transform hand = new GameObject(holder).transform;
                    hand.SetParent(go.transform);
                    PlayerLoop.SetField(weapon, holder, hand);
                }
            }
            else if (!name.StartsWith("Civilian"))
            {
                go.AddComponent<ActorSideDataWorker>();
            }
            // The human actor comes after the side data and before the model and carrier.
            go.AddComponent<ActorHuman>();
            // The model is an Animator child named Model, and the carrier uses it as both the
            // model and its hands pivot.
            Transform model = Child<Animator>(go.transform, "Model").transform;
            if (medic)
            {
                // The helper walks 1.5 m behind the medic, and the carried patient is halfway
                // between them at -0.75.
                HolderSlot helper = Child<HolderSlot>(go.transform, "HelperSlot");
                helper.transform.localPosition = new Vector3(0f, 0f, -1.5f);
                PlayerLoop.SetField(helper, "type", SlotType.Worker);
                PlayerLoop.SetField(helper, "isOutside", true);
                HolderSlot carried = Child<HolderSlot>(go.transform, "CarriedSlot");
                carried.transform.localPosition = new Vector3(0f, 0f, -0.75f);
                PlayerLoop.SetField(carried, "type", SlotType.Patient);
                PlayerLoop.SetField(carried, "isOutside", true);
                // The carrier is added after ActorHuman and the model, using the two slots made
                // just above.
                ActorHumanCarrier carrier = go.AddComponent<ActorHumanCarrier>();
                PlayerLoop.SetField(carrier, "helperSlot", helper);
                PlayerLoop.SetField(carrier, "carriedSlot", carried);
                PlayerLoop.SetField(carrier, "actorModel", model);
                PlayerLoop.SetField(carrier, "modelHandsPivot", model);
                PlayerLoop.SetField(carrier, "helperHandsPivot", helper.transform);
                Transform stretcher = new GameObject("Stretcher").transform;
                stretcher.SetParent(go.transform);
                Transform tip = new GameObject("StretcherTip").transform;
                tip.SetParent(stretcher);
                // The stretcher's tip is 1.5 m ahead of its base.
                tip.localPosition = new Vector3(0f, 0f, 1.5f);
                PlayerLoop.SetField(carrier, "holdBaseModel", stretcher);
                PlayerLoop.SetField(carrier, "holdBaseModelTip", tip);
            }
            return go;
        }

        // The ambulance prefab: a vehicle holding its driver and two stretchers, with a door at the back.
        public static GameObject AmbulancePrefab()
        {
            // Built inactive and pooled under Ambulance, with a NavMeshAgent and a holder for its
            // seats.
            GameObject go = Inactive("Ambulance");
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<PoolableObject>();
            go.AddComponent<ActorHolder>();
            // Three seats: Seat0 for a worker, Seat1 and Seat2 for patients.
            SlotType[] types = { SlotType.Worker, SlotType.Patient, SlotType.Patient };
            for (int i = 0; i < types.Length; i++)
            {
                // Child names each seat Seat plus its index, which is how Seat0 is found again
                // below.
                PlayerLoop.SetField(Child<HolderSlot>(go.transform, "Seat" + i), "type", types[i]);
            }
            // The driver's seat is the engineer's, so it is no place for the wounded.
            PlayerLoop.SetField(go.transform.Find("Seat0").GetComponent<HolderSlot>(), "job", "engineer");
            // The door is at local -z, 3 m behind the vehicle's origin.
            Door(go.transform);
            ActorVehicle vehicle = go.AddComponent<ActorVehicle>();
            Transform model = new GameObject("Model").transform;
            // false keeps the model at the vehicle's local origin instead of holding its world
            // position.
            model.SetParent(go.transform, false);
            PlayerLoop.SetField(vehicle, "model", model);
            // One FMOD emitter child each for starting, stopping and the running loop.
            foreach (string sound in new[] { "engineStart", "engineStop", "engineLoop" })
            {
                PlayerLoop.SetField(vehicle, sound, Child<FMODUnity.StudioEventEmitter>(go.transform, sound));
            }
            return go;
        }

        // The render holders a scene object points at (lights, volumes, particles, probes): one child object each.
        public static void FillSceneHolders(Component component)
        {
            // Walks from the concrete type up through its bases and stops before MonoBehaviour, so
            // inherited serialized fields are filled as well.
            for (Type type = component.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                // DeclaredOnly means each field is seen once, on the class that declares it.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Skips a field that already holds a Unity object, and a private field without
                    // SerializeField, since the scene file would not set either.
                    if (field.GetValue(component) as UnityEngine.Object != null || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)))
                    {
                        continue;
                    }
                    // A child named after the field is made for every candidate and then destroyed
                    // if the field cannot take it.
                    GameObject holder = new GameObject(field.Name);
                    holder.transform.SetParent(component.transform);
                    if (field.FieldType == typeof(GameObject))
                    {
                        field.SetValue(component, holder);
                    }
                    else if (field.FieldType == typeof(Transform))
                    {
                        field.SetValue(component, holder.transform);
                    }
                    else if (typeof(Component).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract)
                    {
                        // An HDRP light gets its additional data first, so it is in place when the
                        // Light is added.
                        if (field.FieldType == typeof(Light))
                        {
                            holder.AddComponent<HDAdditionalLightData>();
                        }
                        // Only concrete Component types are added. Abstract component fields fall
                        // through to the branch that destroys the holder.
                        Component held = holder.AddComponent(field.FieldType);
                        field.SetValue(component, held);
                        // Recurses only into MonoBehaviours from the same assembly as the
                        // component, so the game's own nested controllers get their holders too,
                        // while library components do not.
                        if (held is MonoBehaviour && held.GetType().Assembly == component.GetType().Assembly)
                        {
                            FillSceneHolders(held);
                        }
                    }
                    else
                    {
                        // Fields of any other type, such as arrays, value types or assets, get no
                        // holder.
                        UnityEngine.Object.DestroyImmediate(holder);
                    }
                }
            }
        }

        // The credits view (a prefab the menu and the chapter report hold): its scrolling content under a viewport.
        private static HUDCredits Credits(Transform parent)
        {
            // Built inactive under the given parent and shown later as a sub-view of its owner.
            GameObject creditsGo = Inactive("Credits", parent);
            HUDCredits credits = creditsGo.AddComponent<HUDCredits>();
            RectTransform viewPort = Child<RectTransform>(creditsGo.transform, "ViewPort");
            // The content is 2000 high inside a 1080-high viewport, so 920 of it lies beyond the
            // view and scrolls into it.
            viewPort.sizeDelta = new Vector2(1920f, 1080f);
            RectTransform content = Child<RectTransform>(viewPort, "Content");
            // The content's vertical layout stacks its entries from the top.
            content.sizeDelta = new Vector2(1920f, 2000f);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            PlayerLoop.SetField(credits, "viewPort", viewPort);
            PlayerLoop.SetField(credits, "content", content);
            PlayerLoop.SetField(credits, "canvasGroup", creditsGo.AddComponent<CanvasGroup>());
            // Speed and maximum speed are set on the fields under their own names, with an empty
            // credits config.
            PlayerLoop.SetField(credits, "sctrollSpeed", 500f);
            PlayerLoop.SetField(credits, "maxSpeed", 4f);
            PlayerLoop.SetField(credits, "creditsConfig", ScriptableObject.CreateInstance<CreditsConfig>());
            return credits;
        }

        // The scene a chapter's graph ends on: the HQ report with the chapter's counters, its stamp, the next-chapter
        // button (the sequence that loads the chapter the graph set to load) and the credits after the last chapter.
        public static void BuildReportScene()
        {
            // The report canvas is initialized the same way as the menu. Its view opens after its
            // first frame, once the HUD is ready.
            GameObject root = Inactive("ReportCanvas");
            root.AddComponent<HUDInitializer>();
            GameObject reportGo = Inactive("HQReport", root.transform);
            // The end report is added first, so the HQ report finds it on the same object.
            EndRaport raport = EndReport(reportGo);
            // The next chapter comes from the NextChapter sequence. Main reads the title before
            // triggering the report's action.
            HUDHQReport report = reportGo.AddComponent<HUDHQReport>();
            HUDCredits credits = Credits(reportGo.transform);
            PlayerLoop.SetField(report, "endRaport", raport);
            PlayerLoop.SetField(report, "nextLevelSequence", Resources.Load<ScriptableParentNode>("Sequences/NextChapter"));
            PlayerLoop.SetField(report, "nextLevelButton", Child<Button>(reportGo.transform, "NextChapter").gameObject);
            PlayerLoop.SetField(report, "chapterTitle", Child<TextMeshProUGUI>(reportGo.transform, "ChapterTitle"));
            PlayerLoop.SetField(report, "stamp", Child<TextMeshProUGUI>(reportGo.transform, "Stamp"));
            PlayerLoop.SetField(report, "credits", credits);
            // Credits are the report's only sub-view.
            PlayerLoop.SetField(report, "subViews", new HUDView[] { credits });
            root.SetActive(true);
            // As in the menu, the opener activates the report on its first Update, after the root
            // has woken.
            root.AddComponent<MenuOpener>().View = report;
        }

        // The end report of the chapter report and game-over views: the player's name and the saved, dead and civilian counters.
        private static EndRaport EndReport(GameObject view)
        {
            // Each counter is a text child with its own name. The player's name is a legacy Text,
            // and the counters are TextMeshPro.
            EndRaport raport = view.AddComponent<EndRaport>();
            PlayerLoop.SetField(raport, "playerName", Child<Text>(view.transform, "PlayerName"));
            PlayerLoop.SetField(raport, "patientSaved", Child<TextMeshProUGUI>(view.transform, "Saved"));
            PlayerLoop.SetField(raport, "patientDied", Child<TextMeshProUGUI>(view.transform, "Died"));
            PlayerLoop.SetField(raport, "civilians", Child<TextMeshProUGUI>(view.transform, "Civilians"));
            return raport;
        }

        // The game-over scene: its view with the reason and the end report under one initialized HUD.
        public static void BuildGameOverScene()
        {
            // Unlike the menu and report canvases, this one gets no opener, so the view is
            // activated by the game itself.
            GameObject root = Inactive("GameOverCanvas");
            root.AddComponent<HUDInitializer>();
            // The view is active on its own but sits under the inactive root, so it wakes with the
            // root.
            GameObject view = new GameObject("GameOver");
            view.transform.SetParent(root.transform);
            // The end report goes on the view before GameOver, which receives it.
            EndRaport raport = EndReport(view);
            GameOver gameOver = view.AddComponent<GameOver>();
            PlayerLoop.SetField(gameOver, "endRaport", raport);
            PlayerLoop.SetField(gameOver, "gameOverReason", Child<TextMeshProUGUI>(view.transform, "Reason"));
            // Activating the root wakes the initializer, the end report and the game-over view
            // together.
            root.SetActive(true);
        }

        /// <summary>
        /// Creates a named child and adds T to it. With T = RectTransform, the new transform
        /// replaces the default one.
        /// </summary>
        public static T Child<T>(Transform parent, string name) where T : Component
        {
            GameObject go = new GameObject(name);
            // SetParent keeps the world position, so the child stays at the world origin. Under a
            // parent that has already moved, the child needs its local position set afterwards.
            go.transform.SetParent(parent);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The object survives later scene loads and is not destroyed when the scene that created
        /// it unloads.
        /// </summary>
        private static void DontDestroy(GameObject go)
        {
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Gives a named object that starts inactive, optionally under a parent. Components added
        /// to it get Awake only when it, and every parent above it, are active.
        /// </summary>
        public static GameObject Inactive(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            // Deactivated straight away, before any component is added, so no component wakes
            // before its fields are set.
            go.SetActive(false);
            if (parent != null)
            {
                go.transform.SetParent(parent);
            }
            return go;
        }
    }
}
