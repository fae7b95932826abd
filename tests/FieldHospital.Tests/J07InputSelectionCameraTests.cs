/*
 * Drives the game's input, selection and camera code through a simulated player loop. Each test
 * builds a level, wires up HUD views, cameras or controllers by setting their serialized fields
 * with PlayerLoop.SetField, then fires input actions and advances frames before checking the
 * resulting state. J07Rig holds the shared setup: it starts the level, finds and presses actions
 * on the player's input asset, creates objects and views inactive the way a prefab holds them, and
 * clears static state between tests. The order of steps matters throughout: objects are built
 * inactive, their fields are filled, and only then are they activated, so their startup code sees
 * the fields already set.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using FieldHospitalHost;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // Starts the host's level (its players, camera rig, event system and buildings) and builds a HUD root as the level's HUD prefab holds it.
    internal static class J07Rig
    {
        /// <summary>
        /// Starts the shared level and returns the agent at index 0 as a PlayerHuman, the player
        /// whose actors, buildings and selection the tests inspect.
        /// </summary>
        public static PlayerHuman Players()
        {
            J05Level.Start();
            return PlayersManager.GetPlayerAgent<PlayerHuman>(0);
        }

        /// <summary>
        /// Passing true to both lookups makes a misspelt map or action name throw at once, so the
        /// test fails there instead of on a null action further on.
        /// </summary>
        public static InputAction Action(string map, string name)
        {
            return PlayerAgent.Input.asset.FindActionMap(map, true).FindAction(name, true);
        }

        /// <summary>
        /// A full press: the action is triggered with an optional value and then released, so a
        /// listener that records only performed callbacks sees exactly one entry per call, and the
        /// action is free for the next press.
        /// </summary>
        public static void Press(string map, string name, object value = null)
        {
            InputAction action = Action(map, name);
            action.Trigger(value);
            action.Release();
        }

        /// <summary>
        /// The object is deactivated before anything is attached, so components added afterwards do
        /// not run Awake or OnEnable until the caller activates it. A null parent leaves the object
        /// at the scene root.
        /// </summary>
        public static GameObject Inactive(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            if (parent != null)
            {
                go.transform.SetParent(parent);
            }
            return go;
        }

        // A view under a parent, inactive as in the HUD prefab, with its subviews.
        public static T View<T>(string name, Transform parent, params HUDView[] subViews) where T : HUDView
        {
            // The view's name, subview array and main subview count are written while it is still
            // inactive, so it starts with its tabs already known. Every subview passed in is
            // counted as a main one.
            T view = Inactive(name, parent).AddComponent<T>();
            PlayerLoop.SetField(view, "mainViewName", name);
            PlayerLoop.SetField(view, "subViews", subViews);
            PlayerLoop.SetField(view, "mainSubViews", subViews.Length);
            // Subviews are reparented under the view, so activating or deactivating the view
            // carries them along in the hierarchy.
            foreach (HUDView sub in subViews)
            {
                sub.transform.SetParent(view.transform);
            }
            return view;
        }

        public static GameObject HudRoot()
        {
            // The root is built inactive so HUDInitializer is attached before its startup runs.
            // Views are then added under the already active root, each created inactive by View.
            GameObject root = Inactive("HUD");
            root.AddComponent<HUDInitializer>();
            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Clears the static state that a test leaves behind: the player loop, the registered
        /// players, the HUD's selection block and any custom camera state.
        /// </summary>
        public static void Reset()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            PlayerCursorController.HUDBlockSelection = false;
            // The empty name is toggled only when a custom state is set. The tests read an empty
            // CurrentCustomState as the camera's normal state.
            if (!string.IsNullOrEmpty(RTSCamera.CurrentCustomState))
            {
                RTSCamera.ToggleCustomState("");
            }
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, and both the constructor and Dispose call Reset.
    /// A test that fails halfway therefore cannot pass its players, selection block or camera state
    /// on to the next test.
    /// </summary>
    public class J07InputSelectionCameraTests : IDisposable
    {
        public J07InputSelectionCameraTests()
        {
            J07Rig.Reset();
        }

        public void Dispose()
        {
            J07Rig.Reset();
        }

        [Fact]
        public void UI_input_reaches_the_current_view_and_the_game()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDEmpty tab0 = J07Rig.View<HUDEmpty>("Tab0", null);
            HUDEmpty tab1 = J07Rig.View<HUDEmpty>("Tab1", null);
            HUDEmpty tab2 = J07Rig.View<HUDEmpty>("Tab2", null);
            // The three tabs are created at the root and then handed to View, which reparents them
            // under the main view. The main view hangs under the HUD root.
            HUDEmpty view = J07Rig.View<HUDEmpty>("View", hud.transform, tab0, tab1, tab2);
            // One frame lets the new objects start before the view is opened.
            PlayerLoop.Frame();

            List<string> raised = new List<string>();
            // Only performed callbacks are recorded, so each Press adds one entry whatever other
            // phases the action passes through.
            Events.UI.Input.OnAction.Subscribe((id, ctx) => { if (ctx.performed) raised.Add(id); });

            view.Activate();
            PlayerLoop.Frame();
            Assert.Same(view, HUDView.Current);
            // Opening the view shows its first tab.
            Assert.True(tab0.gameObject.activeSelf);

            // Two presses move from tab 0 to tab 2, and a third wraps around to tab 0: 0 → 1 → 2 →
            // 0.
            J07Rig.Press("UI", "SwitchRight");
            J07Rig.Press("UI", "SwitchRight");
            PlayerLoop.Frame();
            Assert.True(tab2.gameObject.activeSelf);
            Assert.False(tab0.gameObject.activeSelf);
            J07Rig.Press("UI", "SwitchRight");
            PlayerLoop.Frame();
            Assert.True(tab0.gameObject.activeSelf);

            // Cancel closes the current view. HUDView.Current becomes null and the view's object
            // is deactivated.
            J07Rig.Press("UI", "Cancel");
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(view.gameObject.activeSelf);
            // The global UI event saw all four actions in order, so the same presses reached both
            // the view and the game-wide event.
            Assert.Equal(new[] { "SwitchRight", "SwitchRight", "SwitchRight", "Cancel" }, raised);
        }

        // A carousel (HUDPanelView) in a view: its panels come from the "UI_Panel" pool, Switch2Left/Right slide between them.
        [Fact]
        public void Second_switch_pair_slides_the_panel_carousel_of_the_current_view()
        {
            J07Rig.Players();
            // The panel prefab carries a HUDPanel and is registered in the pool before the
            // carousel is built or started.
            GameObject panelPrefab = new GameObject("UI_Panel", typeof(RectTransform));
            panelPrefab.SetActive(false);
            panelPrefab.AddComponent<HUDPanel>();
            ObjectPool.RegisterPrefab("UI_Panel", panelPrefab);
            GameObject hud = J07Rig.HudRoot();
            HUDEmpty view = J07Rig.View<HUDEmpty>("Priorities", hud.transform);
            GameObject carousel = new GameObject("Carousel", typeof(RectTransform));
            carousel.transform.SetParent(view.transform);
            // The carousel is deactivated right after it is parented, so its viewport and switch
            // can be assigned before it starts.
            carousel.SetActive(false);
            HUDPanelView panels = carousel.AddComponent<HUDPanelView>();
            RectTransform viewport = new GameObject("Viewport", typeof(RectTransform)).transform as RectTransform;
            viewport.SetParent(carousel.transform);
            // The viewport is 100 by 100, and each element added below is 100 by 50. The test
            // expects Switch2Right to reach panel 1, so the three elements must not all fit on one
            // panel.
            viewport.sizeDelta = new Vector2(100f, 100f);
            PlayerLoop.SetField(panels, "viewport", viewport);
            GameObject switchGo = J07Rig.Inactive("Switch", carousel.transform);
            // The slider switch gets its slider, text and two buttons while inactive. It is
            // enabled before the carousel receives it, so the carousel starts with a switch that
            // is already running.
            HUDPanelSwitchSlider slider = switchGo.AddComponent<HUDPanelSwitchSlider>();
            PlayerLoop.SetField(slider, "slider", new GameObject("Slider", typeof(RectTransform)).AddComponent<UnityEngine.UI.Slider>());
            PlayerLoop.SetField(slider, "sliderText", new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>());
            PlayerLoop.SetField(slider, "btns", new[] { new GameObject("Prev").AddComponent<HUDButton>(), new GameObject("Next").AddComponent<HUDButton>() });
            switchGo.SetActive(true);
            PlayerLoop.SetField(panels, "panelSwitch", slider);
            carousel.SetActive(true);
            PlayerLoop.Frame();

            // The view is opened before any elements exist. The elements are added afterwards to
            // the carousel of the open view.
            view.Activate();
            PlayerLoop.Frame();
            for (int i = 0; i < 3; i++)
            {
                GameObject element = new GameObject("Element" + i, typeof(RectTransform));
                (element.transform as RectTransform).sizeDelta = new Vector2(100f, 50f);
                // Each element carries a Button and a HUDButton beside the HUDPriorityElement that
                // is handed to AddElement.
                element.AddComponent<UnityEngine.UI.Button>();
                element.AddComponent<HUDButton>();
                panels.AddElement(element.AddComponent<HUDPriorityElement>());
            }
            // Adding the elements leaves the carousel on its first panel.
            Assert.Equal(0, PlayerLoop.GetField<int>(panels, "_currentPanel"));

            // Trigger and Release are split so the index can be checked while the action is held.
            // The move happens on trigger, with no frame in between.
            J07Rig.Action("UI", "Switch2Right").Trigger();
            Assert.Equal(1, PlayerLoop.GetField<int>(panels, "_currentPanel"));
            J07Rig.Action("UI", "Switch2Right").Release();
            J07Rig.Action("UI", "Switch2Left").Trigger();
            Assert.Equal(0, PlayerLoop.GetField<int>(panels, "_currentPanel"));
            J07Rig.Action("UI", "Switch2Left").Release();

            // Closed, the view's carousel no longer listens.
            view.Deactivate();
            // After the view is deactivated, a full press with no frame between leaves the index
            // at 0.
            J07Rig.Press("UI", "Switch2Right");
            Assert.Equal(0, PlayerLoop.GetField<int>(panels, "_currentPanel"));
        }

        [Fact]
        public void Controller_legend_shows_the_actions_of_the_open_view_while_the_gamepad_is_in_use()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            // The legend is assembled inactive under the HUD root. It has an icon set, a
            // CanvasGroup whose alpha shows or hides it, and two button slots, each with an Image
            // and a label.
            GameObject legendGo = J07Rig.Inactive("Legend", hud.transform);
            HUDControllerLegend legend = legendGo.AddComponent<HUDControllerLegend>();
            ControllerIcons icons = ScriptableObject.CreateInstance<ControllerIcons>();
            Sprite cancelIcon = Sprite.Create(null, new Rect(0f, 0f, 1f, 1f), Vector2.zero);
            // ActionIcon is a non-public nested type of ControllerIcons. The one-entry icon array
            // that maps "Cancel" to cancelIcon is therefore built through reflection: an array of
            // that type is created, one entry is created, its Action and Icon fields are set, and
            // the entry is stored at index 0.
            Type iconType = typeof(ControllerIcons).GetNestedType("ActionIcon", System.Reflection.BindingFlags.NonPublic);
            Array actions = Array.CreateInstance(iconType, 1);
            object cancel = Activator.CreateInstance(iconType);
            iconType.GetField("Action").SetValue(cancel, "Cancel");
            iconType.GetField("Icon").SetValue(cancel, cancelIcon);
            actions.SetValue(cancel, 0);
            PlayerLoop.SetField(icons, "actions", actions);
            PlayerLoop.SetField(legend, "gamepadIcons", icons);
            CanvasGroup canvas = legendGo.AddComponent<CanvasGroup>();
            PlayerLoop.SetField(legend, "canvas", canvas);
            // Two slots are created but the helper describes only one action. The test expects the
            // first slot to be filled and the second to stay hidden.
            HUDControllerButton[] buttons = new HUDControllerButton[2];
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = new GameObject("Button" + i).AddComponent<HUDControllerButton>();
                buttons[i].transform.SetParent(legendGo.transform);
                PlayerLoop.SetField(buttons[i], "icon", new GameObject("Icon").AddComponent<UnityEngine.UI.Image>());
                PlayerLoop.SetField(buttons[i], "label", new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>());
            }
            PlayerLoop.SetField(legend, "buttons", buttons);
            legendGo.SetActive(true);

            HUDEmpty view = J07Rig.View<HUDEmpty>("View", hud.transform);
            GameObject helperGo = J07Rig.Inactive("LegendHelper", view.transform);
            // The helper under the view lists what the legend should show while this view is open:
            // one entry, the Cancel button, with a localised description.
            HUDControllerLegendHelper helper = helperGo.AddComponent<HUDControllerLegendHelper>();
            ButtonLegend back = new ButtonLegend();
            PlayerLoop.SetField(back, "buttonID", "Cancel");
            PlayerLoop.SetField(back, "description", new LocalisedString("ADM_U1"));
            PlayerLoop.SetField(helper, "buttons", new List<ButtonLegend> { back });
            helperGo.SetActive(true);
            // A new Gamepad is made the current device before the view opens.
            Gamepad pad = new Gamepad();
            pad.MakeCurrent();
            PlayerLoop.Frame();

            view.Activate();
            PlayerLoop.Frame();
            // Right after the view opens, the legend stays hidden even though the pad is current.
            // Its alpha only turns 1 in the frame after the pad's south button is pressed.
            Assert.Equal(0f, canvas.alpha);

            PlayerLoop.Frame();
            pad.buttonSouth.SetPressed(true);
            PlayerLoop.Frame();
            Assert.Equal(1f, canvas.alpha);
            // The slot takes the sprite from the icon entry whose Action matches the helper's
            // buttonID, and takes the label from the localised description.
            Assert.Same(cancelIcon, PlayerLoop.GetField<UnityEngine.UI.Image>(buttons[0], "icon").sprite);
            Assert.Equal("Admission tent upgrade 1", PlayerLoop.GetField<TMPro.TMP_Text>(buttons[0], "label").text);
            Assert.True(buttons[0].gameObject.activeSelf);
            Assert.False(buttons[1].gameObject.activeSelf);

            // Closing the view hides the legend again and deactivates the slot it had filled.
            view.Deactivate();
            PlayerLoop.Frame();
            Assert.Equal(0f, canvas.alpha);
            Assert.False(buttons[0].gameObject.activeSelf);
            pad.buttonSouth.SetPressed(false);
        }

        [Fact]
        public void Cursor_hovers_and_selects_a_building_under_the_mouse()
        {
            PlayerHuman human = J07Rig.Players();
            ActorBuilding kitchen = human.Actors.FindBuilding("field_kitchen");
            ActorBuilding far = human.Actors.FindBuilding("cemetery");
            // The camera is teleported over the kitchen so that the test can expect the screen
            // centre to land on it. The cemetery is a second building that must stay unhovered.
            RTSCamera.TeleportTo(kitchen.transform.position, 0f, 0f, true);
            List<ISelectable> selected = new List<ISelectable>();
            // Every OnSelect call is recorded, so the test can count how many selections actually
            // happened.
            Events.Player.Selection.OnSelect.Subscribe(s => selected.Add(s));
            PlayerLoop.Frame();

            // MousePos on the Cursor map carries a screen position, here the centre (width / 2,
            // height / 2). The hover is read after one frame.
            J07Rig.Action("Cursor", "MousePos").Trigger(new Vector2(Screen.width / 2f, Screen.height / 2f));
            PlayerLoop.Frame();
            Assert.Same(kitchen, human.Selection.GetHover());
            Assert.True(kitchen.Selection.IsHovered);

            // A full MouseSelect press selects the hovered building, sets its selected flag and
            // raises OnSelect with it.
            J07Rig.Press("Cursor", "MouseSelect");
            PlayerLoop.Frame();
            Assert.Same(kitchen, human.Selection.GetSelected());
            Assert.True(kitchen.Selection.IsSelected);
            Assert.Equal(new ISelectable[] { kitchen }, selected);
            Assert.False(far.Selection.IsHovered);

            // The mouse moved off every building: a click there clears the selection.
            J07Rig.Action("Cursor", "MousePos").Trigger(new Vector2(5f, 5f));
            // The new mouse position takes effect in this frame, before the click that clears the
            // selection.
            PlayerLoop.Frame();
            J07Rig.Press("Cursor", "MouseSelect");
            PlayerLoop.Frame();
            Assert.Null(human.Selection.GetSelected());
            Assert.False(kitchen.Selection.IsSelected);

            // Over a UI element the cursor neither hovers nor selects the building behind it.
            UnityEngine.EventSystems.EventSystem.current.pointerOverGameObject = true;
            // With pointerOverGameObject true, the same centre position that hovered the kitchen
            // before now gives neither a hover nor a selection.
            J07Rig.Action("Cursor", "MousePos").Trigger(new Vector2(Screen.width / 2f, Screen.height / 2f));
            PlayerLoop.Frame();
            J07Rig.Press("Cursor", "MouseSelect");
            PlayerLoop.Frame();
            Assert.Null(human.Selection.GetHover());
            Assert.Null(human.Selection.GetSelected());
            // OnSelect fired only once, for the kitchen. Neither clearing the selection nor the
            // click over UI raised it.
            Assert.Single(selected);
        }

        [Fact]
        public void Camera_pans_and_zooms_within_bounds_and_a_view_blocks_zooming()
        {
            // The player's path: the menu's view blocks the camera while it is open, then New game.
            PlayerLoop.RegisterScene("Field_Hospital_Main_Scene", Program.BuildLevelScene);
            // The scene builder and the save worker are both in place before NewGameButton runs.
            // Five loop iterations later, the level's RTSCameraFH is the current camera instance.
            Singleton<GameSave>.Instance.AssignWorker(new FHGameSaveWorker());
            J02Menu.Build().NewGameButton();
            // Zooming is blocked while the menu view is open. The zoom steps below expect it to be
            // free once the level is running, with no view opened and closed in between.
            Assert.True(CameraMainControls.ZoomingBlocked);
            PlayerLoop.Run(5);
            RTSCameraFH camera = (RTSCameraFH)RTSCamera.Instance;
            PlayerLoop.Frame();
            Transform cam = RTSCamera.GameCamera.transform;
            // The distance from the game camera to the rig root is the value that zooming shrinks.
            float startDistance = Vector3.Distance(cam.position, camera.transform.position);

            // zooming works at once, with no view opened and closed first
            J07Rig.Action("Camera", "Zoom").Trigger(1f);
            // Half a second of zoom input at value 1 must bring the camera more than one unit
            // closer than startDistance.
            PlayerLoop.RunSeconds(0.5f);
            J07Rig.Action("Camera", "Zoom").Release();
            PlayerLoop.Frame();
            Assert.True(Vector3.Distance(cam.position, camera.transform.position) < startDistance - 1f);

            // The level's bounds reach 100 to each side of its camera root at x 40.
            J07Rig.Action("Camera", "Pan").Trigger(new Vector2(1f, 0f));
            // Twenty seconds of panning right is far more than the bound needs. The root is
            // expected to rest at 40 + 100 = 140, checked to three decimals.
            PlayerLoop.RunSeconds(20f);
            J07Rig.Action("Camera", "Pan").Release();
            Assert.Equal(140f, camera.transform.position.x, 3);

            // A view open blocks zooming.
            CameraMainControls.ZoomingBlocked = true;
            // The distance is taken after the earlier zoom, so an unchanged value after further
            // zoom input shows that the block held.
            float zoomed = Vector3.Distance(cam.position, camera.transform.position);
            J07Rig.Action("Camera", "Zoom").Trigger(1f);
            PlayerLoop.RunSeconds(0.5f);
            J07Rig.Action("Camera", "Zoom").Release();
            Assert.Equal(zoomed, Vector3.Distance(cam.position, camera.transform.position), 3);

            // The next level builds its own camera and bounds: its first bounds are index 0.
            J05Level.Start();
            // Starting a level again builds a new camera instance. It clears the zoom block,
            // leaves one set of bounds and puts the root back at x 40.
            Assert.NotSame(camera, RTSCamera.Instance);
            Assert.False(CameraMainControls.ZoomingBlocked);
            Assert.Equal(1, RTSCamera.BoundsCount);
            Assert.Equal(40f, RTSCamera.Instance.transform.position.x, 3);
        }

        [Fact]
        public void Camera_enters_and_leaves_the_global_map_state_and_ignores_an_unknown_state()
        {
            PlayerHuman human = J07Rig.Players();
            ActorBuilding kitchen = human.Actors.FindBuilding("field_kitchen");
            // The map controller is built inactive so its state name and camera state are set
            // before it starts. The state's anchor at (0, 500, -1000) is where the camera is
            // expected to move on entry.
            GameObject mapGo = J07Rig.Inactive("GlobalMap");
            GlobalMapController map = mapGo.AddComponent<GlobalMapController>();
            GlobalMapFirstPersonStatic state = new GlobalMapFirstPersonStatic();
            GameObject anchor = new GameObject("MapAnchor");
            anchor.transform.position = new Vector3(0f, 500f, -1000f);
            PlayerLoop.SetField(state, "anchor", anchor.transform);
            PlayerLoop.SetField(map, "stateName", "GlobalMap");
            PlayerLoop.SetField(map, "cameraState", state);
            mapGo.SetActive(true);
            List<bool> mapToggles = new List<bool>();
            Events.Gameplay.Map.OnGlobalMapToggle.Subscribe(on => mapToggles.Add(on));
            PlayerLoop.Frame();
            // The kitchen is selected beforehand so the test can check that entering the map
            // clears the selection.
            human.Selection.Select(kitchen);

            // Entering the state moves the camera onto the anchor, sets the far clip plane to 100
            // and clears the selection, all within one frame.
            RTSCamera.ToggleCustomState("GlobalMap");
            PlayerLoop.Frame();
            Assert.Equal("GlobalMap", RTSCamera.CurrentCustomState);
            Assert.Equal(anchor.transform.position, RTSCamera.GameCamera.transform.position);
            Assert.Equal(100f, RTSCamera.GameCamera.farClipPlane);
            Assert.Null(human.Selection.GetSelected());

            // The mouse at the right edge turns the look to the right once the entry movement is over.
            PlayerLoop.RunSeconds(1f);
            // The Camera map's MousePos is set to x = Screen.width, the right edge. After two more
            // seconds the camera's forward vector must have turned right, with x above 0.3.
            J07Rig.Action("Camera", "MousePos").Trigger(new Vector2(Screen.width, Screen.height / 2f));
            PlayerLoop.RunSeconds(2f);
            Assert.True(RTSCamera.GameCamera.transform.forward.x > 0.3f);

            // An unknown state name leaves GlobalMap in place, and no frame is needed to confirm
            // it.
            RTSCamera.ToggleCustomState("NoSuchState");
            Assert.Equal("GlobalMap", RTSCamera.CurrentCustomState);

            // Toggling the active state's own name again leaves it. CurrentCustomState becomes
            // empty, the far clip plane returns to 1000, and the map event has seen exactly true
            // and then false.
            RTSCamera.ToggleCustomState("GlobalMap");
            PlayerLoop.Frame();
            Assert.Equal("", RTSCamera.CurrentCustomState);
            Assert.Equal(1000f, RTSCamera.GameCamera.farClipPlane);
            Assert.Equal(new[] { true, false }, mapToggles);
        }
            [Fact]
        public void Going_inside_the_admission_tent_switches_to_its_interior_camera_and_lays_out_the_cards()
        {
            // Builds the hospital level and places a wounded patient in an empty patient slot of
            // the admission tent. It then sets wound_identified to 1, and the test expects that
            // patient as the only pending card.
            J17HospitalLevel.Build();
            ActorBuilding tent = J17HospitalLevel.Building("admission_tent");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            tent.Holder.ActorEnter(patient, tent.Holder.FindEmptySlot(patient, SlotType.Patient));
            patient.SetParamModifier("wound_identified", 1);
            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            GameObject interior = J07Rig.Inactive("AdmissionInterior");
            Transform pivot = new GameObject("Pivot").transform;
            pivot.position = new Vector3(0f, 2f, 0f);
            Transform look = new GameObject("Default").transform;
            look.position = new Vector3(0f, 2f, 1f);
            // All three pivot targets point at the same transform, so whichever one the state
            // uses, the camera is expected at (0, 2, 1).
            AdmissionInteriorFPCamera state = new AdmissionInteriorFPCamera();
            PlayerLoop.SetField(state, "pivot", pivot);
            PlayerLoop.SetField(state, "defaultPivotTarget", look);
            PlayerLoop.SetField(state, "patientInspectPivot", look);
            PlayerLoop.SetField(state, "doctorLineupPivot", look);
            AdmissionTentInteriorCameraController controller = interior.AddComponent<AdmissionTentInteriorCameraController>();
            PlayerLoop.SetField(controller, "stateName", "AdmissionInterior");
            PlayerLoop.SetField(controller, "cameraState", state);
            // toRefreshOnAwake is given a bare object, and the controller is activated only after
            // all three fields are set.
            PlayerLoop.SetField(controller, "toRefreshOnAwake", new GameObject("Refresh"));
            interior.SetActive(true);
            HUDBuildingAdmissionView view = J07Rig.View<HUDBuildingAdmissionView>("BuildingAdmission", J07Rig.HudRoot().transform);
            PlayerLoop.Frame();

            // GoInside works as a toggle. The first call enters AdmissionInterior with a far clip
            // plane of 25, and the second leaves it with the plane back at 1000.
            view.GoInside();
            PlayerLoop.Frame();
            Assert.Equal("AdmissionInterior", RTSCamera.CurrentCustomState);
            Assert.Equal(25f, RTSCamera.GameCamera.farClipPlane);
            Assert.Equal(look.position, RTSCamera.GameCamera.transform.position);
            Assert.Single(table.PendingBox.Cards);
            // lastParam2 of OnInteriorOpen is true while inside and false after leaving, and
            // lastParam1 names the interior, "admission".
            Assert.True(Events.UI.Other.OnInteriorOpen.lastParam2);

            view.GoInside();
            PlayerLoop.Frame();
            Assert.Equal("", RTSCamera.CurrentCustomState);
            Assert.Equal(1000f, RTSCamera.GameCamera.farClipPlane);
            Assert.Equal("admission", Events.UI.Other.OnInteriorOpen.lastParam1);
            Assert.False(Events.UI.Other.OnInteriorOpen.lastParam2);
        }

        [Fact]
        public void Going_inside_the_rehab_tent_switches_to_its_interior_camera_and_lays_out_the_patients()
        {
            PlayerHuman human = J17HospitalLevel.Build();
            // Unlike the admission test, this one also creates the player UI, initialises the
            // player's controllers and sets keyboard and mouse input, all before the Cancel press
            // at the end.
            PlayerUI.CreateInstance();
            human.InitializeControllers();
            human.SetInputToKeyboardAndMouse();
            ActorBuilding tent = J17HospitalLevel.Building("rehab_tent");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            // The patient's physical_1 state is replaced by rehab with value 30 before entering
            // the rehab tent. The test then expects this patient as the single pending card.
            patient.RemoveState("physical_1");
            patient.AddState("rehab", 30);
            tent.Holder.ActorEnter(patient, tent.Holder.FindEmptySlot(patient, SlotType.Patient));
            // The admission table is built as well as the rehab table, and the test checks only
            // the rehab table.
            J17HospitalLevel.AdmissionTable();
            RehabTableManager table = J19RehabTests.RehabTable();
            GameObject interior = J07Rig.Inactive("RehabInterior");
            Transform pivot = new GameObject("Pivot").transform;
            // The pivot and its target sit at x 50, so the camera position checked below is (50,
            // 2, 1).
            pivot.position = new Vector3(50f, 2f, 0f);
            Transform look = new GameObject("Default").transform;
            look.position = new Vector3(50f, 2f, 1f);
            InteriorFPCamera state = new InteriorFPCamera();
            PlayerLoop.SetField(state, "pivot", pivot);
            PlayerLoop.SetField(state, "defaultPivotTarget", look);
            RehabTentInteriorCameraController controller = interior.AddComponent<RehabTentInteriorCameraController>();
            PlayerLoop.SetField(controller, "stateName", "RehabInterior");
            PlayerLoop.SetField(controller, "cameraState", state);
            PlayerLoop.SetField(controller, "toRefreshOnAwake", new GameObject("Refresh"));
            interior.SetActive(true);
            GameObject hud = J07Rig.HudRoot();
            HUDBuildingRehabView view = J07Rig.View<HUDBuildingRehabView>("BuildingRehab", hud.transform);
            HUDRehabInterior inside = J07Rig.View<HUDRehabInterior>("RehabInterior", hud.transform);
            // The interior HUD gets an empty array of box controls and an inactive child with a
            // HUDEmergencyMeasureView, both set before it is activated.
            PlayerLoop.SetField(inside, "targetBoxControls", new Transform[0]);
            PlayerLoop.SetField(inside, "emergencyView", J07Rig.Inactive("EmergencyMeasures", inside.transform).AddComponent<HUDEmergencyMeasureView>());
            inside.gameObject.SetActive(true); // the interior's HUD waits for its camera state from its Awake on
            PlayerLoop.Frame();

            view.GoInside();
            PlayerLoop.Frame();
            Assert.Equal("RehabInterior", RTSCamera.CurrentCustomState);
            Assert.Equal(25f, RTSCamera.GameCamera.farClipPlane);
            Assert.Equal(look.position, RTSCamera.GameCamera.transform.position);
            // Going inside activates the rehab table and makes the interior HUD the current view,
            // and OnInteriorOpen reports "rehab" as open.
            Assert.True(table.IsActive);
            Assert.Same(patient, Assert.Single(table.PendingBox.Cards).Patient);
            Assert.Equal("rehab", Events.UI.Other.OnInteriorOpen.lastParam1);
            Assert.True(Events.UI.Other.OnInteriorOpen.lastParam2);
            Assert.Same(inside, HUDView.Current);

            // The player leaves with Cancel: the interior's HUD hands it to the table, which toggles the state off.
            J07Rig.Press("UI", "Cancel");
            PlayerLoop.Frame();
            Assert.Equal("", RTSCamera.CurrentCustomState);
            Assert.Equal(1000f, RTSCamera.GameCamera.farClipPlane);
            // After Cancel, the table is inactive, the interior HUD is hidden and the interior
            // event reports the interior as closed.
            Assert.False(table.IsActive);
            Assert.False(inside.gameObject.activeSelf);
            Assert.False(Events.UI.Other.OnInteriorOpen.lastParam2);
        }
    }
}
