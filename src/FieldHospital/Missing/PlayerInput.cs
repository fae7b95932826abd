/*
 * Builds the game's input actions at runtime from a compact table of map and action names. The
 * constructor turns that table into Input System JSON, loads it into one InputActionAsset, and
 * wraps each of its seven maps in a typed class. Each wrapper's SetCallbacks takes an interface
 * with one method per action of that map and hooks that method to the action's started, performed
 * and canceled events, first removing whatever the wrapper hooked before. A wrapper keeps only its
 * map and its list of hooked callbacks; the asset and its binding mask are shared by all wrappers.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    // The game's input actions, as Unity generates them from the .inputactions asset: one map per group, a callback interface per map.
    public class PlayerInput
    {
        /// <summary>
        /// One asset per PlayerInput instance holds every wrapper's map, so a binding mask set here
        /// reaches all seven maps.
        /// </summary>
        public InputActionAsset asset { get; }

        public UIActions UI { get; }
        public GeneralActions General { get; }
        public RadialUIActions RadialUI { get; }
        public CursorActions Cursor { get; }
        public CameraActions Camera { get; }
        public TooltipNavigationActions TooltipNavigation { get; }
        public SimpleAcceptDeclineActions SimpleAcceptDecline { get; }

        /// <summary>
        /// Reads and writes the asset's mask directly; null means no mask, so every binding is
        /// usable.
        /// </summary>
        public InputBinding? bindingMask
        {
            get => asset.bindingMask;
            set => asset.bindingMask = value;
        }

        public PlayerInput()
        {
            // FromJson creates a new asset on every construction, so two PlayerInput objects never
            // share actions; its actions stay disabled until a map's Enable is called.
            asset = InputActionAsset.FromJson(BuildJson());
            // FindActionMap with throwOnNotFound true throws instead of returning null, so each
            // name here must match the first word of a Maps entry exactly, or construction fails.
            UI = new UIActions(asset.FindActionMap("UI", true));
            General = new GeneralActions(asset.FindActionMap("General", true));
            RadialUI = new RadialUIActions(asset.FindActionMap("RadialUI", true));
            Cursor = new CursorActions(asset.FindActionMap("Cursor", true));
            Camera = new CameraActions(asset.FindActionMap("Camera", true));
            TooltipNavigation = new TooltipNavigationActions(asset.FindActionMap("TooltipNavigation", true));
            SimpleAcceptDecline = new SimpleAcceptDeclineActions(asset.FindActionMap("SimpleAcceptDecline", true));
        }

        /// <summary>
        /// Each entry is one map: the first space-separated word is the map name and each later
        /// word is one action, with a ":Value" suffix choosing the Value type. Words must be
        /// separated by single spaces and contain no quotes or backslashes, because BuildJson
        /// splits on every space and pastes names into JSON unescaped. The same action name in two
        /// maps, such as Cancel, MousePos or OtherInput2, gives two separate actions.
        /// </summary>
        private static readonly string[] Maps =
        {
            "UI Action Action_Mouse Action_Hold Action_Mouse_Hold OtherAction_Mouse OtherAction_Mouse_Hold MouseMiddle Cancel OtherInput1 OtherInput1_Hold OtherInput2 OtherInput2_Hold SwitchLeft SwitchRight Switch2Left Switch2Right Scroll1:Value Scroll2:Value MousePos:Value ScrollMouse:Value Navigate:Value Select Start SkipDialogue SkipCinematic OnEmergencyInput ScrollCredits UI_Quit",
            "General Cancel TimeScalePause TimeScale1 TimeScale2 TimeScale3 ShowQuestsToggle ShowLogToggle RadialUI RadialSpecific RadialTimescale SC_cui_workersAssignment SC_cui_workersList SC_cui_patients SC_cui_upgrades SC_cui_trains_resources SC_cui_trains_personel SC_cui_trains_schedule SC_cui_warehouse SC_cui_cemetery SC_cui_kitchen SC_CCS SC_Rehab SC_scouts SC_goToTrenches SC_goToCamp",
            "RadialUI NavigateGamepad:Value NavigateGamepadDpad:Value NavigateMouse:Value",
            "Cursor MousePos:Value MouseSelect GamepadSelect_0 GamepadSelect_1 GamepadSelect_2 GamepadSelect_3",
            "Camera Pan:Value Rotate:Value Zoom:Value RotationButton FreeMove MousePos:Value",
            "TooltipNavigation TooltipNavigateGamepad:Value TooltipNavigateGamepadStick:Value OtherInput2 ToggleTooltips CloseTooltips",
            "SimpleAcceptDecline Accept Decline",
        };

        // "Name" is a button action, "Name:Value" a value action.
        private static string BuildJson()
        {
            var maps = new List<string>();
            foreach (string map in Maps)
            {
                // parts[0] is the map name, which the loop from 1 skips. "Camera Pan:Value
                // Rotate:Value Zoom:Value RotationButton FreeMove MousePos:Value" splits into
                // seven parts, giving six actions.
                string[] parts = map.Split(' ');
                var actions = new List<string>();
                for (int i = 1; i < parts.Length; i++)
                {
                    // A name with no colon splits into one part and becomes a Button. With a
                    // colon, the text after the first colon is the type, and any further
                    // colon-separated text is dropped.
                    string[] action = parts[i].Split(':');
                    // For example, "Zoom:Value" becomes {"name":"Zoom","type":"Value"} and
                    // "FreeMove" becomes {"name":"FreeMove","type":"Button"}.
                    actions.Add("{\"name\":\"" + action[0] + "\",\"type\":\"" + (action.Length > 1 ? action[1] : "Button") + "\"}");
                }
                // Every map gets an empty bindings array, so the asset built here holds actions
                // with no controls bound to them. "SimpleAcceptDecline Accept Decline" yields a
                // map named SimpleAcceptDecline with two Button actions.
                maps.Add("{\"name\":\"" + parts[0] + "\",\"actions\":[" + string.Join(",", actions) + "],\"bindings\":[]}");
            }
            // The maps keep the table's order inside a single asset named PlayerInput.
            return "{\"name\":\"PlayerInput\",\"maps\":[" + string.Join(",", maps) + "]}";
        }

        /// <summary>
        /// Holds one action map and remembers each callback it hooked, so a later SetCallbacks
        /// removes exactly those and nothing another object added to the same actions.
        /// </summary>
        public abstract class ActionsBase
        {
            private readonly InputActionMap _map;
            /// <summary>
            /// Pairs each action with the delegate added to it; one entry stands for that delegate
            /// on all three phases.
            /// </summary>
            private readonly List<KeyValuePair<InputAction, Action<InputAction.CallbackContext>>> _bound = new List<KeyValuePair<InputAction, Action<InputAction.CallbackContext>>>();

            protected ActionsBase(InputActionMap map)
            {
                _map = map;
            }

            /// <summary>
            /// Enable and Disable switch the whole map, so every action in it starts or stops
            /// together; enabled reports the map's current state.
            /// </summary>
            public bool enabled => _map.enabled;

            public void Enable()
            {
                _map.Enable();
            }

            public void Disable()
            {
                _map.Disable();
            }

            /// <summary>
            /// Detaches every recorded delegate from all three phases and empties the list before
            /// looking at instance, so a null instance still clears the old callbacks. The return
            /// value then tells the caller whether to bind new ones.
            /// </summary>
            protected bool Unbind(object instance)
            {
                foreach (var pair in _bound)
                {
                    pair.Key.started -= pair.Value;
                    pair.Key.performed -= pair.Value;
                    pair.Key.canceled -= pair.Value;
                }
                _bound.Clear();
                return instance != null;
            }

            /// <summary>
            /// The same delegate is added to started, performed and canceled, so a handler can be
            /// called for each phase and must read context.phase to tell them apart.
            /// </summary>
            protected void Bind(string name, Action<InputAction.CallbackContext> callback)
            {
                // throwOnNotFound true makes a misspelled action name throw here rather than
                // silently binding nothing.
                InputAction action = _map.FindAction(name, true);
                action.started += callback;
                action.performed += callback;
                action.canceled += callback;
                // A second Bind of the same action adds a second entry; Unbind removes each
                // entry's delegate once, so both are removed.
                _bound.Add(new KeyValuePair<InputAction, Action<InputAction.CallbackContext>>(action, callback));
            }
        }

        /// <summary>
        /// Each method name is "On" plus the action name, which is why the OnEmergencyInput action
        /// gives OnOnEmergencyInput.
        /// </summary>
        public interface IUIActions
        {
            void OnAction(InputAction.CallbackContext context);
            void OnAction_Mouse(InputAction.CallbackContext context);
            void OnAction_Hold(InputAction.CallbackContext context);
            void OnAction_Mouse_Hold(InputAction.CallbackContext context);
            void OnOtherAction_Mouse(InputAction.CallbackContext context);
            void OnOtherAction_Mouse_Hold(InputAction.CallbackContext context);
            void OnMouseMiddle(InputAction.CallbackContext context);
            void OnCancel(InputAction.CallbackContext context);
            void OnOtherInput1(InputAction.CallbackContext context);
            void OnOtherInput1_Hold(InputAction.CallbackContext context);
            void OnOtherInput2(InputAction.CallbackContext context);
            void OnOtherInput2_Hold(InputAction.CallbackContext context);
            void OnSwitchLeft(InputAction.CallbackContext context);
            void OnSwitchRight(InputAction.CallbackContext context);
            void OnSwitch2Left(InputAction.CallbackContext context);
            void OnSwitch2Right(InputAction.CallbackContext context);
            void OnScroll1(InputAction.CallbackContext context);
            void OnScroll2(InputAction.CallbackContext context);
            void OnMousePos(InputAction.CallbackContext context);
            void OnScrollMouse(InputAction.CallbackContext context);
            void OnNavigate(InputAction.CallbackContext context);
            void OnSelect(InputAction.CallbackContext context);
            void OnStart(InputAction.CallbackContext context);
            void OnSkipDialogue(InputAction.CallbackContext context);
            void OnSkipCinematic(InputAction.CallbackContext context);
            void OnOnEmergencyInput(InputAction.CallbackContext context);
            void OnScrollCredits(InputAction.CallbackContext context);
            void OnUI_Quit(InputAction.CallbackContext context);
        }

        public sealed class UIActions : ActionsBase
        {
            public UIActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Replaces rather than adds: the previous instance's delegates are removed first, and
            /// passing null leaves the UI map with no callbacks from this wrapper.
            /// </summary>
            public void SetCallbacks(IUIActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                // Each string must equal an action name in the UI entry of Maps; the order of
                // these calls does not change which delegate each action gets.
                Bind("Action", instance.OnAction);
                Bind("Action_Mouse", instance.OnAction_Mouse);
                Bind("Action_Hold", instance.OnAction_Hold);
                Bind("Action_Mouse_Hold", instance.OnAction_Mouse_Hold);
                Bind("OtherAction_Mouse", instance.OnOtherAction_Mouse);
                Bind("OtherAction_Mouse_Hold", instance.OnOtherAction_Mouse_Hold);
                Bind("MouseMiddle", instance.OnMouseMiddle);
                Bind("Cancel", instance.OnCancel);
                Bind("OtherInput1", instance.OnOtherInput1);
                Bind("OtherInput1_Hold", instance.OnOtherInput1_Hold);
                Bind("OtherInput2", instance.OnOtherInput2);
                Bind("OtherInput2_Hold", instance.OnOtherInput2_Hold);
                Bind("SwitchLeft", instance.OnSwitchLeft);
                Bind("SwitchRight", instance.OnSwitchRight);
                Bind("Switch2Left", instance.OnSwitch2Left);
                Bind("Switch2Right", instance.OnSwitch2Right);
                Bind("Scroll1", instance.OnScroll1);
                Bind("Scroll2", instance.OnScroll2);
                Bind("MousePos", instance.OnMousePos);
                Bind("ScrollMouse", instance.OnScrollMouse);
                Bind("Navigate", instance.OnNavigate);
                Bind("Select", instance.OnSelect);
                Bind("Start", instance.OnStart);
                Bind("SkipDialogue", instance.OnSkipDialogue);
                Bind("SkipCinematic", instance.OnSkipCinematic);
                Bind("OnEmergencyInput", instance.OnOnEmergencyInput);
                Bind("ScrollCredits", instance.OnScrollCredits);
                Bind("UI_Quit", instance.OnUI_Quit);
            }
        }

        /// <summary>
        /// OnCancel here has the same signature as OnCancel in IUIActions, so a class implementing
        /// both interfaces has one OnCancel that receives callbacks from both maps unless it
        /// implements one explicitly.
        /// </summary>
        public interface IGeneralActions
        {
            void OnCancel(InputAction.CallbackContext context);
            void OnTimeScalePause(InputAction.CallbackContext context);
            void OnTimeScale1(InputAction.CallbackContext context);
            void OnTimeScale2(InputAction.CallbackContext context);
            void OnTimeScale3(InputAction.CallbackContext context);
            void OnShowQuestsToggle(InputAction.CallbackContext context);
            void OnShowLogToggle(InputAction.CallbackContext context);
            void OnRadialUI(InputAction.CallbackContext context);
            void OnRadialSpecific(InputAction.CallbackContext context);
            void OnRadialTimescale(InputAction.CallbackContext context);
            void OnSC_cui_workersAssignment(InputAction.CallbackContext context);
            void OnSC_cui_workersList(InputAction.CallbackContext context);
            void OnSC_cui_patients(InputAction.CallbackContext context);
            void OnSC_cui_upgrades(InputAction.CallbackContext context);
            void OnSC_cui_trains_resources(InputAction.CallbackContext context);
            void OnSC_cui_trains_personel(InputAction.CallbackContext context);
            void OnSC_cui_trains_schedule(InputAction.CallbackContext context);
            void OnSC_cui_warehouse(InputAction.CallbackContext context);
            void OnSC_cui_cemetery(InputAction.CallbackContext context);
            void OnSC_cui_kitchen(InputAction.CallbackContext context);
            void OnSC_CCS(InputAction.CallbackContext context);
            void OnSC_Rehab(InputAction.CallbackContext context);
            void OnSC_scouts(InputAction.CallbackContext context);
            void OnSC_goToTrenches(InputAction.CallbackContext context);
            void OnSC_goToCamp(InputAction.CallbackContext context);
        }

        public sealed class GeneralActions : ActionsBase
        {
            public GeneralActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Works like UIActions.SetCallbacks: it clears this map's earlier delegates, stops on
            /// null, then hooks all twenty-five actions of the General entry.
            /// </summary>
            public void SetCallbacks(IGeneralActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("Cancel", instance.OnCancel);
                Bind("TimeScalePause", instance.OnTimeScalePause);
                Bind("TimeScale1", instance.OnTimeScale1);
                Bind("TimeScale2", instance.OnTimeScale2);
                Bind("TimeScale3", instance.OnTimeScale3);
                Bind("ShowQuestsToggle", instance.OnShowQuestsToggle);
                Bind("ShowLogToggle", instance.OnShowLogToggle);
                // RadialUI is also the name of a separate map; this line binds the General map's
                // action of that name, and binding it touches only the General map.
                Bind("RadialUI", instance.OnRadialUI);
                Bind("RadialSpecific", instance.OnRadialSpecific);
                Bind("RadialTimescale", instance.OnRadialTimescale);
                Bind("SC_cui_workersAssignment", instance.OnSC_cui_workersAssignment);
                Bind("SC_cui_workersList", instance.OnSC_cui_workersList);
                Bind("SC_cui_patients", instance.OnSC_cui_patients);
                Bind("SC_cui_upgrades", instance.OnSC_cui_upgrades);
                Bind("SC_cui_trains_resources", instance.OnSC_cui_trains_resources);
                Bind("SC_cui_trains_personel", instance.OnSC_cui_trains_personel);
                Bind("SC_cui_trains_schedule", instance.OnSC_cui_trains_schedule);
                Bind("SC_cui_warehouse", instance.OnSC_cui_warehouse);
                Bind("SC_cui_cemetery", instance.OnSC_cui_cemetery);
                Bind("SC_cui_kitchen", instance.OnSC_cui_kitchen);
                Bind("SC_CCS", instance.OnSC_CCS);
                Bind("SC_Rehab", instance.OnSC_Rehab);
                Bind("SC_scouts", instance.OnSC_scouts);
                Bind("SC_goToTrenches", instance.OnSC_goToTrenches);
                Bind("SC_goToCamp", instance.OnSC_goToCamp);
            }
        }

        /// <summary>
        /// All three RadialUI actions are Value actions in the table, so their callbacks receive
        /// value changes through context.
        /// </summary>
        public interface IRadialUIActions
        {
            void OnNavigateGamepad(InputAction.CallbackContext context);
            void OnNavigateGamepadDpad(InputAction.CallbackContext context);
            void OnNavigateMouse(InputAction.CallbackContext context);
        }

        public sealed class RadialUIActions : ActionsBase
        {
            public RadialUIActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Uses the same replace-then-bind steps as the other wrappers, over the RadialUI map's
            /// three actions.
            /// </summary>
            public void SetCallbacks(IRadialUIActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("NavigateGamepad", instance.OnNavigateGamepad);
                Bind("NavigateGamepadDpad", instance.OnNavigateGamepadDpad);
                Bind("NavigateMouse", instance.OnNavigateMouse);
            }
        }

        /// <summary>
        /// MousePos also exists in the UI and Camera maps, so a class implementing several of these
        /// interfaces gets one OnMousePos for all of them unless it implements them explicitly.
        /// </summary>
        public interface ICursorActions
        {
            void OnMousePos(InputAction.CallbackContext context);
            void OnMouseSelect(InputAction.CallbackContext context);
            void OnGamepadSelect_0(InputAction.CallbackContext context);
            void OnGamepadSelect_1(InputAction.CallbackContext context);
            void OnGamepadSelect_2(InputAction.CallbackContext context);
            void OnGamepadSelect_3(InputAction.CallbackContext context);
        }

        public sealed class CursorActions : ActionsBase
        {
            public CursorActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Hooks MousePos as a Value action, and MouseSelect and the four gamepad selects as
            /// Button actions, matching how the Cursor entry of Maps types them.
            /// </summary>
            public void SetCallbacks(ICursorActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("MousePos", instance.OnMousePos);
                Bind("MouseSelect", instance.OnMouseSelect);
                Bind("GamepadSelect_0", instance.OnGamepadSelect_0);
                Bind("GamepadSelect_1", instance.OnGamepadSelect_1);
                Bind("GamepadSelect_2", instance.OnGamepadSelect_2);
                Bind("GamepadSelect_3", instance.OnGamepadSelect_3);
            }
        }

        /// <summary>
        /// Pan, Rotate, Zoom and MousePos are Value actions; RotationButton and FreeMove are
        /// Buttons.
        /// </summary>
        public interface ICameraActions
        {
            void OnPan(InputAction.CallbackContext context);
            void OnRotate(InputAction.CallbackContext context);
            void OnZoom(InputAction.CallbackContext context);
            void OnRotationButton(InputAction.CallbackContext context);
            void OnFreeMove(InputAction.CallbackContext context);
            void OnMousePos(InputAction.CallbackContext context);
        }

        public sealed class CameraActions : ActionsBase
        {
            public CameraActions(InputActionMap map) : base(map)
            {
            }

            public void SetCallbacks(ICameraActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("Pan", instance.OnPan);
                Bind("Rotate", instance.OnRotate);
                Bind("Zoom", instance.OnZoom);
                Bind("RotationButton", instance.OnRotationButton);
                Bind("FreeMove", instance.OnFreeMove);
                // Camera's MousePos is its own action, distinct from the UI and Cursor ones, and
                // it is enabled and disabled only with the Camera map.
                Bind("MousePos", instance.OnMousePos);
            }
        }

        public interface ITooltipNavigationActions
        {
            void OnTooltipNavigateGamepad(InputAction.CallbackContext context);
            void OnTooltipNavigateGamepadStick(InputAction.CallbackContext context);
            /// <summary>
            /// Shares its name and signature with IUIActions.OnOtherInput2 while belonging to
            /// another map's action.
            /// </summary>
            void OnOtherInput2(InputAction.CallbackContext context);
            void OnToggleTooltips(InputAction.CallbackContext context);
            void OnCloseTooltips(InputAction.CallbackContext context);
        }

        public sealed class TooltipNavigationActions : ActionsBase
        {
            public TooltipNavigationActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Binds the five TooltipNavigation actions after clearing this wrapper's earlier ones;
            /// a null instance only clears.
            /// </summary>
            public void SetCallbacks(ITooltipNavigationActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("TooltipNavigateGamepad", instance.OnTooltipNavigateGamepad);
                Bind("TooltipNavigateGamepadStick", instance.OnTooltipNavigateGamepadStick);
                Bind("OtherInput2", instance.OnOtherInput2);
                Bind("ToggleTooltips", instance.OnToggleTooltips);
                Bind("CloseTooltips", instance.OnCloseTooltips);
            }
        }

        /// <summary>
        /// Both actions are Buttons in the table.
        /// </summary>
        public interface ISimpleAcceptDeclineActions
        {
            void OnAccept(InputAction.CallbackContext context);
            void OnDecline(InputAction.CallbackContext context);
        }

        public sealed class SimpleAcceptDeclineActions : ActionsBase
        {
            public SimpleAcceptDeclineActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// As in every wrapper, a second call with another instance drops the first instance's
            /// Accept and Decline handlers before hooking the new ones.
            /// </summary>
            public void SetCallbacks(ISimpleAcceptDeclineActions instance)
            {
                if (!Unbind(instance))
                {
                    return;
                }
                Bind("Accept", instance.OnAccept);
                Bind("Decline", instance.OnDecline);
            }
        }
    }
}
