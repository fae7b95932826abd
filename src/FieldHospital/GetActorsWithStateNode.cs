using FSM;
using System.Collections.Generic;
using System.Collections;
using System;
using Base;
using Base.SaveLoad;
using static Base.GameData;
using Base.Assets;
using Base.Core;
using Base.Events;

namespace FieldHospital
{
    // Returns all actors based on the state selected from the parameter. Can additionally filter them by any job
    public class GetActorsWithStateNode : ValueNodeBase
    {
        private List<ActorHuman> _actors;

        public GetActorsWithStateNode(NodeData data) : base(data)
        {
            _actors = new List<ActorHuman>(100);
        }

        public override object GetObject(string name = "")
        {
            var job = GetLinkedString("job");
            var actorState = GetLinkedString("actorState");
            _actors.Clear();
            PlayerHuman playerHuman = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            if(actorState == "Resting")
            {
                var workerBuilding = playerHuman.Actors.FindBuilding("staff_lodging");
                if (string.IsNullOrEmpty(job))
                {
                    workerBuilding.Holder.FetchAllActorsInside(ref _actors);
                }
                else
                {
                    workerBuilding.Holder.FetchActorsInsideWithJob(job, ref _actors);
                }
            }
            else
            {
                playerHuman.Actors.GetWorkingOrIdleActors(ref _actors, job, actorState == "Idle");
            }

            //Remove players from "idle" state because they're resting
            if (actorState == "Idle")
            {
                for (int i = _actors.Count - 1; i >= 0; i--)
                {
                    var building = _actors[i].ActorContaining as ActorBuilding;
                    if (building != null && building.IsType("staff_lodging"))
                    {
                        _actors.RemoveAt(i);
                    }
                }
            }

            return _actors;
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        private static bool SimpleConnectors => true;
        private static string[] PredefinedPopupArray => new string[] { "Idle", "Working", "Resting" };
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("job", typeof(string)), new KeyValuePair<string, Type>("actorState", typeof(string)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actors", typeof(IList)) }; } }
#endif

    }
}
