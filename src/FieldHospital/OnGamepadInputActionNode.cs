/*
 * Action node that waits for a chosen gamepad button and ends once a performed input action with
 * the matching name arrives. The button is picked in the editor from the InputButton enum and
 * stored as an int in node data. Subscribe maps it to an action name, saves that name in node
 * state and listens to OnAction, which compares each event against the saved name. After a game
 * load, the subscription is set up again from the same enum value.
 */
using System;
using Base;
using static Base.GameData;
using Base.UI;
using FSM;
using UnityEngine;
using UnityEngine.UI;
using GameData = Base.GameData;

namespace FieldHospital
{
    public class OnGamepadInputActionNode :
        FSM.ActionNode,
        FSM.IEventNode
    {
        /// <summary>
        /// Members are stored by their ordinal in node data, so reordering them changes which
        /// button existing graphs wait for.
        /// </summary>
        enum InputButton
        {
            A_Cross,
            B_Circle,
            X_Square,
            Y_Triangle,
            LShoulder,
            RShoulder,
            Select_Middle
        }

        InputButton enumValue;

        public OnGamepadInputActionNode(NodeData data)
            : base(data)
        {
            // An int outside the enum range still casts, and it falls to the default case in
            // Subscribe.
            enumValue = (InputButton) data.GetInt("EnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            Subscribe();
        }

        void Subscribe()
        {
            string actionName;
            switch (enumValue)
            {
                case InputButton.A_Cross:
                    actionName = "Action";
                    break;
                case InputButton.B_Circle:
                    actionName = "Cancel";
                    break;
                case InputButton.X_Square:
                    actionName = "OtherInput1";
                    break;
                case InputButton.Y_Triangle:
                    actionName = "OtherInput2";
                    break;
                case InputButton.LShoulder:
                    actionName = "SwitchLeft";
                    break;
                case InputButton.RShoulder:
                    actionName = "SwitchRight";
                    break;
                case InputButton.Select_Middle:
                    actionName = "Select";
                    break;
                default:
                    actionName = "";
                    break;
            }
            
            // A button with no action name ends the node at once instead of waiting for input that
            // can never match.
            if (String.IsNullOrEmpty(actionName))
            {
                End();
                return;
            }

            
            // Saving the name in node state lets OnAction compare against it, and OnGameLoaded
            // rebuilds it.
            Save(actionName);
            NodeThread.Current.SubscribeToEvent(Events.UI.Input.OnAction, this, OnAction);
        }

        void OnAction()
        {
            // Events whose second parameter is not in the performed phase are ignored.
            if (!Events.UI.Input.OnAction.lastParam2.performed)
            {
                return;
            }
            Load(out string actionName);
            // A different action name leaves the subscription in place, so the node keeps waiting.
            if (Events.UI.Input.OnAction.lastParam1 != actionName)
                return;
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Input.OnAction, this);
            End();
        }

        public void OnGameSave()
        {
        }

        /// <summary>
        /// Runs the same mapping and subscription as Begin, so a node that was waiting when the
        /// game was saved waits again after loading.
        /// </summary>
        public void OnGameLoaded()
        {
            Subscribe();
        }

        static string EditorType => "FSM.ActionNodeEditor";
        
        static Type EnumPicker => typeof(InputButton);
    }
    

}
