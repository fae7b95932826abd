using FSM;
using System.Collections.Generic;
using System;
using static Base.GameData;
using Base;

namespace FieldHospital
{
    public class SetBuildingUpgradeNode : ActionNode
    {
        public SetBuildingUpgradeNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var upgrade = GetLinkedString("upgrade");
            var room = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuildingRoom(Base.GameData.Upgrades[upgrade].related_buildings, true);
            if (room)
            {
                room.FinishConstruction(upgrade, !room.IsCurrentlyUpgrading(upgrade));
            }

            End();
        }

#if UNITY_EDITOR
    private static string[] PredefinedPopupArray => Base.GameData.Upgrades.Keys;
    private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
    private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("upgrade", typeof(string)) }; } }
#endif
    }
}
