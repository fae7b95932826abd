using System;
using FSM;
using Base.SaveLoad;
using System.Collections.Generic;
using Base.Core;
using Base;
using Base.Misc;


namespace FieldHospital
{
    public class GetActorsWithTraitNode : ValueNodeBase
    {
        private List<ActorHuman> _actors;
        private readonly int paramsCount;
        public GetActorsWithTraitNode(NodeData data) : base(data)
        {
            _actors = new List<ActorHuman>(100);
        }
        public override object GetObject(string name = "")
        {
            var trait = GetLinkedString("trait");
            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsWithTrait(trait, ref _actors);
            return _actors;
        }

#if UNITY_EDITOR
        private static string EditorType{ get { return "FSM.ValueNodeEditorBase"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("trait", typeof(string)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actors", typeof(List<ActorHuman>)) }; } }
        private static bool SimpleConnectors => true;
#endif
    }
}
