/*
 * Editor-only value node that counts how many buildings of a given kind one player owns. It reads
 * the "building" and "owner" inputs and returns the count as a float.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class CountBuildingsNode : FSM.ValueNodeBase
    {
        public CountBuildingsNode(FSM.NodeData data) : base(data) { }

        public override float GetNumber(string name = "")
        {
            string building = GetLinkedString("building");
            // The float input is truncated toward zero, so an owner of 1.9 looks up player agent
            // 1.
            int owner = (int)GetLinkedNumber("owner");

            PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent;

            // The counting itself is done by the player's actor collection, and the int result
            // widens to float on return.
            int count = player.Actors.CountBuildings(building);

            return count;
        }

        static bool EditorOnly { get { return true; } }
        static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        static List<KeyValuePair<string, Type>> InConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                res.Add(new KeyValuePair<string, Type>("owner", typeof(float)));
                return res;
            } }
        static List<KeyValuePair<string, Type>> OutConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("count", typeof(float)));
                return res;
            } }
        static bool SimpleConnectors { get { return true; } }

    }
}
