/*
 * Branching action node that raises one of two outgoing events, depending on whether a gamepad is
 * in use, and then ends. CreateEvents registers event lists under the same names the editor
 * exposes as out connectors. Because of that, RaiseEvent in Begin reaches whatever is wired to
 * either branch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Base;
using static Base.GameData;
using Base.UI;
using FSM;
using UnityEngine;
using UnityEngine.UI;
using GameData = Base.GameData;

namespace FieldHospital
{
    public class ControllerConditionableNode :
        FSM.ActionNode
    {
        public ControllerConditionableNode(NodeData data)
            : base(data)
        {

        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // These keys must match the OutConnectors names and the strings passed to RaiseEvent
            // in Begin.
            _events["MouseKB"] = new System.Collections.Generic.List<System.Action>();
            _events["Gamepad"] = new System.Collections.Generic.List<System.Action>();
        }

        public override void Begin()
        {
            base.Begin();
            // The device is checked only once, when the node begins, so switching input devices
            // afterwards does not re-route it.
            if (PlayerAgentBase.GamepadInUse)
            {
                RaiseEvent("Gamepad");
            }
            else
            {
                RaiseEvent("MouseKB");
            }
            End();
        }
        #region Editor

        static bool EditorOnly => true;

        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("MouseKB", typeof(Action)));
                list.Add(new KeyValuePair<string, Type>("Gamepad", typeof(Action)));
                return list;
            }
        }
        #endregion
    }
}
