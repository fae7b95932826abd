using System;
using System.Collections.Generic;
using FSM;
using Base.SaveLoad;
using UnityEngine;
using static Base.GameData;
using Base.Assets;
using Base.Core;
using Base.Misc;
using Base;

namespace FieldHospital
{
    public class GetActorNameNode : ValueNodeBase
    {
#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actor", typeof(ActorHuman)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("name", typeof(string)) }; } }
        private static bool SimpleConnectors => true;
#endif

        public GetActorNameNode(NodeData data) : base(data)
        {
        }

        public override string GetString(string name = "")
        {
            var actor = GetLinkedObject("actor") as ActorHuman;
            if (!actor)
            {
                return "";
            }
            return actor.ToStringShort();
        }
    }
}
