using FSM;
using System.Collections.Generic;
using System;
using static Base.GameData;
using Base;


namespace FieldHospital
{
    public class StartBuildingUpgradeNode : ActionNode
    {
        public StartBuildingUpgradeNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var upgrade = GetLinkedString("upgrade");
            var room = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuildingRoom(Base.GameData.Upgrades[upgrade].related_buildings);
            //Room already upgraded, don't continue
            if (!room || (Base.PlayersManager.GetPlayerAgent(0) as PlayerAgent).Metadata[upgrade] == 1 || room.IsCurrentlyUpgrading(upgrade))
            {
                End();
                return;
            }
            Events.UI.Other.OnCallCUI.Invoke("cui_upgrades");
            Events.UI.Other.OnCallTaskEngineerView.Invoke(upgrade, room.BuildingID, room.GetUpgradeRemainingTimeInMinutes(upgrade));
            End();
        }

#if UNITY_EDITOR
    private static string[] PredefinedPopupArray => Base.GameData.Upgrades.Keys;
    private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
    private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("upgrade", typeof(string)) }; } }
#endif
    }
}
