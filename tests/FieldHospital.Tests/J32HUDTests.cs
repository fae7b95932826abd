/*
 * Exercises the field hospital HUD end to end: each test builds just enough of a scene in code,
 * injects private fields by reflection with PlayerLoop.SetField, advances frames or seconds with
 * PlayerLoop, and drives input and game events through J07Rig and the static Base events. The
 * covered paths are the gamepad radial menu, hover tooltips, choice prompts, queued info entries,
 * the in-game menu, child panels, building views and CUI screens. They share static state:
 * HUDView.Current, GameSpeedManager pause markers, RTSCamera bounds,
 * HUDRadialView.SelectedInstance and static event handlers. The usual order is to inject fields
 * while objects are inactive, run one frame so the HUD initializes, then act and assert.
 */
using System;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // No game class derives from HUDViewChild yet; a minimal one stands where a prefab would put one under its view.
    public class J32ChildPanel : HUDViewChild
    {
        /// <summary>
        /// Counts calls to Activate, so the test can check that a view activates its children
        /// exactly once.
        /// </summary>
        public int Activations;
        /// <summary>
        /// Counts calls to Deactivate; it is checked the same way as Activations.
        /// </summary>
        public int Deactivations;
        /// <summary>
        /// Holds the input types this panel accepted, in arrival order.
        /// </summary>
        public System.Collections.Generic.List<string> Inputs = new System.Collections.Generic.List<string>();

        public override void Activate() { Activations++; }
        public override void Deactivate() { Deactivations++; }
        /// <summary>
        /// Does nothing; the test only checks activation and input routing.
        /// </summary>
        public override void Refresh() { }

        /// <summary>
        /// Records the input type, then leaves the return value to the base class so routing
        /// behaves as it would without the override.
        /// </summary>
        public override bool TryInvokeInput(string type, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Records only performed callbacks, not started or canceled phases, and only while the
            // panel is interactible. A press sent to a closed panel therefore leaves Inputs empty.
            if (context.performed && IsInteractible) Inputs.Add(type);
            return base.TryInvokeInput(type, context);
        }
    }

    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor and Dispose wrap each test.
    /// </summary>
    public class J32HUDTests : IDisposable
    {
        /// <summary>
        /// Clears the rig and lifts any total pause before the test. A test that failed earlier and
        /// left static HUD or speed state behind then cannot affect this one.
        /// </summary>
        public J32HUDTests()
        {
            J07Rig.Reset();
            GameSpeedManager.UnpauseTotal();
        }

        /// <summary>
        /// Runs the same reset after the test, because pause markers, views and cameras are static
        /// and outlive the test instance.
        /// </summary>
        public void Dispose()
        {
            J07Rig.Reset();
            GameSpeedManager.UnpauseTotal();
        }

        /// <summary>
        /// Builds a tab button under parent. The Unity Button is added first, so the HUDButton goes
        /// onto an object that already carries one.
        /// </summary>
        private static HUDButton Button(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent);
            go.AddComponent<Button>();
            return go.AddComponent<HUDButton>();
        }

        // A radial entry prefab as the HUD holds it: icon, canvas group, selection marker and tutorial marker.
        private static GameObject RadialPrefab<T>() where T : HUDRadialInstance
        {
            // The entry needs a RectTransform because the radial places its entries in UI space.
            GameObject go = new GameObject(typeof(T).Name, typeof(RectTransform));
            // Keeping the prefab inactive defers Awake and OnEnable of the components added next
            // until the fields below are injected.
            go.SetActive(false);
            T instance = go.AddComponent<T>();
            PlayerLoop.SetField(instance, "optionIcon", new GameObject("Icon").AddComponent<Image>());
            PlayerLoop.SetField(instance, "cGroup", go.AddComponent<CanvasGroup>());
            PlayerLoop.SetField(instance, "selectionMarker", new GameObject("Marker").AddComponent<CanvasGroup>());
            // The timescale entry is the only type that gets no tutorialMarker field; the other
            // three get one.
            if (typeof(T) != typeof(HUDRadialInstanceTimescale))
            {
                PlayerLoop.SetField(instance, "tutorialMarker", new GameObject("Tutorial"));
            }
            return go;
        }

        /// <summary>
        /// Builds the radial view inactive under the HUD, with every serialized reference it reads
        /// filled in. This includes one prefab per entry type: CUI, camera state, camera jump and
        /// timescale.
        /// </summary>
        private static HUDRadialView Radial(Transform hud)
        {
            HUDRadialView radial = J07Rig.Inactive("Radial", hud).AddComponent<HUDRadialView>();
            PlayerLoop.SetField(radial, "radialsParent", new GameObject("Radials", typeof(RectTransform)).transform);
            // Three text fields get a TextMeshProUGUI each, set through the same reflective setter
            // by field name.
            foreach (string text in new[] { "title", "selectionName", "selectionInfo" })
            {
                PlayerLoop.SetField(radial, text, new GameObject(text).AddComponent<TMPro.TextMeshProUGUI>());
            }
            PlayerLoop.SetField(radial, "selectionImage", new GameObject("Selection").AddComponent<Image>());
            PlayerLoop.SetField(radial, "selectionArrowRoot", new GameObject("ArrowRoot").transform);
            PlayerLoop.SetField(radial, "selectionArrow", new GameObject("Arrow", typeof(RectTransform)).transform);
            PlayerLoop.SetField(radial, "dpadRadialImage", new GameObject("DPad").AddComponent<CanvasGroup>());
            // The radius and lerpSpeed values are fixed here so entry placement and selection
            // easing are deterministic from run to run.
            PlayerLoop.SetField(radial, "radius", 100f);
            PlayerLoop.SetField(radial, "lerpSpeed", 0.1f);
            PlayerLoop.SetField(radial, "cuiElementPrefab", RadialPrefab<HUDRadialInstanceCUI>());
            PlayerLoop.SetField(radial, "cameraStateElementPrefab", RadialPrefab<HUDRadialInstanceCameraState>());
            PlayerLoop.SetField(radial, "cameraJumpElementPrefab", RadialPrefab<HUDRadialInstanceCameraJump>());
            PlayerLoop.SetField(radial, "timescaleElementPrefab", RadialPrefab<HUDRadialInstanceTimescale>());
            return radial;
        }

        [Fact]
        public void The_gamepad_radial_picks_a_camera_jump_and_the_camera_moves_to_that_region()
        {
            PlayerHuman human = J07Rig.Players();
            human.SetInputToGamepad();
            RTSCameraFH camera = (RTSCameraFH)RTSCamera.Instance;
            // Registers one extra camera region rooted at x = 300. The loop lets more roots be
            // added, but only one is added here.
            foreach (Vector3 root in new[] { new Vector3(300f, 0f, 0f) })
            {
                RTSCamera.AddBounds(new GameObject("Bounds").AddComponent<CameraBounds>(), root);
            }
            // Starts on the region before the last. For example, if BoundsCount is 3 after the
            // add, the camera uses index 1, and a working jump must switch to index 2, the region
            // at x = 300.
            RTSCamera.ApplyCameraBounds(RTSCamera.BoundsCount - 2);
            GameObject hud = J07Rig.HudRoot();
            HUDRadialView radial = Radial(hud.transform);
            // The CUI view is created now but activated only at the end, to show that an open view
            // blocks the radial.
            CommonUI cui = J07Rig.View<CommonUI>("CUI", hud.transform);
            // One frame lets the HUD, radial and CUI initialize with the injected fields before
            // any input arrives.
            PlayerLoop.Frame();

            // Holding this action opens the radial; releasing it confirms whatever is selected.
            UnityEngine.InputSystem.InputAction open = J07Rig.Action("General", "RadialSpecific");
            open.Trigger();
            // Half a second gives the radial time to open and lay out its entries.
            PlayerLoop.RunSeconds(0.5f);
            Assert.True(radial.gameObject.activeSelf);
            // Reaches through two private members, the radial's _specificRadial object and its
            // _instances list, to read the entries that were built.
            System.Collections.Generic.List<HUDRadialInstance> entries = PlayerLoop.GetField<System.Collections.Generic.List<HUDRadialInstance>>(PlayerLoop.GetField<object>(radial, "_specificRadial"), "_instances");
            // Takes the first camera-jump entry the radial currently shows. If none is active,
            // Find returns null and the next line throws before any assertion runs.
            HUDRadialInstance jump = entries.Find(e => e is HUDRadialInstanceCameraJump && e.ShouldBeActive);
            // Pushes the gamepad stick toward the entry's own angle, so the radial's
            // angle-to-entry mapping must return this same entry.
            J07Rig.Action("RadialUI", "NavigateGamepad").Trigger(jump.Angle);
            PlayerLoop.RunSeconds(0.2f);
            // SelectedInstance is static, so this checks the radial's global selection rather than
            // a per-view field.
            Assert.Same(jump, HUDRadialView.SelectedInstance);
            // Releasing the held open action confirms the selected jump and closes the radial.
            open.Release();
            PlayerLoop.RunSeconds(0.5f);

            // The jump switches the camera to the last region, the one added above, and moves the
            // camera to x = 300 to within three decimal places.
            Assert.Equal(RTSCamera.BoundsCount - 1, RTSCamera.GetCurrentlyUsedBounds());
            Assert.Equal(300f, camera.transform.position.x, 3);
            Assert.False(radial.gameObject.activeSelf);

            // With a view that blocks radials open, the radial stays shut.
            cui.Activate();
            open.Trigger();
            PlayerLoop.RunSeconds(0.5f);
            Assert.False(radial.gameObject.activeSelf);
            open.Release();
        }

        // The tooltip layer of the HUD canvas: TooltipManager with its parent and the "UI_Tooltip" pool.
        private static TooltipManager Tooltips(Transform hud)
        {
            // A Canvas is added to the HUD root so the tooltips have a canvas to live on.
            hud.gameObject.AddComponent<Canvas>();
            GameObject prefab = new GameObject("UI_Tooltip", typeof(RectTransform));
            // The prefab stays inactive while its Tooltip fields are filled, so copies taken from
            // the pool start with every reference set.
            prefab.SetActive(false);
            Tooltip tooltip = prefab.AddComponent<Tooltip>();
            foreach (string text in new[] { "tooltipTitle", "tooltipDesc", "moraleText" })
            {
                GameObject t = new GameObject(text, typeof(RectTransform));
                t.transform.SetParent(prefab.transform);
                t.AddComponent<TMPro.TextMeshProUGUI>();
                // The TextFormattable is added after the TextMeshProUGUI on the same object, and
                // that TextFormattable becomes the tooltip field.
                PlayerLoop.SetField(tooltip, text, t.AddComponent<TextFormattable>());
            }
            PlayerLoop.SetField(tooltip, "timerText", new GameObject("Timer").AddComponent<TMPro.TextMeshProUGUI>());
            foreach (string part in new[] { "rectTransform", "rootImage", "connector" })
            {
                GameObject t = new GameObject(part, typeof(RectTransform));
                t.transform.SetParent(prefab.transform);
                // The cast to object is needed because Transform and Image share no conditional
                // type. The rectTransform field gets the transform; the other two parts get a new
                // Image.
                PlayerLoop.SetField(tooltip, part, part == "rectTransform" ? (object)t.transform : t.AddComponent<Image>());
            }
            // Registers the prefab with the object pool under the same name the manager is given
            // below.
            ObjectPool.RegisterPrefab("UI_Tooltip", prefab);
            GameObject go = J07Rig.Inactive("Tooltips", hud);
            TooltipManager manager = go.AddComponent<TooltipManager>();
            // The name must match the key passed to ObjectPool.RegisterPrefab above.
            PlayerLoop.SetField(manager, "tooltipPrefabName", "UI_Tooltip");
            GameObject parent = new GameObject("TooltipParent", typeof(RectTransform));
            parent.transform.SetParent(hud);
            PlayerLoop.SetField(manager, "tooltipParent", parent.transform);
            // The manager is activated only after its prefab name and parent are injected, so its
            // enable step sees both.
            go.SetActive(true);
            return manager;
        }

        [Fact]
        public void Hovering_a_building_shows_its_tooltip_from_Lang_and_dehovering_hides_it()
        {
            PlayerHuman human = J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            TooltipManager tooltips = Tooltips(hud.transform);
            ActorBuilding cemetery = human.Actors.FindBuilding("cemetery");
            // Centres the camera on the cemetery, so the screen-centre cursor below lands on that
            // building.
            RTSCamera.TeleportTo(cemetery.transform.position, 0f, 0f, true);
            TooltipComponent onBuilding = cemetery.gameObject.AddComponent<TooltipComponent>();
            // The tooltip key is set after AddComponent but before the first frame, so the
            // component reads it when the HUD runs.
            PlayerLoop.SetField(onBuilding, "tooltipKey", "T_ward_red");
            GameObject label = new GameObject("RationsLabel", typeof(RectTransform));
            label.transform.SetParent(hud.transform);
            // The label is kept inactive while its key is injected, then activated, so its enable
            // step sees the key.
            label.SetActive(false);
            TooltipComponent onLabel = label.AddComponent<TooltipComponent>();
            PlayerLoop.SetField(onLabel, "tooltipKey", "food_half_rations");
            label.SetActive(true);
            HUDEmpty view = J07Rig.View<HUDEmpty>("View", hud.transform);
            // A HUDEmpty view exists but stays inactive until the end; the tooltip on the label is
            // only expected while no view is open.
            PlayerLoop.Frame();

            J07Rig.Action("Cursor", "MousePos").Trigger(new Vector2(Screen.width / 2f, Screen.height / 2f));
            PlayerLoop.Frame();
            Assert.Same(cemetery, human.Selection.GetHover());
            Tooltip[] shown = hud.GetComponentsInChildren<Tooltip>();
            // Exactly one tooltip is shown, the building's, with its title looked up from the key
            // T_ward_red.
            Assert.Single(shown);
            Assert.Equal("Surgical ward", PlayerLoop.GetField<TextFormattable>(shown[0], "tooltipTitle").text);

            onLabel.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            // A UI label tooltip can show alongside the world tooltip, giving two tooltip
            // instances.
            Assert.Equal(2, hud.GetComponentsInChildren<Tooltip>().Length);

            // Moves the cursor far from the building so the world hover ends, and exits the label.
            // After one frame no tooltip remains under the HUD.
            J07Rig.Action("Cursor", "MousePos").Trigger(new Vector2(5f, 5f));
            onLabel.OnPointerExit(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            PlayerLoop.Frame();
            Assert.Empty(hud.GetComponentsInChildren<Tooltip>());

            // A label left without a key, and a plain label while a view is open, show nothing.
            GameObject bare = new GameObject("BareLabel", typeof(RectTransform));
            bare.transform.SetParent(hud.transform);
            // This component never gets a tooltipKey, so hovering it must show nothing.
            TooltipComponent onBare = bare.AddComponent<TooltipComponent>();
            PlayerLoop.Frame();
            onBare.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Assert.Empty(hud.GetComponentsInChildren<Tooltip>());
            // Once a view is active, hovering the keyed label must also show nothing.
            view.Activate();
            onLabel.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Assert.Empty(hud.GetComponentsInChildren<Tooltip>());
        }

        /// <summary>
        /// A fixed prompt whose Header and Body are localisation keys; it has no image and a zero
        /// timer.
        /// </summary>
        private sealed class Prompt : ICommunicateChoiceCallback
        {
            public string Header => "ADM_U1";
            public string Body => "ADM_U1_desc";
            public Sprite Image => null;
            public int Timer => 0;
        }

        /// <summary>
        /// Creates a TextMeshProUGUI with a TextFormattable over it under parent, the pairing the
        /// views read their text from.
        /// </summary>
        private static TextFormattable Text(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            go.AddComponent<TMPro.TextMeshProUGUI>();
            return go.AddComponent<TextFormattable>();
        }

        [Fact]
        public void A_choice_prompt_opens_with_its_options_and_the_chosen_one_reaches_the_callback()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDDecisionView view = J07Rig.View<HUDDecisionView>("Decision", hud.transform);
            PlayerLoop.SetField(view, "header", new GameObject("Header").AddComponent<TMPro.TextMeshProUGUI>());
            PlayerLoop.SetField(view, "contents", Text("Contents", view.transform));
            PlayerLoop.SetField(view, "timeRemainingParent", new GameObject("Timer"));
            PlayerLoop.SetField(view, "backgroundImage", new GameObject("Background").AddComponent<Image>());
            // Three option slots, one for each choice added below. Each slot carries a Button, a
            // HUDButton and header, preview and description texts.
            HUDDecisionViewOption[] options = new HUDDecisionViewOption[3];
            for (int i = 0; i < options.Length; i++)
            {
                GameObject go = new GameObject("Option" + i, typeof(RectTransform));
                go.transform.SetParent(view.transform);
                go.AddComponent<Button>();
                go.AddComponent<HUDButton>();
                options[i] = go.AddComponent<HUDDecisionViewOption>();
                PlayerLoop.SetField(options[i], "header", Text("Header", go.transform));
                PlayerLoop.SetField(options[i], "previewHeader", Text("Preview", go.transform));
                PlayerLoop.SetField(options[i], "description", Text("Description", go.transform));
            }
            PlayerLoop.SetField(view, "options", options);
            // The prefab holds the prompt active: its options find their view when the HUD initializes them.
            view.gameObject.SetActive(true);
            PlayerLoop.Frame();
            // Before any prompt arrives, the options are hidden.
            Assert.False(options[0].gameObject.activeSelf);

            Prompt prompt = new Prompt();
            // -1 means no option has reached the callback yet.
            int chosen = -1;
            // Ignores option events meant for any other prompt, so only this prompt's choice is
            // recorded.
            Action<string, ICommunicateChoiceCallback, int> onOption = (marker, callback, id) => { if (callback == prompt) chosen = id; };
            Base.Events.Generic.ChoicePrompt.OnOption += onOption;
            // The handler is on a static event, so it is removed in finally even if an assertion
            // fails.
            try
            {
                // Choices are queued before OnOpen. Their order sets the slot each one fills, and
                // options[1] is asserted to show the second.
                Base.Events.Generic.ChoicePrompt.OnAddChoice.Invoke(new Base.GenericEvents.ChoicePromptHolder.CommunicateChoiceInfo("Operate", "", "", true));
                Base.Events.Generic.ChoicePrompt.OnAddChoice.Invoke(new Base.GenericEvents.ChoicePromptHolder.CommunicateChoiceInfo("Send home", "", "Ward full"));
                Base.Events.Generic.ChoicePrompt.OnAddChoice.Invoke(new Base.GenericEvents.ChoicePromptHolder.CommunicateChoiceInfo("Wait"));
                // Opening the prompt makes the decision view current and sets the DecisionView
                // pause marker.
                Base.Events.Generic.ChoicePrompt.OnOpen.Invoke(prompt, true, false);
                PlayerLoop.Frame();

                Assert.Same(view, HUDView.Current);
                // The header and body show the prompt's keys translated, not the raw keys.
                Assert.Equal("Admission tent upgrade 1", PlayerLoop.GetField<TMPro.TMP_Text>(view, "header").text);
                Assert.Equal("Improves the admission tent.", PlayerLoop.GetField<TextFormattable>(view, "contents").text);
                Assert.Equal("Send home", PlayerLoop.GetField<TextFormattable>(options[1], "header").text);
                Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.DecisionView));

                // The locked option does nothing; the open one closes the prompt with its index.
                options[1].OnClick();
                Assert.Equal(-1, chosen);
                Assert.Same(view, HUDView.Current);
                // Clicking the third option sends id 2 through OnOption to the handler, then
                // closes the view, hides the options and lifts the pause.
                options[2].OnClick();
                PlayerLoop.Frame();
                Assert.Equal(2, chosen);
                Assert.Null(HUDView.Current);
                Assert.False(options[0].gameObject.activeSelf);
                Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.DecisionView));
            }
            finally
            {
                Base.Events.Generic.ChoicePrompt.OnOption -= onOption;
            }
        }

        [Fact]
        public void Queued_info_entries_show_one_after_another_and_the_last_closes_the_view()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDInfoView info = J07Rig.View<HUDInfoView>("Info", hud.transform);
            TextFormattable header = Text("Header", info.transform);
            PlayerLoop.SetField(info, "header", header);
            PlayerLoop.SetField(info, "description", Text("Description", info.transform));
            GameObject imageParent = new GameObject("ImageParent", typeof(RectTransform));
            imageParent.transform.SetParent(info.transform);
            GameObject imageGo = new GameObject("Image", typeof(RectTransform));
            imageGo.transform.SetParent(imageParent.transform);
            // The image sits under its own parent object, which is placed under the info view.
            PlayerLoop.SetField(info, "image", imageGo.AddComponent<Image>());
            PlayerLoop.SetField(info, "videoPlayer", new GameObject("Video").AddComponent<UnityEngine.Video.VideoPlayer>());
            GameObject next = new GameObject("Next");
            GameObject prev = new GameObject("Prev");
            PlayerLoop.SetField(info, "nextEntryControlParent", next);
            PlayerLoop.SetField(info, "prevEntryControlParent", prev);
            GameObject close = new GameObject("Close");
            close.AddComponent<TMPro.TextMeshProUGUI>();
            // The close text is a TextLocalised placed over a TextMeshProUGUI.
            PlayerLoop.SetField(info, "closeText", close.AddComponent<TextLocalised>());
            // One frame lets the info view initialize before entries are queued.
            PlayerLoop.Frame();
            int closed = 0;
            Action onClose = () => closed++;
            // OnClose is static, so the counter is removed again in finally.
            Base.Events.Generic.Info.OnClose += onClose;
            try
            {
                // Two entries are queued before the frame that opens the view, so the first is
                // shown and a second waits behind it.
                Base.Events.Generic.Info.OnQueue.Invoke("ADM_U1", "ADM_U1_desc", null, null);
                Base.Events.Generic.Info.OnQueue.Invoke("ADM_U2", "ADM_U2_bonus", null, null);
                PlayerLoop.Frame();
                Assert.Same(info, HUDView.Current);
                // The header shows the queued key as given, ADM_U1.
                Assert.Equal("ADM_U1", header.text);
                // On the first of two entries, only the next control is visible; on the last, only
                // the previous control.
                Assert.True(next.activeSelf);
                Assert.False(prev.activeSelf);

                // A click right after opening is held back; one later moves on.
                J07Rig.Press("UI", "Action");
                Assert.Equal("ADM_U1", header.text);
                // After half a second a press is accepted and moves on to the second entry.
                PlayerLoop.RunSeconds(0.5f);
                J07Rig.Press("UI", "Action");
                Assert.Equal("ADM_U2", header.text);
                Assert.False(next.activeSelf);
                Assert.True(prev.activeSelf);

                PlayerLoop.RunSeconds(0.5f);
                // A press on the last entry closes the view, and the close event fires exactly
                // once.
                J07Rig.Press("UI", "Action");
                PlayerLoop.Frame();
                Assert.Null(HUDView.Current);
                Assert.Equal(1, closed);
            }
            finally
            {
                Base.Events.Generic.Info.OnClose -= onClose;
            }
        }

        [Fact]
        public void The_start_key_opens_the_in_game_menu_paused_and_a_later_press_closes_it()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            // The main view has no parent and is passed to J07Rig.View as a subview of the in-game
            // menu.
            HUDEmpty main = J07Rig.View<HUDEmpty>("Main", null);
            HUDIGM igm = J07Rig.View<HUDIGM>("IGM", hud.transform, main);
            PlayerLoop.Frame();

            // Start opens the menu. The menu becomes current, its main subview becomes active, the
            // UI pause marker is set and camera panning is blocked.
            J07Rig.Press("UI", "Start");
            PlayerLoop.Frame();
            Assert.Same(igm, HUDView.Current);
            Assert.True(main.gameObject.activeSelf);
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.UI));
            Assert.True(CameraMainControls.PanningBlocked);

            // A second press right away is taken as the same toggle.
            J07Rig.Press("UI", "Start");
            Assert.Same(igm, HUDView.Current);
            PlayerLoop.RunSeconds(0.5f);
            // Half a second later a Start press closes the menu and clears the pause marker and
            // the panning block.
            J07Rig.Press("UI", "Start");
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.UI));
            Assert.False(CameraMainControls.PanningBlocked);
        }

        [Fact]
        public void A_view_carries_its_child_panels_open_shut_and_hands_them_its_input()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDEmpty view = J07Rig.View<HUDEmpty>("View", hud.transform);
            J32ChildPanel child = new GameObject("ChildPanel").AddComponent<J32ChildPanel>();
            child.transform.SetParent(view.transform);
            // The child list is injected directly; this view has no other child panels.
            PlayerLoop.SetField(view, "childrenViews", new HUDViewChild[] { child });
            PlayerLoop.Frame();
            // Before the view opens, the child is not interactible.
            Assert.False(child.IsInteractible);

            // Activating the view activates the child once and makes it interactible.
            view.Activate();
            PlayerLoop.Frame();
            Assert.Equal(1, child.Activations);
            Assert.True(child.IsInteractible);
            // An input sent while the view is open reaches the child, which records it.
            J07Rig.Press("UI", "OtherInput1");
            Assert.Equal(new[] { "OtherInput1" }, child.Inputs);

            // Deactivating the view deactivates the child and takes away its interactibility.
            view.Deactivate();
            Assert.Equal(1, child.Deactivations);
            Assert.False(child.IsInteractible);
        }

        [Fact]
        public void Selecting_a_building_opens_its_view_with_the_default_subview_and_deselecting_closes_it()
        {
            PlayerHuman human = J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDEmpty overview = J07Rig.View<HUDEmpty>("Overview", null);
            HUDEmpty staff = J07Rig.View<HUDEmpty>("Staff", null);
            // Overview and Staff are passed as this building view's subviews, in that order.
            HUDBuildingView kitchenView = J07Rig.View<HUDBuildingView>("KitchenView", hud.transform, overview, staff);
            // Subview index 0, overview, is the default opened on selection.
            PlayerLoop.SetField(kitchenView, "mainSubViews", 0);
            // This view answers to buildings of type "cemetery", and the building found below is
            // of that type.
            PlayerLoop.SetField(kitchenView, "buildingType", "cemetery");
            // A second building view for another type must stay shut when the cemetery is
            // selected.
            HUDBuildingView otherView = J07Rig.View<HUDBuildingView>("BarracksView", hud.transform);
            PlayerLoop.SetField(otherView, "buildingType", "barracks");
            ActorBuilding kitchen = human.Actors.FindBuilding("cemetery");
            PlayerLoop.Frame();

            // Selecting the building opens the view for its type. The view holds the building,
            // shows only the default subview and blocks cursor selection.
            human.Selection.Select(kitchen);
            PlayerLoop.Frame();
            Assert.Same(kitchenView, HUDView.Current);
            Assert.Same(kitchen, kitchenView.Building);
            Assert.True(overview.gameObject.activeSelf);
            Assert.False(staff.gameObject.activeSelf);
            Assert.False(otherView.gameObject.activeSelf);
            Assert.True(PlayerCursorController.HUDBlockSelection);

            // Clearing the selection closes the view and lifts the selection block.
            human.Selection.ClearSelection();
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(kitchenView.gameObject.activeSelf);
            Assert.False(PlayerCursorController.HUDBlockSelection);
        }

        [Fact]
        public void A_CUI_screen_opens_by_id_pauses_the_game_and_an_unknown_id_opens_the_first()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDEmpty patients = J07Rig.View<HUDEmpty>("Patients", null);
            HUDEmpty upgrades = J07Rig.View<HUDEmpty>("Upgrades", null);
            // Patients and Upgrades are passed as the CUI's subviews.
            CommonUI cui = J07Rig.View<CommonUI>("CUI", hud.transform, patients, upgrades);
            PlayerLoop.SetField(cui, "subviewIcon", new GameObject("Icon").AddComponent<Image>());
            // CommonUIData is a non-public nested type, so the config array is built through
            // reflection and Array.CreateInstance.
            Type dataType = typeof(CommonUI).GetNestedType("CommonUIData", System.Reflection.BindingFlags.NonPublic);
            Array config = Array.CreateInstance(dataType, 2);
            string[] keys = { "cui_patients", "cui_upgrades" };
            HUDView[] views = { patients, upgrades };
            // Each entry links a screen id key to its subview and its own tab button.
            for (int i = 0; i < 2; i++)
            {
                object data = Activator.CreateInstance(dataType);
                dataType.GetField("key").SetValue(data, keys[i]);
                dataType.GetField("value").SetValue(data, views[i]);
                dataType.GetField("button").SetValue(data, Button("Tab" + i, cui.transform));
                config.SetValue(data, i);
            }
            PlayerLoop.SetField(cui, "config", config);
            PlayerLoop.Frame();

            // Calling by id opens the CUI on the matching subview only, sets the CommonUI pause
            // marker and blocks panning.
            Events.UI.Other.OnCallCUI.Invoke("cui_upgrades");
            PlayerLoop.Frame();
            Assert.Same(cui, HUDView.Current);
            Assert.True(upgrades.gameObject.activeSelf);
            Assert.False(patients.gameObject.activeSelf);
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.CommonUI));
            Assert.True(CameraMainControls.PanningBlocked);

            // The same id again closes the screen and the game runs on.
            Events.UI.Other.OnCallCUI.Invoke("cui_upgrades");
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.CommonUI));
            Assert.False(CameraMainControls.PanningBlocked);

            // An unknown id falls back to the first config entry, so the patients subview is
            // shown.
            Events.UI.Other.OnCallCUI.Invoke("cui_no_such_screen");
            PlayerLoop.Frame();
            Assert.True(patients.gameObject.activeSelf);
        }
    }
}
