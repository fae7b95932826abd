/*
 * Value node that returns a ration type string. It returns normal rations unless the human player
 * at index 0 owns the field kitchen building, looked up by its tier-free id. With a kitchen, it
 * returns the ration type stored in TempData under rationType when one is set.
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
    public class GetFoodRationsNode :
        FSM.ActionNode
    {
        public GetFoodRationsNode(NodeData data)
            : base(data)
        {

        }

        /// <summary>
        /// The name argument is ignored, so every request to this node gets the same answer.
        /// </summary>
        public override string GetString(string name = "")
        {
            if (PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding(GameData.Buildings.field_kitchen_t1.id_no_tier) == null)
            {
                return GameData.Food.normal_rations.id;
            }
            // A null or empty stored value falls back to normal rations, so owning a kitchen
            // changes nothing until a ration type has been stored.
            string food = TempData.GetString("rationType");
            if (!String.IsNullOrEmpty(food))
            {
                return food;
            }
            return GameData.Food.normal_rations.id;
        }

        #region Editor
        static string EditorType => "FSM.ValueNodeEditorBase";

        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("rationsType", typeof(string)));
                return list;
            }
        }
        
        static bool SimpleConnectors => true;
        #endregion
    }
}
