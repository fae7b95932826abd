/*
 * Editor-only action node that finds a building by name among player agent 0's actors. It selects
 * that building with the given sub-selection index and then ends.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class ForceSelectBuildingNode : FSM.ActionNode
    {
        public ForceSelectBuildingNode(FSM.NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();

            PlayerHuman human = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            string building = GetLinkedString("building");
            // The float input is truncated, so 1.7 selects sub-selection 1.
            int subSelection = (int)GetLinkedNumber("subselection");

            ActorBuilding actorBuilding = human.Actors.FindBuilding(building);

            // When no building matches, nothing is selected, but the node still ends.
            if (actorBuilding) human.Selection.Select(actorBuilding, subSelection);

            End();
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static List<KeyValuePair<string, Type>> InConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                res.Add(new KeyValuePair<string, Type>("subselection", typeof(float)));
                return res;
            } }
        static bool EditorOnly { get { return true; } }
    }
}
