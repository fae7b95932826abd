using FSM;
using System.Collections.Generic;
using System;
using Base.Core;

namespace FieldHospital
{
    /// <summary>
    /// Returns all actors assigned to a building that are on shift and have all the given traits
    /// </summary>
    public class GetActorsInBuildingOnShiftNode : ValueNodeBase
    {
        private List<Actor> _actors;
        private readonly int paramsCount;
        public GetActorsInBuildingOnShiftNode(NodeData data) : base(data)
        {
            _actors = new List<Actor>(100);
            paramsCount = data.GetInt("Count");
        }
        public override object GetObject(string name = "")
        {
            var buildingName = GetLinkedString("building");
            Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsAssignedToBuilding(ref _actors, buildingName);
            for (int i = _actors.Count - 1; i >= 0; i--)
            {
                var actor = _actors[i];
                var human = actor as ActorHuman;
                if (human == null)
                {
                    continue;
                }
                var dataWorker = actor.GetSideData<ActorSideDataWorker>();
                if (dataWorker == null || !dataWorker.IsOnShift())
                {
                    _actors.Remove(actor);
                    continue;
                }
                bool hasAllTraits = true;
                for (int j = 0; j < paramsCount; j++)
                {
                    var trait = this.GetLinkedString(Node.PARAM[j]);
                    bool hasTrait = false;
                    foreach (var actorTrait in human.Traits)
                    {
                        if (actorTrait.ID == trait)
                        {
                            hasTrait = true;
                            break;
                        }
                    }
                    hasAllTraits &= hasTrait;
                }

                if (!hasAllTraits)
                {
                    _actors.Remove(actor);
                }
            }

            return _actors;
        }

#if UNITY_EDITOR
        private static string EditorType => "FSM.ValueNodeEditorBase";
        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("building", typeof(string)) };
        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actors", typeof(List<ActorHuman>)) };
        private static int ExpandableInputsInitialCount => 0;
        private static Type ExpandableInputType => typeof(string);
        private static string ExpandableInputPopup => "trait";
#endif
    }
}
