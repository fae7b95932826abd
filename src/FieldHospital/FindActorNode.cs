using FSM;
using System.Collections.Generic;
using System;
using Base.SaveLoad;
using static Base.GameData;
using Base.Events;
using Base.Core;
using Base;



namespace FieldHospital
{
    public class FindActorNode : ValueNodeBase
    {

#if UNITY_EDITOR 
        private static string EditorType {get { return "FSM.ValueNodeEditorBase"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("fullname", typeof(string)), new KeyValuePair<string, Type>("owner", typeof(float)), new KeyValuePair<string, Type>("job", typeof(string)), new KeyValuePair<string, Type>("age", typeof(int)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actor", typeof(Actor)) }; } }
        private static bool SimpleConnectors => true;
#endif
        public FindActorNode(NodeData data) : base(data)
        {
        }
        public override object GetObject(string name = "")
        {
            var fullname = GetLinkedString("fullname");
            var split = fullname.Split(' ');
            if (split.Length != 2)
            {
                return null;
            }
            var first = split[0];
            var last = split[1];
            var job = GetLinkedString("job");
            int age = (int)GetLinkedNumber("age");
            var owner = (int)GetLinkedNumber("owner");
            return (PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent).Actors.FindActor(first, last, job, age);
        }

    }
}
