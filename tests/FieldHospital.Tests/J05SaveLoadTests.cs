/*
 * Tests saving and loading a running level: time, resources, metadata, actors and their orders,
 * level graph threads, building rooms and slots, the save/load slot screen, broken or unowned
 * saves, and the end of Chapter_1 carrying its staff into Chapter_2. J05Level holds the setup the
 * tests share: a per-process data folder chosen when the assembly loads, Fill to give a
 * component's empty serialized fields default objects, builders for the save/load view, Graph to
 * register level graphs, RunWhile to run frames while a condition holds, and Start to load the
 * level scene through SceneLoader. Each test deletes the save directory in its constructor and
 * resets the engine there and in Dispose; a load only finishes over later frames, so tests run
 * frames while GameSave.LoadPending is true.
 */
using System;
using System.IO;
using System.Linq;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // Shared setup for J05/J06: the host's level scene, started as the game starts it.
    public static class J05Level
    {
        // Saves and prefs of a test run go to a folder of its own, set before anything reads Application.persistentDataPath.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            // Named by process id so separate test processes keep separate saves; a module
            // initializer runs before any other code of this assembly, so the variable is set
            // before the host can read it.
            string folder = Path.Combine(Path.GetTempPath(), "FieldHospital-tests-" + Environment.ProcessId);
            Environment.SetEnvironmentVariable("FH_PERSISTENT_DATA_PATH", folder);
            // At process exit the folder and every save and pref in it are deleted.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            };
        }

        // What the scene file references: every empty serialized object field gets an object of its type under the component.
        public static void Fill(Component component, bool baseTypes = true)
        {
            // Walks from the component's own type up through its base types, stopping before
            // MonoBehaviour or Component; with baseTypes false the condition fails at the first
            // base type, so only the component's own fields are filled.
            for (Type type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component) && (baseTypes || type == component.GetType()); type = type.BaseType)
            {
                // DeclaredOnly makes each level of the walk see just its own fields, so no field
                // is visited twice.
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Skips fields Unity would not serialize (non-public without SerializeField)
                    // and fields already holding a value; a destroyed UnityEngine.Object compares
                    // equal to null under Unity's operator, so it counts as empty and is filled.
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) || field.GetValue(component) != null && !(field.GetValue(component) is UnityEngine.Object o && o == null))
                    {
                        continue;
                    }
                    // A linear curve from (0,0) to (1,1).
                    if (field.FieldType == typeof(AnimationCurve))
                    {
                        field.SetValue(component, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                    }
                    else if (field.FieldType.IsArray)
                    {
                        // An array becomes a zero-length array of its element type, so a Button[]
                        // field reads as empty, not null.
                        field.SetValue(component, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                    }
                    else if (field.FieldType == typeof(Gradient))
                    {
                        field.SetValue(component, new Gradient());
                    }
                    else if (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(field.FieldType) && (!field.FieldType.IsAbstract || field.FieldType == typeof(TMPro.TMP_Text)))
                    {
                        // The child is named after the field, so a field called saveInfo gets a
                        // child "saveInfo".
                        GameObject child = new GameObject(field.Name);
                        child.transform.SetParent(component.transform);
                        field.SetValue(component, field.FieldType == typeof(GameObject) ? child : field.FieldType == typeof(Transform) ? child.transform : (object)child.AddComponent(field.FieldType == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : field.FieldType));
                    }
                }
            }
        }

        // The save/load screen as its prefab holds it, hidden under a HUD root with its initializer, then opened.
        public static HUDSaveLoad BuildSaveLoadView(bool loading)
        {
            // The root stays inactive while the view is built, so the initializer and the view
            // wake only once the view is wired.
            GameObject root = new GameObject("HUD");
            root.SetActive(false);
            root.AddComponent<HUDInitializer>();
            HUDSaveLoad hud = SaveLoadView(root.transform);
            root.SetActive(true);
            // Two frames let the HUD start up before the view is opened.
            PlayerLoop.Run(2);
            // Set before Activate, since it chooses whether the opened screen loads or saves.
            hud.IsLoading = loading;
            hud.Activate();
            PlayerLoop.Run(3);
            return hud;
        }

        // The save/load screen's prefab: a slot prefab with its two texts and the scroll view the slots go into.
        public static HUDSaveLoad SaveLoadView(Transform parent)
        {
            // The slot prefab is kept inactive, and DontDestroyOnLoad keeps it through scene
            // loads, which the load tests cause.
            GameObject slotPrefab = new GameObject("SaveSlot");
            slotPrefab.SetActive(false);
            slotPrefab.AddComponent<RectTransform>();
            slotPrefab.AddComponent<UnityEngine.UI.Button>();
            // The button's own fields only; the slot element on the next lines gets its base
            // types' fields filled too.
            Fill(slotPrefab.AddComponent<HUDButton>(), false);
            HUDSaveLoadScrollElement slot = slotPrefab.AddComponent<HUDSaveLoadScrollElement>();
            Fill(slot);
            UnityEngine.Object.DontDestroyOnLoad(slotPrefab);

            GameObject view = new GameObject("HUDSaveLoad");
            view.SetActive(false);
            view.transform.SetParent(parent);
            view.AddComponent<RectTransform>();
            GameObject scroll = new GameObject("Slots");
            scroll.AddComponent<RectTransform>();
            scroll.transform.SetParent(view.transform);
            GameObject content = new GameObject("Content");
            content.transform.SetParent(scroll.transform);
            content.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            // The scroll rect scrolls the Content child, whose vertical layout stacks the slots.
            scroll.AddComponent<UnityEngine.UI.ScrollRect>().content = content.AddComponent<RectTransform>();
            HUDScrollView slots = scroll.AddComponent<HUDScrollView>();
            Fill(slots, false);
            HUDSaveLoad hud = view.AddComponent<HUDSaveLoad>();
            PlayerLoop.SetField(hud, "saveLoadPrefab", slotPrefab);
            PlayerLoop.SetField(hud, "slotsParent", slots);
            // With this on, loading a slot asks for confirmation first, as the slot screen test
            // checks.
            PlayerLoop.SetField(hud, "loadConfirmation", true);
            // Called after the explicit fields are set; Fill skips fields that already have a
            // value, so these keep theirs.
            Fill(hud, false);
            return hud;
        }

        // A level graph as the game ships it in Resources/Levels.
        public static ScriptableParentNode Graph(string name, string json)
        {
            ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
            // Single quotes become double quotes so graphs can be written inside C# strings
            // without escaping; every single quote in the text is turned, values included.
            JsonUtility.FromJsonOverwrite(json.Replace('\'', '"'), graph);
            graph.name = name;
            // Registered under Levels/ plus the name, so a level or graph node asking for that
            // name gets this graph.
            PlayerLoop.RegisterAsset("Levels/" + name, graph);
            return graph;
        }

        /// <summary>
        /// Checks the condition before each frame and stops at maxFrames (600 by default) without
        /// throwing, so the caller's asserts report a load that never finished.
        /// </summary>
        public static void RunWhile(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && condition(); i++)
            {
                PlayerLoop.Frame();
            }
        }

        public static void Start(string levelName = "Chapter_1")
        {
            // The game's save worker is assigned before the level loads, so saving and loading
            // work during the test.
            Singleton<GameSave>.Instance.AssignWorker(new FHGameSaveWorker());
            PlayerLoop.RegisterScene("Level", Program.BuildLevelScene);
            // The level name goes into TempData before the load, where the level scene reads which
            // level to start.
            TempData.SetString("LevelToLoad", levelName);
            SceneLoader.LoadScene("Level");
            PlayerLoop.Run(5);
        }
    }

    public class J05SaveLoadTests : IDisposable
    {
        private readonly ITestOutputHelper _out;

        public J05SaveLoadTests(ITestOutputHelper output)
        {
            _out = output;
            PlayerLoop.Reset();
            if (Directory.Exists(GameSave.SaveDirectory))
            {
                Directory.Delete(GameSave.SaveDirectory, true);
            }
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void A_running_level_saved_to_a_slot_loads_back_its_time_resources_metadata_actors_and_fsm_threads()
        {
            J05Level.Start();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // The second soldier is the one whose name, states and health are compared after the
            // load.
            ActorHuman healthy = human.Actors.CreateRandomActor("soldier");
            ActorHuman wounded = human.Actors.CreateRandomActor("soldier", true);
            string woundedName = wounded.FirstName + " " + wounded.LastName;
            string[] woundedStates = wounded.States.Select(st => st.StateID).ToArray();
            int woundedHealth = wounded.Health;
            // A MoveTo order toward x = 40; the position after ten frames is recorded as the point
            // reached.
            human.Orders.CreateBehaviour(BehaviourType.MoveTo, healthy, null, null, null, new AIBehaviour.BehaviourParam(new Vector3(40f, 0f, 0f)));
            PlayerLoop.Run(10);
            Vector3 walkedTo = healthy.transform.position;
            _out.WriteLine("saved: " + healthy + " / " + wounded + " states " + string.Join(",", woundedStates) + " hp " + woundedHealth);
            human.Resources.SetAmount("freight", 120);
            human.Metadata["morale"] = 42;
            DayTimeController.ForceHour(17, 30);
            // The actor count before saving, compared after the load.
            int actors = human.Actors.GetAllActors().Count();
            GameSave.SaveGameState("state1");
            // A save file begins with the level name and a '#' before the rest of its data.
            Assert.StartsWith("Chapter_1#", File.ReadAllText(Path.Combine(GameSave.SaveDirectory, "state1.sav")));

            // Hour, freight and morale are changed after the save, so the values read after the
            // load must come from the file.
            DayTimeController.ForceHour(6, 0);
            human.Resources.SetAmount("freight", 5);
            human.Metadata["morale"] = 3;
            GameSave.LoadGameState("state1");
            // The load completes over later frames; frames run until it does, for at most 600.
            J05Level.RunWhile(() => GameSave.LoadPending);

            // The player agent is fetched again after the load instead of reusing the earlier
            // reference.
            human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            Assert.Equal(17, DayTimeController.Hour);
            // A window of one minute either way, since game time passes during the frames of the
            // load.
            Assert.InRange(DayTimeController.Minutes, 29f, 31f);
            Assert.Equal(120, human.Resources.GetAmount("freight"), 0);
            Assert.Equal(42, human.Metadata["morale"]);
            Assert.Equal("Chapter_1", GameFlowManager.Instance.Level);
            // Actors are matched by their saved index; the loaded actor is a new object with the
            // old one's name, states and health.
            ActorHuman loaded = (ActorHuman)human.Actors.FindActorByIndex(wounded.Index);
            _out.WriteLine("loaded: " + string.Join(" / ", human.Actors.GetAllActors()) + " states " + string.Join(",", loaded.States.Select(st => st.StateID)) + " hp " + loaded.Health);
            Assert.NotSame(wounded, loaded);
            ActorHuman walker = (ActorHuman)human.Actors.FindActorByIndex(healthy.Index);
            _out.WriteLine("walker " + walker.transform.position + " was " + walkedTo + " behaviour " + walker.CurrentBehaviour);
            // the walker goes on with its order from where it was, toward the saved target
            Assert.Equal(BehaviourType.MoveTo, walker.CurrentBehaviour.Type);
            // The walker resumes its order from where it was saved, so its x lies between the
            // recorded point and the target 40.
            Assert.InRange(walker.transform.position.x, walkedTo.x, 40f);
            Assert.Equal(actors, human.Actors.GetAllActors().Count());
            Assert.Equal(woundedName, loaded.FirstName + " " + loaded.LastName);
            Assert.Equal(woundedStates, loaded.States.Select(st => st.StateID).ToArray());
            Assert.Equal(woundedHealth, loaded.Health);
            // The level graph's thread runs again with its hint timer waiting.
            Assert.Contains(NodeTicker.Instance.ActiveThreads, t => t.ToString() == "Chapter_1" && !PlayerLoop.GetField<bool>(t, "IsIdle"));
        }

        [Fact]
        public void A_level_building_saved_to_a_slot_loads_back_its_room_tier_and_upgrade_params()
        {
            J05Level.Start();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding building = human.Actors.FindBuilding("hospital_surgical_ward");
            // Room 0 of the surgical ward.
            BuildingRoom ward = building.GetRoom(0, true);
            // The room is set to tier 0 first, so finishing HSW_U1 leaves it at tier 1.
            ward.SetUpgradeTier(0);
            ward.BeginConstruction("HSW_U1");
            ward.FinishConstruction("HSW_U1");
            _out.WriteLine("saved: tier " + ward.UpgradeTier + " params " + ward.HasParam("HSW_U1"));
            Assert.Equal(1, ward.UpgradeTier);
            GameSave.SaveGameState("state1");

            // Lowered after the save, so the tier 1 read after the load comes from the file.
            ward.SetUpgradeTier(0);
            GameSave.LoadGameState("state1");
            J05Level.RunWhile(() => GameSave.LoadPending);

            building = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding("hospital_surgical_ward");
            BuildingRoom loaded = building.GetRoom(0, true);
            _out.WriteLine("loaded: tier " + loaded.UpgradeTier + " params " + loaded.HasParam("HSW_U1"));
            Assert.NotSame(ward, loaded);
            Assert.Equal(1, loaded.UpgradeTier);
            Assert.True(loaded.HasParam("HSW_U1"));
        }

        [Fact]
        public void An_actor_in_a_building_slot_saved_to_a_slot_loads_back_into_the_same_building_slot()
        {
            J05Level.Start();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding pharmacy = human.Actors.FindBuilding("pharmacy");
            ActorHuman soldier = human.Actors.CreateRandomActor("soldier");
            // Slot id 1 of the pharmacy's holder.
            HolderSlot slot = pharmacy.Holder.GetSlotByID(1);
            pharmacy.Holder.ActorEnter(soldier, slot);
            PlayerLoop.Run(2);
            Assert.Same(slot, pharmacy.Holder.GetActorsSlot(soldier));
            GameSave.SaveGameState("state1");

            GameSave.LoadGameState("state1");
            J05Level.RunWhile(() => GameSave.LoadPending);

            human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            pharmacy = human.Actors.FindBuilding("pharmacy");
            ActorHuman loaded = (ActorHuman)human.Actors.FindActorByIndex(soldier.Index);
            HolderSlot loadedSlot = pharmacy.Holder.GetActorsSlot(loaded);
            _out.WriteLine("loaded " + loaded + " in " + (loadedSlot ? loadedSlot.name : "no slot"));
            Assert.NotSame(soldier, loaded);
            // The building is rebuilt by the load, so the slot is compared with the loaded
            // building's own slot 1.
            Assert.Same(pharmacy.Holder.GetSlotByID(1), loadedSlot);
        }

        private static HUDSaveLoadScrollElement Slot(HUDSaveLoad hud, string state)
        {
            // Returns null when no slot element has that state name, which is how a deleted slot
            // shows.
            return PlayerLoop.GetField<HUDScrollView>(hud, "slotsParent").Elements.Cast<HUDSaveLoadScrollElement>().FirstOrDefault(e => e.State == state);
        }

        private static string SlotText(HUDSaveLoad hud, string state)
        {
            // The info text that the slot element shows.
            return PlayerLoop.GetField<TMPro.TMP_Text>(Slot(hud, state), "saveInfo").text;
        }

        private static bool Confirming(HUDSaveLoad hud)
        {
            // The confirmation counts as shown while its parent object is active.
            return PlayerLoop.GetField<GameObject>(hud, "confirmationParent").activeSelf;
        }

        [Fact]
        public void The_slots_screen_lists_saves_overwrites_after_confirmation_saves_deletes_and_loads()
        {
            J05Level.Start();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            GameSave.SaveGameState("state1");
            string state1 = Path.Combine(GameSave.SaveDirectory, "state1.sav");
            // A save-mode slot screen over the running level.
            HUDSaveLoad hud = J05Level.BuildSaveLoadView(false);
            var slots = PlayerLoop.GetField<HUDScrollView>(hud, "slotsParent");

            // a saved slot shows its chapter, then one empty slot to save into
            Assert.Equal(2, slots.ElementsCount);
            // A filled slot's text begins with the localized chapter name and " - ".
            Assert.StartsWith(GameData.Lang["Chapter_1"] + " - ", SlotText(hud, "state1"));
            Assert.True(Slot(hud, "state2").IsEmpty);

            // overwriting asks first; cancelling keeps the file, confirming rewrites it
            human.Resources.SetAmount("freight", 77);
            // The file before the overwrite; the freight change just above makes a new save differ
            // from it.
            string before = File.ReadAllText(state1);
            hud.SelectedSlot = Slot(hud, "state1");
            hud.LoadSaveSelectedSlot();
            Assert.True(Confirming(hud));
            // Cancelling the confirmation leaves the file as it was.
            hud.HideConfirmationCheck();
            Assert.Equal(before, File.ReadAllText(state1));
            // Asking again and confirming this time rewrites the file.
            hud.LoadSaveSelectedSlot();
            hud.Confirm();
            Assert.False(Confirming(hud));
            Assert.NotEqual(before, File.ReadAllText(state1));

            // saving into the empty slot needs no confirmation and opens a new empty slot
            hud.SelectedSlot = Slot(hud, "state2");
            // An empty slot is saved into with no confirmation, and a new empty slot, state3,
            // appears after it.
            hud.LoadSaveSelectedSlot();
            PlayerLoop.Run(3);
            Assert.True(File.Exists(Path.Combine(GameSave.SaveDirectory, "state2.sav")));
            Assert.False(Slot(hud, "state2").IsEmpty);
            Assert.True(Slot(hud, "state3").IsEmpty);

            // deleting asks first, then removes the file and the slot
            hud.SelectedSlot = Slot(hud, "state2");
            // Deleting asks first; once confirmed, the file and its slot are gone.
            hud.DeleteSelectedSlot();
            Assert.True(Confirming(hud));
            hud.Confirm();
            PlayerLoop.Run(2);
            Assert.False(File.Exists(Path.Combine(GameSave.SaveDirectory, "state2.sav")));
            Assert.Null(Slot(hud, "state2"));

            // loading a slot, after its confirmation, brings the saved level back
            HUDSaveLoad loadView = J05Level.BuildSaveLoadView(true);
            // Freight is set away from the saved 77, so the value read after the load must come
            // from state1.
            human.Resources.SetAmount("freight", 1);
            loadView.SelectedSlot = Slot(loadView, "state1");
            loadView.LoadSaveSelectedSlot();
            Assert.True(Confirming(loadView));
            loadView.Confirm();
            // Confirming starts a deferred load, finished by the frames below.
            Assert.True(GameSave.LoadPending);
            J05Level.RunWhile(() => GameSave.LoadPending);
            Assert.Equal(77, PlayersManager.GetPlayerAgent<PlayerHuman>(0).Resources.GetAmount("freight"), 0);
        }

        [Fact]
        public void A_missing_corrupt_or_unowned_dlc_save_is_not_loaded()
        {
            J05Level.Start();
            Directory.CreateDirectory(GameSave.SaveDirectory);
            // state1 has no header, state2 a header with a body that is not JSON, and state3 a
            // header naming a chapter outside the base game.
            File.WriteAllText(Path.Combine(GameSave.SaveDirectory, "state1.sav"), "garbage without a header");
            File.WriteAllText(Path.Combine(GameSave.SaveDirectory, "state2.sav"), "Chapter_1#540\n{not json");
            File.WriteAllText(Path.Combine(GameSave.SaveDirectory, "state3.sav"), "Little Curie Scenario#540\n{\"scene\":\"\",\"containers\":{}}");
            HUDSaveLoad hud = J05Level.BuildSaveLoadView(true);

            // A file without a header is shown as an empty slot.
            Assert.Equal("Empty slot", SlotText(hud, "state1"));
            hud.SelectedSlot = Slot(hud, "state2");
            // The confirmation is accepted, but the corrupt body starts no load.
            hud.LoadSaveSelectedSlot();
            hud.Confirm();
            Assert.False(GameSave.LoadPending);
            // a save of a DLC chapter the player does not own is refused, with no way to confirm
            hud.SelectedSlot = Slot(hud, "state3");
            hud.LoadSaveSelectedSlot();
            Assert.True(Confirming(hud));
            // The unowned chapter's confirmation is shown without its confirm button, and Confirm
            // still starts no load.
            Assert.False(PlayerLoop.GetField<GameObject>(hud, "confirmButtonKBM").activeSelf);
            hud.Confirm();
            Assert.False(GameSave.LoadPending);
            // A slot with no file starts no load, and after all three attempts the running level
            // is still Chapter_1.
            GameSave.LoadGameState("state9");
            Assert.False(GameSave.LoadPending);
            Assert.Equal("Chapter_1", GameFlowManager.Instance.Level);
        }

        [Fact]
        public void Chapter_1_ends_saving_the_chapter_and_its_report_starts_Chapter_2_from_the_save_with_staff_resources_and_metadata()
        {
            // The scene names the chapter end and the next-chapter button load.
            PlayerLoop.RegisterScene("Field_Hospital_Main_Scene", Program.BuildLevelScene);
            PlayerLoop.RegisterScene("HQReport", Program.BuildReportScene);
            J05Level.Start();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // Two nurses and a soldier; only the nurses are expected in Chapter_2.
            ActorHuman[] nurses = { human.Actors.CreateRandomActor("nurse"), human.Actors.CreateRandomActor("nurse") };
            human.Actors.CreateRandomActor("soldier");
            string[] names = nurses.Select(n => n.FirstName + n.LastName).ToArray();
            int[] indices = nurses.Select(n => n.Index).ToArray();
            human.Metadata["H_R"] = 5;
            double freight = 0;
            // Freight is read when the chapter is saved, since the level keeps running between
            // that save and the report.
            Base.Events.Generic.SaveState.OnChapterSave += () => freight = human.Resources.GetAmount("freight");

            // Chapter_1's graph ends the chapter after its three days: it saves the chapter and shows the report, which offers Chapter_2
            // (at the fastest speed a frame is a game minute)
            Time.timeScale = 3f;
            // Three days are 4320 game minutes, so 4400 one-minute frames leave a margin; the loop
            // stops early once the report scene is active.
            for (int minute = 0; minute < 4400 && SceneManager.GetActiveScene().name != "HQReport"; minute++)
            {
                PlayerLoop.Frame(1f / 3f);
            }
            PlayerLoop.Run(3);
            Assert.True(File.Exists(Path.Combine(GameSave.SaveDirectory, "Chapter_1.sav")));
            // The report has set Chapter_2 as the next level to load.
            Assert.Equal("Chapter_2", TempData.GetString("LevelToLoad"));
            HUDHQReport report = UnityEngine.Object.FindObjectOfType<HUDHQReport>();
            Assert.True(PlayerLoop.GetField<GameObject>(report, "nextLevelButton").activeSelf);

            // its next-chapter button loads the level, whose Chapter_2 graph loads the chapter 1 save
            report.OnAction();
            PlayerLoop.Run(5);

            human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            Assert.Equal("Chapter_2", GameFlowManager.Instance.Level);
            _out.WriteLine("chapter 2 staff: " + string.Join(" / ", human.Actors.GetAllActors()));
            // the staff come along under their own indices; the soldiers stay behind
            Assert.DoesNotContain(human.Actors.GetAllActors(), a => a is ActorHuman h && h.IsJob("soldier"));
            // Each nurse is found again under her Chapter_1 index with the same name.
            for (int i = 0; i < indices.Length; i++)
            {
                ActorHuman carried = (ActorHuman)human.Actors.FindActorByIndex(indices[i]);
                Assert.Equal(names[i], carried.FirstName + carried.LastName);
            }
            Assert.Equal(5, human.Metadata["H_R"]);
            // Freight matches the amount read at the chapter save, not the amount at the end of
            // the frames.
            Assert.Equal(freight, human.Resources.GetAmount("freight"), 0);
            // the save does not carry the morale: Chapter_2's graph sets its start (set_morale)
            Assert.Equal(500, human.Metadata["globalMorale"]);
        }
    }
}
