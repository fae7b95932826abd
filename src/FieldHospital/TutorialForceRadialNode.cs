/*
 * Forces the player to pick one radial menu entry during the tutorial. FireTutorial sets the
 * static HUDRadialView.TutorialForcedRadial and opens the radials. It then subscribes to the
 * pointer event or to the gamepad event, depending on the device in use. A selection ends the node
 * only when it matches the localized name of the forced key, and the handler first clears the
 * forced key and unsubscribes. The "Break" action ends the node early, and after a load the setup
 * runs again.
 */
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialForceRadialNode : ActionNode, IEventNode
    {
        public TutorialForceRadialNode(NodeData data) : base(data) { }
        #region Event Node
        protected override void CreateActions()
        {
            base.CreateActions();
            // Registers Break so that the graph can call it by the name "Break".
            _actions["Break"] = Break;
        }

        public override void Begin()
        {
            base.Begin();
            FireTutorial();
        }

        void FireTutorial()
        {
            string radial = GetLinkedString("radial");
            // "Trenches" becomes "CameraJump_1" and "City" becomes "CameraJump_0"; any other value
            // is used unchanged.
            HUDRadialView.TutorialForcedRadial = radial == "Trenches" ? "CameraJump_1" : radial == "City" ? "CameraJump_0" : radial;
            ToggleRadials(true);
            
            // Only one of the two navigate events is subscribed, chosen by the input device in use
            // when FireTutorial runs.
            if (!PlayerAgentBase.GamepadInUse)
            {
                NodeThread.Current.SubscribeToEvent(Events.UI.Radials.OnRadialNavigatePointer, this, OnPCRadialSelected);
                Base.MonoSingleton<HUDRadialPC>.Instance.ToggleBackground(true);
            }
            else
            {
                NodeThread.Current.SubscribeToEvent(Events.UI.Radials.OnRadialNavigateGamepad, this, OnRadialSelected);
            }
        }

        void OnRadialSelected()
        {
            // Selections are matched by their displayed text, with InfoName compared against
            // GameData.Lang for the forced key; a null selection is ignored.
            if (HUDRadialView.SelectedInstance == null || HUDRadialView.SelectedInstance.InfoName != GameData.Lang[HUDRadialView.TutorialForcedRadial]) return;

            // The gamepad path closes the radials it opened before the forced key is cleared,
            // because ToggleRadials picks the event from that key.
            ToggleRadials(false);
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Radials.OnRadialNavigateGamepad, this);
            HUDRadialView.TutorialForcedRadial = "";
            End();
        }

        void OnPCRadialSelected()
        {
            // The pointer event's last parameter is compared with the same localized name.
            if (Events.UI.Radials.OnRadialNavigatePointer.lastParam != GameData.Lang[HUDRadialView.TutorialForcedRadial]) return;
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Radials.OnRadialNavigatePointer, this);
            HUDRadialView.TutorialForcedRadial = "";
            Base.MonoSingleton<HUDRadialPC>.Instance.ToggleBackground(false);
            End();
        }

        /// <summary>
        /// Five keys go to OnSpecificRadial and every other key goes to OnCUIRadial; "City" becomes
        /// "CameraJump_0" and so takes the specific path.
        /// </summary>
        static void ToggleRadials(bool on)
        {
            switch (HUDRadialView.TutorialForcedRadial)
            {
                case "AdmissionInterior":
                case "GlobalMap":
                case "CameraJump_0":
                case "CameraJump_1":
                case "RehabInterior":
                    Events.UI.Radials.OnSpecificRadial.Invoke(on);
                    break;
                default:
                    Events.UI.Radials.OnCUIRadial.Invoke(on);
                    break;
            }
        }

        /// <summary>
        /// Both navigate events are unsubscribed because Break cannot tell which one FireTutorial
        /// chose.
        /// </summary>
        public void Break()
        {
            HUDRadialView.TutorialForcedRadial = "";
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Radials.OnRadialNavigatePointer, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Radials.OnRadialNavigateGamepad, this);
            End();
        }
        static bool EditorOnly { get { return true; } }
        public void OnGameSave() { }
        /// <summary>
        /// FireTutorial reads the linked radial again and resubscribes to match the current device.
        /// </summary>
        public void OnGameLoaded() { FireTutorial(); }
        #endregion
    }
}
