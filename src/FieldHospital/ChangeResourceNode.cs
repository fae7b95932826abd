/*
 * Action node that changes the amount of one named resource held by the human player at index 0 by
 * a linked integer, then ends in the same Begin call.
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
    public class ChangeResourceNode :
        FSM.ActionNode
    {
        public ChangeResourceNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            string resourceType = GetLinkedString("resource");
            // The float from the change connector is truncated toward zero, so -1.5 becomes -1,
            // and a negative value goes straight to ChangeAmount.
            int change = (int)GetLinkedNumber("change");
            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Resources.ChangeAmount(resourceType, change);
            End();
        }
        
        #region Editor
        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // These two names are the keys Begin reads, so renaming one side alone breaks the
                // link.
                list.Add(new KeyValuePair<string, Type>("resource", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("change", typeof(float)));
                return list;
            }
        }
        #endregion
    }
}
