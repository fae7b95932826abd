/*
 * Action node that adds a linked integer to a named entry in the metadata of the player agent at
 * index 0, then ends at once.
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
    public class ChangeMetaParamNode :
        FSM.ActionNode
    {
        public ChangeMetaParamNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            string param = GetLinkedString("metaParam");
            // The value connector carries a float that is truncated toward zero here, so 2.7 adds
            // 2 and -2.7 adds -2.
            int change = (int)GetLinkedNumber("value");
            (PlayersManager.GetPlayerAgent(0) as PlayerAgent).Metadata[param] += change;
            End();
        }

        #region Editor

        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // These connector names are the keys read in Begin, so renaming one side alone
                // breaks the link.
                list.Add(new KeyValuePair<string, Type>("metaParam", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("value", typeof(float)));
                return list;
            }
        }

        #endregion
    }
}
