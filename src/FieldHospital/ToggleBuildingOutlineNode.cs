using System;
using System.Collections.Generic;
using FSM;
using Base.Events;
using Base.Core;
using Object = UnityEngine.Object;
using UnityEngine;
using static Base.GameData;
using Base.Assets;
using Base;

namespace FieldHospital
{

    public class ToggleBuildingOutlineNode : ActionNode
    {
        public ToggleBuildingOutlineNode(NodeData data) : base(data)
        {
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("building", typeof(ActorBuilding)), new KeyValuePair<string, Type>("state", typeof(bool)), new KeyValuePair<string, Type>("color", typeof(Color)) }; } }
#endif

        public override void Begin()
        {
            base.Begin();
            var actorBuilding = GetLinkedObject("building") as ActorBuilding ?? (GetLinkedObject("building") as BuildingRoom)?.Building;
            bool state = GetLinkedFlag("state");
            Color color = GetLinkedColor("color");
            if (actorBuilding)
            {
                if(Mathf.Approximately(color.a, 0))
                {
                    actorBuilding.Selection.ToggleOutline(state);
                }
                else
                {
                    actorBuilding.Selection.ToggleOutline(state, color);
                }
            }

            End();
        }
    }
}
