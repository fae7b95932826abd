using System;
using System.Collections.Generic;
using FSM;
using Base.Events;
using static Base.GameData;
using Base.Core;
using Object = UnityEngine.Object;


namespace FieldHospital
{
    public class SetBuildingDamageStateNode : ActionNode
    {
        BuildingDamageState state;
        public SetBuildingDamageStateNode(NodeData data) : base(data)
        {
            state = (BuildingDamageState)data.GetInt("EnumValue");
        }

#if UNITY_EDITOR
        private static Type EnumPicker => typeof(BuildingDamageState);

        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("building", typeof(object)) }; } }
#endif

        public override void Begin()
        {
            base.Begin();
            var building = GetLinkedObject("building");
            if (building is ActorBuilding)
            {
                (building as ActorBuilding).SetDamageState(state);
            }
            if (building is BuildingRoom)
            {
                (building as BuildingRoom).Building.SetDamageState(state);
            }

            End();
        }
    }
}
