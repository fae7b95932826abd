/*
 * Graph action node that reads seven linked inputs and hands them to the enemy controller of the
 * player agent at index 1 to start an attack. It ends within the same Begin call. The names in the
 * editor connector list are the keys that Begin passes to GetLinkedNumber, GetLinkedFlag and
 * GetLinkedObject, so the two must stay in step.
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
    public class AttackPlayerNode :
        FSM.ActionNode
    {
        public AttackPlayerNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            // Numeric inputs arrive as float and the cast truncates toward zero, so a linked 3.9
            // becomes 3 and -3.9 becomes -3.
            int attackers = (int)GetLinkedNumber("attackersCount");
            int dummyAttackers = (int)GetLinkedNumber("dummyAttackers");
            int defenders = (int)GetLinkedNumber("defendersKilled");
            int morale = (int)GetLinkedNumber("moraleBreak");
            // combatTime is the only number passed on without an int cast, so its fractional part
            // is kept.
            float combatTime = GetLinkedNumber("combatTime");
            bool isAggresive = GetLinkedFlag("aggressive");
            // The as cast gives null instead of throwing when the linked object is not a
            // List<string>.
            List<string> spawners = GetLinkedObject("spawners") as List<string>;
            (PlayersManager.GetPlayerAgent(1) as PlayerEnemy).EnemyController.InitializeAttack(attackers, dummyAttackers, defenders, morale, combatTime, isAggresive, spawners);
            // The node ends as soon as the attack is handed over and does not wait for the attack
            // to play out.
            End();
        }
        #region Editor
        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("attackersCount", typeof(int)));//0
                list.Add(new KeyValuePair<string, Type>("dummyAttackers", typeof(int)));//1
                list.Add(new KeyValuePair<string, Type>("defendersKilled", typeof(int)));//2
                list.Add(new KeyValuePair<string, Type>("moraleBreak", typeof(int)));//3
                list.Add(new KeyValuePair<string, Type>("combatTime", typeof(int)));//4
                list.Add(new KeyValuePair<string, Type>("aggressive", typeof(bool)));//5
                list.Add(new KeyValuePair<string, Type>("spawners", typeof(System.Collections.IList)));//6
                return list;
            }
        }
        #endregion
    }
}
