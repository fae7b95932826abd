using FSM;
using System.Collections.Generic;
using System;
using Base;
using Base.SaveLoad;
using static Base.GameData;
using Base.Assets;
using Base.Core;
using Base.Events;

namespace FieldHospital
{
    /// <summary>
    /// Returns all actors assigned to a building, filtered by job
    /// </summary>
    public class GetActorsAssignedToBuildingNode : ValueNodeBase
    {
        private List<ActorHuman> _actors;
        public GetActorsAssignedToBuildingNode(NodeData data) : base(data)
        {
            _actors = new List<ActorHuman>(100);
        }

        public override object GetObject(string name = "")
        {
            _actors.Clear();
            var buildingName = GetLinkedString("building");
            var job = GetLinkedString("job");
            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsAssignedToBuilding(ref _actors, buildingName, job, false);
            return _actors;
        }


#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("building", typeof(string)), new KeyValuePair<string, Type>("job", typeof(string)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actors", typeof(List<ActorHuman>)) }; } }
#endif
    }
}
