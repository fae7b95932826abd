/*
 * Action node that unlocks the achievement whose id comes from the achievementId input, then ends
 * in the same Begin call without waiting for a result.
 */
using System;
using System.Collections.Generic;
using Base;
using static Base.GameData;
using Base.UI;
using FSM;
using UnityEngine;
using UnityEngine.UI;
using GameData = Base.GameData;

namespace FieldHospital
{
    public class UnlockAchievementNode :
        FSM.ActionNode
    {
        public UnlockAchievementNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            // The linked id is passed on as is, and nothing here checks it for null or empty.
            AchievementManager.UnlockAchievement(GetLinkedString("achievementId"));
            End();
        }
        
        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // This name is the key Begin reads, so both must change together.
                list.Add(new KeyValuePair<string, Type>("achievementId", typeof(string)));
                return list;
            }
        }

        static bool EditorOnly => true;
    }
}
