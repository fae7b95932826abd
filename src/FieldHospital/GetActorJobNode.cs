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
    /// <summary>
    /// Returns the actor's job, optionally without its tier
    /// </summary>
    public class GetActorJobNode : ValueNodeBase
    {

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        private static bool SimpleConnectors => true;
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actor", typeof(Actor)), new KeyValuePair<string, Type>("No tier?", typeof(bool)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("job", typeof(string)) }; } }
#endif

        public GetActorJobNode(NodeData data) : base(data)
        {
        }

        public override string GetString(string name = "")
        {
            var actor = GetLinkedObject("actor") as ActorHuman;
            if (actor is null)
            {
                return string.Empty;
            }
            if (!GetLinkedFlag("No tier?"))
            {
                return actor.Job;
            }
            return actor.JobNoTier;
        }
    }
}
