/*
 * Value node that answers whether player agent 0 has a named upgrade, on its boolean "hasUpgrade"
 * output. The editor offers the upgrade names from the game data as a popup.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class HasUpgradeNode : FSM.ValueNodeBase
    {
        public HasUpgradeNode(FSM.NodeData data) : base(data) { }

        public override bool GetFlag(string name = "")
        {
            string upgrade = GetLinkedString("upgrade");

            PlayerAgent player = Base.PlayersManager.GetPlayerAgent(0) as PlayerAgent;

            // The upgrade name keys into the player's metadata, and only a stored value of exactly
            // 1 counts as owned. A value of 0, 2 or anything else gives false.
            return player.Metadata[upgrade] == 1;
        }

        static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        static string[] PredefinedPopupArray => Base.GameData.Upgrades.Keys;
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("upgrade", typeof(string)));
                return res;
            }
        }
        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("hasUpgrade", typeof(bool)));
                return res;
            }
        }
        static bool SimpleConnectors { get { return true; } }
    }
}
