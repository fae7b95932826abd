/*
 * Shows, hides or focuses a set of tutorial HUD categories, choosing the action and the category
 * mask from node data. Begin performs the action and always calls End. For Focus with a non-empty
 * mask, it also adds the node to the thread's waiting nodes. The "Break" input clears the focus
 * and removes the node from the waiting set.
 */
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialHUDElementActionNode : ActionNode
    {
        public enum Action
        {
            Show, Hide, Focus
        }

        Action enumValue;
        /// <summary>
        /// A TutorialManager.UITogglableCategory mask, read as an int from node data.
        /// </summary>
        TutorialManager.UITogglableCategory maskEnumValue;

        public TutorialHUDElementActionNode(NodeData data) : base(data)
        {
            enumValue = (Action)data.GetInt("EnumValue");
            maskEnumValue = (TutorialManager.UITogglableCategory)data.GetInt("MaskEnumValue");
        }
        #region action Node
        protected override void CreateActions()
        {
            base.CreateActions();
            // Registers Break under the same name that the "Break" input port declares.
            _actions["Break"] = Break;
        }
        public override void Begin()
        {
            base.Begin();

            switch (enumValue)
            {
                case Action.Show:
                    TutorialManager.ToggleElements(maskEnumValue, true);
                    break;
                case Action.Hide:
                    TutorialManager.ToggleElements(maskEnumValue, false);
                    break;
                case Action.Focus:
                    TutorialManager.FocusElement(maskEnumValue);
                    // With an empty mask the node is not added as waiting, although FocusElement
                    // has still been called.
                    if (maskEnumValue != 0)
                        NodeThread.Current.AddWaitingNode(this);
                    break;
            }
            // End runs for all three actions, Focus included; Break is the only method here that
            // calls RemoveFocus.
            End();
        }
        public void Break()
        {
            TutorialManager.RemoveFocus();
            NodeThread.Current.RemoveWaitingNode(this);
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static Type EnumPicker { get { return typeof(Action); } }
        static Type MaskEnumPicker { get { return typeof(TutorialManager.UITogglableCategory); } }
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // This is written as System.Action because the nested enum named Action hides that
                // type inside this class.
                list.Add(new KeyValuePair<string, Type>("Break", typeof(System.Action)));
                return list;
            }
        }
        #endregion		
    }
}
