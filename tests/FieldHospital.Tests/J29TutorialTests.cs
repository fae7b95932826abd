/*
 * Runs the tutorial node types end to end. Each test parses graph JSON into a ScriptableParentNode
 * and fires it on the NodeThread. It then plays the player's part with input presses, button
 * clicks or PlayerSelection calls. Finally it checks TutorialManager's static state, the HUD
 * objects the tutorial toggles, and the LevelToLoad value that a SetScenarioToLoadNode writes as a
 * progress signal. The nested Scene builds the manager, overlay, HUD elements, arrow and a marked
 * build button that most tests share, each inactive until its private fields are set. The
 * constructor resets the player loop and TempData, so no LevelToLoad value is left over from an
 * earlier test.
 */
using System;
using Base;
using FieldHospital;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J29 Tutorial: the Tutorial* nodes drive TutorialManager; the flow goes on when the player does what was asked.
    public class J29TutorialTests : IDisposable
    {
        public J29TutorialTests() { PlayerLoop.Reset(); TempData.Clear(); }
        public void Dispose() { PlayerLoop.Reset(); }

        /// <summary>
        /// Five steps chained by their out outputs: the welcome image, HUD elements hidden, the
        /// build button focused with a prompt, a forced selectable, then the scenario name "done"
        /// written as the end signal.
        /// </summary>
        private const string TutorialGraph = @"{
  ""nodes"": [
    { ""type"": ""TutorialShowImageNode"", ""name"": ""welcome"", ""values"": [ { ""key"": ""image"", ""value"": ""Tut_Welcome"" } ] },
    { ""type"": ""TutorialHUDElementActionNode"", ""name"": ""hide_bars"", ""values"": [ { ""key"": ""EnumValue"", ""value"": ""1"" }, { ""key"": ""MaskEnumValue"", ""value"": ""5"" } ] },
    { ""type"": ""TutorialFocusControlNode"", ""name"": ""focus_build"", ""values"": [ { ""key"": ""marker"", ""value"": ""build_button"" }, { ""key"": ""prompt"", ""value"": ""tut_build"" } ] },
    { ""type"": ""TutorialHighlightSelectableNode"", ""name"": ""pick_ward"", ""values"": [ { ""key"": ""marker"", ""value"": ""ward"" }, { ""key"": ""force"", ""value"": ""true"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""done"", ""values"": [ { ""key"": ""scenario"", ""value"": ""done"" } ] }
  ],
  ""links"": [
    { ""from"": ""welcome"", ""output"": ""out"", ""to"": ""hide_bars"", ""input"": ""in"" },
    { ""from"": ""hide_bars"", ""output"": ""out"", ""to"": ""focus_build"", ""input"": ""in"" },
    { ""from"": ""focus_build"", ""output"": ""out"", ""to"": ""pick_ward"", ""input"": ""in"" },
    { ""from"": ""pick_ward"", ""output"": ""out"", ""to"": ""done"", ""input"": ""in"" }
  ],
  ""start"": [ ""welcome"" ]
}";

        internal class Scene
        {
            /// <summary>
            /// Kept as fields so tests can check what the tutorial turned on or off.
            /// </summary>
            public GameObject Welcome, Other, Timeline, Morale, Log, BuildButton, Arrow, Overlay;

            // The level HUD's tutorial objects as the scene holds them.
            public Scene()
            {
                GameObject tutorial = new GameObject("TutorialManager");
                tutorial.SetActive(false);
                TutorialManager manager = tutorial.AddComponent<TutorialManager>();
                // Togglables holds the images the tutorial can show by name. Tut_Welcome is the
                // one the graph asks for; Tut_Other must stay off.
                Transform togglables = new GameObject("Togglables").transform;
                Welcome = Child(togglables, "Tut_Welcome");
                Other = Child(togglables, "Tut_Other");
                GameObject overlay = new GameObject("Overlay");
                // The overlay, mask, image and togglables parent go in through SetField while the
                // manager's object is inactive.
                PlayerLoop.SetField(manager, "overlay", overlay.AddComponent<RectTransform>());
                PlayerLoop.SetField(manager, "overlayMask", Child(overlay.transform, "Mask").AddComponent<RectTransform>());
                PlayerLoop.SetField(manager, "overlayImage", overlay.AddComponent<Image>());
                PlayerLoop.SetField(manager, "togglablesParent", togglables);
                Overlay = overlay;
                // The overlay starts off; tests read its activeSelf to see whether a focus step is
                // showing it.
                overlay.SetActive(false);
                Timeline = new GameObject("Timeline");
                Timeline.AddComponent<RectTransform>();
                Morale = new GameObject("MoraleBar");
                Log = new GameObject("Log");
                // Three HUD elements with their categories. The hide step's mask picks which of
                // them go; the first test shows Log staying on while Timeline and MoraleBar go
                // off.
                PlayerLoop.SetField(manager, "hudElements", new[]
                {
                    Element(TutorialManager.UITogglableCategory.Timeline, Timeline),
                    Element(TutorialManager.UITogglableCategory.MoraleBar, Morale),
                    Element(TutorialManager.UITogglableCategory.Log, Log),
                });
                // Activated only after hudElements is set.
                tutorial.SetActive(true);

                Arrow = new GameObject("HUDTutorialArrow");
                Arrow.SetActive(false);
                HUDTutorialArrow arrow = Arrow.AddComponent<HUDTutorialArrow>();
                PlayerLoop.SetField(arrow, "arrowTransform", Child(Arrow.transform, "Arrow").AddComponent<RectTransform>());
                // Find fetches the Arrow child just made, so the arrow's transform and image share
                // one object.
                PlayerLoop.SetField(arrow, "arrowImage", Arrow.transform.Find("Arrow").gameObject.AddComponent<Image>());
                GameObject prompt = Child(Arrow.transform, "Prompt");
                PlayerLoop.SetField(arrow, "promptParent", prompt.transform);
                PlayerLoop.SetField(arrow, "promptText", prompt.AddComponent<TextMeshProUGUI>());
                PlayerLoop.SetField(arrow, "promptImage", Child(prompt.transform, "Image").AddComponent<Image>());
                Arrow.SetActive(true);

                // Marked, so a marker lookup for the name build_button finds it.
                BuildButton = Button("build_button", true);
                // Enables the input map whose Accept action the Accept helper triggers; one frame
                // then runs before any graph fires.
                PlayerAgent.Input.SimpleAcceptDecline.Enable();
                PlayerLoop.Frame();
            }

            // The ward plaques of the admission table (the first is the current ward): selectables the tutorial can mark.
            public static AdmissionWardsSelection[] Wards(params string[] names)
            {
                // The table stays inactive until its wards array is filled. Each ward gets a
                // collider and a Selection beside its AdmissionWardsSelection. Only index 0
                // carries TutorialMarkerSelectable, the one a marker step can single out.
                GameObject table = new GameObject("AdmissionTable");
                table.SetActive(false);
                AdmissionTableManager manager = table.AddComponent<AdmissionTableManager>();
                AdmissionWardsSelection[] wards = new AdmissionWardsSelection[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    GameObject go = Child(table.transform, names[i]);
                    go.AddComponent<BoxCollider>();
                    go.AddComponent<Selection>();
                    wards[i] = go.AddComponent<AdmissionWardsSelection>();
                    PlayerLoop.SetField(wards[i], "ward", names[i]);
                    PlayerLoop.SetField(wards[i], "plaque", Child(go.transform, "Plaque"));
                    if (i == 0) go.AddComponent<TutorialMarkerSelectable>();
                }
                PlayerLoop.SetField(manager, "wards", wards);
                table.SetActive(true);
                return wards;
            }

            public static void Accept()
            {
                // The true argument makes FindAction throw if the action is missing. Trigger and
                // Release together make each call one complete press.
                InputAction accept = PlayerAgent.Input.asset.FindAction("SimpleAcceptDecline/Accept", true);
                accept.Trigger();
                accept.Release();
            }

            // A HUD button; a marked one carries the tutorial marker of its name.
            public static GameObject Button(string name, bool marked)
            {
                // Built inactive and activated once its Button, HUDButtonSolo and optional
                // TutorialMarkerUI are on. The object's name is what a graph's marker value refers
                // to.
                GameObject go = new GameObject(name);
                go.SetActive(false);
                go.AddComponent<RectTransform>();
                go.AddComponent<Button>();
                go.AddComponent<HUDButtonSolo>();
                if (marked) go.AddComponent<TutorialMarkerUI>();
                go.SetActive(true);
                return go;
            }

            public static void Click(GameObject button)
            {
                // Invokes the click listeners directly, without pointer events.
                button.GetComponent<Button>().onClick.Invoke();
            }

            private static GameObject Child(Transform parent, string name)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent);
                return go;
            }

            private static TutorialManager.TutorialHUDElement Element(TutorialManager.UITogglableCategory category, GameObject element)
            {
                return new TutorialManager.TutorialHUDElement { category = category, element = element };
            }
        }

        private static ScriptableParentNode Graph(string name, string json)
        {
            // JsonUtility overwrites the fresh asset's serialized fields from the JSON; the name
            // is set afterwards.
            ScriptableParentNode graph = ScriptableObject.CreateInstance<ScriptableParentNode>();
            JsonUtility.FromJsonOverwrite(json, graph);
            graph.name = name;
            return graph;
        }

        [Fact]
        public void Tutorial_shows_an_image_hides_bars_points_at_a_button_and_waits_for_the_marked_selectable()
        {
            Scene scene = new Scene();
            NodeThread.GetThread().FireThread(Graph("Tutorial", TutorialGraph).GetNode());

            // Firing runs welcome at once: the image is up, the other togglable stays off, and the
            // build button is not yet available.
            Assert.True(TutorialManager.IsActive);
            Assert.True(scene.Welcome.activeSelf);
            Assert.False(scene.Other.activeSelf);
            Assert.False(TutorialManager.IsControlAvailable(scene.BuildButton));
            Scene.Accept(); // too soon after the image came up: ignored
            Assert.True(scene.Welcome.activeSelf);

            // After 0.6 seconds the press counts. The image closes and the flow runs on through
            // hide_bars to focus_build, which blocks deactivation and aims the arrow at the build
            // button, read back from its private _lastTarget.
            PlayerLoop.RunSeconds(0.6f);
            Scene.Accept();
            Assert.False(scene.Welcome.activeSelf);
            Assert.False(scene.Timeline.activeSelf);
            Assert.False(scene.Morale.activeSelf);
            Assert.True(scene.Log.activeSelf);
            Assert.True(TutorialManager.BlockDeactivation);
            Assert.True(scene.Arrow.activeSelf);
            Assert.Equal(scene.BuildButton.transform, PlayerLoop.GetField<Transform>(MonoSingleton<HUDTutorialArrow>.Instance, "_lastTarget"));

            PlayerLoop.RunSeconds(0.6f);
            // The wards are created only now, after focus_build is showing but before the press
            // that leads to pick_ward. That way the marked first ward exists when that step looks
            // for it.
            AdmissionWardsSelection[] wards = Scene.Wards("ward", "other");
            AdmissionWardsSelection ward = wards[0], other = wards[1];
            Scene.Accept();
            Assert.False(scene.Arrow.activeSelf);
            // Forced: only the marked ward can be picked.
            Assert.True(TutorialManager.IsSelectableAvailable(ward));
            Assert.False(TutorialManager.IsSelectableAvailable(other));

            PlayerSelection selection = new PlayerSelection(null);
            // Selecting the unmarked ward leaves LevelToLoad unset. Selecting the marked one ends
            // pick_ward, runs done and makes every selectable available again.
            selection.Select(other);
            Assert.Null(TempData.GetString("LevelToLoad"));
            selection.Select(ward);
            Assert.Equal("done", TempData.GetString("LevelToLoad"));
            Assert.True(TutorialManager.IsSelectableAvailable(other));
        }

        // A HUD step: force the build button, focus the timeline until the script breaks it, then show a marked panel.
        private const string HudGraph = @"{
  ""nodes"": [
    { ""type"": ""TutorialHighlightUIContextNode"", ""name"": ""press_build"", ""values"": [ { ""key"": ""marker"", ""value"": ""build_button"" }, { ""key"": ""pointArrow"", ""value"": ""true"" }, { ""key"": ""force"", ""value"": ""true"" } ] },
    { ""type"": ""TutorialHUDElementActionNode"", ""name"": ""focus_timeline"", ""values"": [ { ""key"": ""EnumValue"", ""value"": ""2"" }, { ""key"": ""MaskEnumValue"", ""value"": ""1"" } ] },
    { ""type"": ""TutorialToggleElementsNode"", ""name"": ""show_panel"", ""values"": [ { ""key"": ""marker"", ""value"": ""train_panel"" }, { ""key"": ""state"", ""value"": ""true"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""done"", ""values"": [ { ""key"": ""scenario"", ""value"": ""done"" } ] }
  ],
  ""links"": [
    { ""from"": ""press_build"", ""output"": ""out"", ""to"": ""focus_timeline"", ""input"": ""in"" },
    { ""from"": ""focus_timeline"", ""output"": ""out"", ""to"": ""show_panel"", ""input"": ""in"" },
    { ""from"": ""show_panel"", ""output"": ""out"", ""to"": ""done"", ""input"": ""in"" }
  ],
  ""start"": [ ""press_build"" ]
}";

        /// <summary>
        /// Runs with the Tutorials option on and off. The only difference the test expects is
        /// whether focus_timeline shows the overlay.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Tutorial_forces_a_HUD_button_focuses_an_element_and_toggles_a_marked_panel(bool tutorialsOption)
        {
            GameOptions.SetBoolOption("Tutorials", tutorialsOption);
            Scene scene = new Scene();
            GameObject other = Scene.Button("other_button", false);
            GameObject panel = new GameObject("train_panel");
            panel.SetActive(false);
            CanvasGroup panelGroup = panel.AddComponent<CanvasGroup>();
            // The panel's TutorialHUDToggler lets the tutorial hide it (alpha 0 at the start) and
            // lets show_panel reveal it by its name, train_panel.
            panel.AddComponent<TutorialHUDToggler>();
            panel.SetActive(true);
            ParentNode graph = Graph("HudTutorial", HudGraph).GetNode();
            NodeThread thread = NodeThread.GetThread();
            thread.FireThread(graph);

            // press_build forces the build button: inputs are blocked, the arrow shows, and only
            // the marked button is available.
            Assert.True(TutorialManager.BlocksInputs);
            Assert.True(scene.Arrow.activeSelf);
            Assert.True(TutorialManager.IsControlAvailable(scene.BuildButton));
            Assert.False(TutorialManager.IsControlAvailable(other));
            Assert.Equal(0f, panelGroup.alpha); // the tutorial hides the HUD parts it marks
            // Clicking the unmarked button does not move the flow on, so focus_timeline never
            // shows the overlay.
            Scene.Click(other);
            Assert.False(scene.Overlay.activeSelf);

            // Clicking the forced button runs the rest of the graph in one go. The arrow goes and
            // inputs are freed. focus_timeline opens the overlay only when the Tutorials option is
            // on, show_panel brings the panel's alpha to 1, and done writes its name.
            Scene.Click(scene.BuildButton);
            Assert.False(scene.Arrow.activeSelf);
            Assert.False(TutorialManager.BlocksInputs);
            Assert.Equal(tutorialsOption, scene.Overlay.activeSelf);
            Assert.Equal(1f, panelGroup.alpha);
            Assert.Equal("done", TempData.GetString("LevelToLoad"));

            // The Break custom action on the HUD element node ends the focus and closes the
            // overlay whichever way the option was set.
            thread.FireThreadByCustomAction(graph, typeof(TutorialHUDElementActionNode), "Break", false);
            Assert.False(scene.Overlay.activeSelf);
        }

        // A building named by its id, not forced: hovering it raises onSelect, only selecting it goes on.
        private const string BuildingGraph = @"{
  ""nodes"": [
    { ""type"": ""TutorialHighlightSelectableNode"", ""name"": ""pick_admission"", ""values"": [ { ""key"": ""building"", ""value"": ""admission_tent"" }, { ""key"": ""color"", ""value"": ""1,0.8,0,1"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""hovered"", ""values"": [ { ""key"": ""scenario"", ""value"": ""hovered"" } ] },
    { ""type"": ""SetScenarioToLoadNode"", ""name"": ""done"", ""values"": [ { ""key"": ""scenario"", ""value"": ""done"" } ] }
  ],
  ""links"": [
    { ""from"": ""pick_admission"", ""output"": ""onSelect"", ""to"": ""hovered"", ""input"": ""in"" },
    { ""from"": ""pick_admission"", ""output"": ""out"", ""to"": ""done"", ""input"": ""in"" }
  ],
  ""start"": [ ""pick_admission"" ]
}";

        [Fact]
        public void Tutorial_outlines_a_building_by_its_id_signals_its_hover_and_goes_on_only_when_it_is_selected()
        {
            J17HospitalLevel.Build();
            ActorBuilding admission = J17HospitalLevel.Building("admission_tent");
            ActorBuilding lodging = J17HospitalLevel.Building("staff_lodging");
            new Scene();
            NodeThread.GetThread().FireThread(Graph("BuildingTutorial", BuildingGraph).GetNode());
            // Right after firing, the admission tent's outline is forced on. Inputs stay unblocked
            // and other buildings remain selectable, since the node is not forced.
            Assert.True(PlayerLoop.GetField<bool>(admission.Selection, "_outlineForced"));
            Assert.False(TutorialManager.BlocksInputs);
            Assert.True(TutorialManager.IsSelectableAvailable(lodging));

            PlayerSelection selection = new PlayerSelection(null);
            selection.SetHover(lodging);
            // Hovering the other building leaves LevelToLoad at its earlier "Chapter_1". Only the
            // named building's hover fires onSelect and writes "hovered".
            Assert.Equal("Chapter_1", TempData.GetString("LevelToLoad"));
            selection.SetHover(admission);
            Assert.Equal("hovered", TempData.GetString("LevelToLoad"));
            // Selecting the other building changes nothing. Selecting the tent fires out, writes
            // "done" and turns the forced outline off.
            selection.Select(lodging);
            Assert.Equal("hovered", TempData.GetString("LevelToLoad"));
            selection.Select(admission);
            Assert.Equal("done", TempData.GetString("LevelToLoad"));
            Assert.False(PlayerLoop.GetField<bool>(admission.Selection, "_outlineForced"));
        }

        // Hide (EnumValue 1) or show (0) the interaction of the buildings in the mask (Hospital 16, Pharmacy 64).
        private static string BuildingsInteraction(int toggle, int mask) => @"{
  ""nodes"": [ { ""type"": ""TutorialToggleBuildingsInteractionNode"", ""name"": ""toggle"", ""values"": [ { ""key"": ""EnumValue"", ""value"": """ + toggle + @""" }, { ""key"": ""MaskEnumValue"", ""value"": """ + mask + @""" } ] } ],
  ""start"": [ ""toggle"" ]
}";

        [Fact]
        public void Tutorial_hides_the_interaction_of_masked_buildings_through_a_save_and_load_until_it_shows_them()
        {
            J05Level.Start();
            // 16 | 64 is 80, hiding both kinds. The surgical ward is affected as a Hospital
            // building and the pharmacy as a Pharmacy one; the engineering depot is in neither.
            NodeThread.GetThread().FireThread(Graph("Hide", BuildingsInteraction(1, 16 | 64)).GetNode());
            PlayerActorsContainer actors = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors;
            ActorBuilding saved = actors.FindBuilding("hospital_surgical_ward");
            Assert.True(saved.DontShowIcon);
            Assert.True(actors.FindBuilding("pharmacy").BlockVisualAids);
            Assert.False(actors.FindBuilding("engineering_depot").BlockVisualAids);
            GameSave.SaveGameState("j29_hidden");

            // Loading replaces the actors, so the ward is looked up again and is a different
            // instance. Its hidden state came back with the save.
            GameSave.LoadGameState("j29_hidden");
            // Steps the level until the pending load has finished.
            J05Level.RunWhile(() => GameSave.LoadPending);
            actors = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors;
            ActorBuilding ward = actors.FindBuilding("hospital_surgical_ward");
            Assert.NotSame(saved, ward);
            Assert.True(ward.BlockVisualAids);
            Assert.False(actors.FindBuilding("engineering_depot").BlockVisualAids);

            // Showing with mask 16 clears only the hospital: its TutorialHide room modifier is 0
            // and its visual aids return, while the pharmacy stays blocked.
            NodeThread.GetThread().FireThread(Graph("Show", BuildingsInteraction(0, 16)).GetNode());
            Assert.False(ward.BlockVisualAids);
            Assert.Equal(0f, ward.GetRoom().GetParamMod("TutorialHide"));
            Assert.True(actors.FindBuilding("pharmacy").BlockVisualAids);
        }

        // The PC side menu's camera-state entries, each a button of its own with its tutorial marker (HUDRadialPC's prefab).
        private static HUDRadialInstanceCameraState SideMenuEntry(string context)
        {
            // The entry's private references are set and Initialize is called with the context
            // name while inactive. Its Button calls entry.Invoke, the path a click takes below.
            GameObject go = new GameObject(context, typeof(RectTransform));
            go.SetActive(false);
            HUDRadialInstanceCameraState entry = go.AddComponent<HUDRadialInstanceCameraState>();
            PlayerLoop.SetField(entry, "optionIcon", new GameObject("Icon").AddComponent<Image>());
            PlayerLoop.SetField(entry, "cGroup", go.AddComponent<CanvasGroup>());
            PlayerLoop.SetField(entry, "selectionMarker", new GameObject("Marker").AddComponent<CanvasGroup>());
            PlayerLoop.SetField(entry, "tutorialMarker", new GameObject("Tutorial"));
            go.AddComponent<Button>().onClick.AddListener(entry.Invoke);
            entry.Initialize(context);
            go.SetActive(true);
            return entry;
        }

        [Fact]
        public void Tutorial_forces_a_side_menu_entry_marks_it_and_releases_it_only_when_that_entry_is_clicked()
        {
            // The menu's background starts off; forcing an entry is expected to turn it on.
            GameObject menu = new GameObject("HUDRadialPC");
            menu.SetActive(false);
            GameObject background = new GameObject("Background");
            background.SetActive(false);
            PlayerLoop.SetField(menu.AddComponent<HUDRadialPC>(), "background", background);
            menu.SetActive(true);
            HUDRadialInstanceCameraState admission = SideMenuEntry("AdmissionInterior"), rehab = SideMenuEntry("RehabInterior");
            GameObject marker = PlayerLoop.GetField<GameObject>(admission, "tutorialMarker");
            NodeThread.GetThread().FireThread(Graph("Radial", @"{ ""nodes"": [ { ""type"": ""TutorialForceRadialNode"", ""name"": ""radial"", ""values"": [ { ""key"": ""radial"", ""value"": ""AdmissionInterior"" } ] } ] }").GetNode());

            // Forcing records the context in HUDRadialView.TutorialForcedRadial and shows both the
            // background and that entry's tutorial marker, but not the other entry's.
            Assert.Equal("AdmissionInterior", HUDRadialView.TutorialForcedRadial);
            Assert.True(marker.activeSelf);
            Assert.False(PlayerLoop.GetField<GameObject>(rehab, "tutorialMarker").activeSelf);
            Assert.True(background.activeSelf);
            // Clicking the other entry leaves the force in place. Clicking the forced one clears
            // it to an empty string and hides the marker and background.
            Scene.Click(rehab.gameObject);
            Assert.Equal("AdmissionInterior", HUDRadialView.TutorialForcedRadial);
            Assert.True(background.activeSelf);
            Scene.Click(admission.gameObject);
            Assert.Equal("", HUDRadialView.TutorialForcedRadial);
            Assert.False(marker.activeSelf);
            Assert.False(background.activeSelf);
        }

        // Force the admission table's choice: None 0, Operate 1, Deny 2, Cancel 3.
        private static string ForceOperationChoice(int force) => @"{
  ""nodes"": [ { ""type"": ""TutorialForceOperationChoiceNode"", ""name"": ""force"", ""values"": [ { ""key"": ""EnumValue"", ""value"": """ + force + @""" } ] } ],
  ""start"": [ ""force"" ]
}";

        [Fact]
        public void Forcing_the_operation_choice_leaves_only_the_forced_box_open_until_the_force_is_reset()
        {
            // Places a doctor in the ward's worker slot and a wounded patient in the tent's
            // patient slot, with the wound identified, before the table is activated and read.
            J17HospitalLevel.Build();
            ActorBuilding tent = J17HospitalLevel.Building("admission_tent");
            ActorBuilding hospital = J17HospitalLevel.Building("hospital_surgical_ward");
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            hospital.Holder.ActorEnter(doctor, hospital.Holder.FindEmptySlot(doctor, SlotType.Worker));
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            tent.Holder.ActorEnter(patient, tent.Holder.FindEmptySlot(patient, SlotType.Patient));
            patient.SetParamModifier("wound_identified", 1);
            new Scene();
            PlayerLoop.Frame();
            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            table.Activate();
            PlayerLoop.Frame();
            // The first pending card and the first doctor row are the two destinations tried
            // below.
            PatientCard card = table.PendingBox.Cards[0];
            DoctorRow row = PlayerLoop.GetField<DoctorRow[]>(table, "doctorLines")[0];

            // Deny (2) refuses the doctor row and accepts the denied box. Operate (1) reverses
            // that, so the card moves from the denied box to the row. None (0) lets the denied box
            // take the card again.
            NodeThread.GetThread().FireThread(Graph("Deny", ForceOperationChoice(2)).GetNode());
            Assert.False(card.TryAssignBox(row));
            Assert.True(card.TryAssignBox(table.DeniedBox));
            NodeThread.GetThread().FireThread(Graph("Operate", ForceOperationChoice(1)).GetNode());
            Assert.False(card.TryAssignBox(table.DeniedBox));
            Assert.True(card.TryAssignBox(row));
            NodeThread.GetThread().FireThread(Graph("Free", ForceOperationChoice(0)).GetNode());
            Assert.True(card.TryAssignBox(table.DeniedBox));
        }
    }
}
