using Base;
using static Events.UI.Radials;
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
            HUDRadialView.TutorialForcedRadial = radial == "Trenches" ? "CameraJump_1" : radial == "City" ? "CameraJump_0" : radial;
            ToggleRadials(true);
            
            if (!PlayerAgentBase.GamepadInUse)
            {
                NodeThread.Current.SubscribeToEvent(OnRadialNavigatePointer, this, OnPCRadialSelected);
                Base.MonoSingleton<HUDRadialPC>.Instance.ToggleBackground(true);
            }
            else
            {
                NodeThread.Current.SubscribeToEvent(OnRadialNavigateGamepad, this, OnRadialSelected);
            }
            End();
        }

        void OnRadialSelected()
        {
            if (HUDRadialView.SelectedInstance == null || HUDRadialView.SelectedInstance.InfoName != GameData.Lang[HUDRadialView.TutorialForcedRadial]) return;

            ToggleRadials(false);
            NodeThread.Current.UnsubscribeFromEvent(OnRadialNavigateGamepad, this);
            HUDRadialView.TutorialForcedRadial = "";
            End();
        }

        void OnPCRadialSelected()
        {
            if (OnRadialNavigatePointer.lastParam != GameData.Lang[HUDRadialView.TutorialForcedRadial]) return;
            NodeThread.Current.UnsubscribeFromEvent(OnRadialNavigatePointer, this);
            HUDRadialView.TutorialForcedRadial = "";
            Base.MonoSingleton<HUDRadialPC>.Instance.ToggleBackground(false);
            End();
        }

        static void ToggleRadials(bool on)
        {
            switch (HUDRadialView.TutorialForcedRadial)
            {
                case "AdmissionInterior":
                case "GlobalMap":
                case "CameraJump_0":
                case "CameraJump_1":
                case "RehabInterior":
                    OnSpecificRadial.Invoke(on);
                    break;
                default:
                    OnCUIRadial.Invoke(on);
                    break;
            }
        }

        public void Break()
        {
            HUDRadialView.TutorialForcedRadial = "";
            NodeThread.Current.UnsubscribeFromEvent(OnRadialNavigatePointer, this);
            NodeThread.Current.UnsubscribeFromEvent(OnRadialNavigateGamepad, this);
            End();
        }
        static bool EditorOnly { get { return true; } }
        public void OnGameSave() { }
        public void OnGameLoaded() { FireTutorial(); }
        #endregion
    }
}
