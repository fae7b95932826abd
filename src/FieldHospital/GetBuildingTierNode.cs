/*
 * Value node that returns the upgrade tier of a named building room owned by player agent 0, as a
 * float on the "tier" output.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class GetBuildingTierNode : FSM.ValueNodeBase
    {
        public GetBuildingTierNode(FSM.NodeData data) : base(data) { }

        public override float GetNumber(string name = "") 
        {
            string building = GetLinkedString("building");

            PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            // The tier is read straight off the room that FindBuildingRoom returns, and no other
            // player can be chosen. The int widens to float, so tier 2 returns 2.0.
            int tier = player.Actors.FindBuildingRoom(building).UpgradeTier;

            return tier;
        }

        static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        static List<KeyValuePair<string, Type>> InConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                return res;
            } }
        static List<KeyValuePair<string, Type>> OutConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("tier", typeof(float)));
                return res;
            } }

    }
}
