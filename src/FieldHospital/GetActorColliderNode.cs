using System;
using System.Collections.Generic;
using FSM;
using Base.SaveLoad;
using UnityEngine;


namespace FieldHospital
{
    /// <summary>
    /// Returns the actor's collider
    /// </summary>
    public class GetActorColliderNode : ValueNodeBase
    {
#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }

        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actor", typeof(Actor)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("collider", typeof(Collider)) }; } }
        private static bool SimpleConnectors => true;
#endif

        public GetActorColliderNode(NodeData data) : base(data)
        {
        }

        public override object GetObject(string name = "")
        {
            var actor = GetLinkedObject("actor") as Actor;
            if(actor)
            {
                return actor.Collider;
            }
            return null;
        }
    }
}
