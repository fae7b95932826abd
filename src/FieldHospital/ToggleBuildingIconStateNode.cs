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
    /// <summary>
    /// Toggles the "damaged building" icon using metadata
    /// </summary>
    public class ToggleBuildingIconStateNode : ActionNode
    {
        public ToggleBuildingIconStateNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var playerAgent = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent);
            var toggle = GetLinkedFlag("active");
            playerAgent.Metadata["buildingWarnings"] = toggle ? 1 : 0;

            End();
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("active", typeof(bool)) }; } }
#endif
    }
}
