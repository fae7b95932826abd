using FSM;
using System.Collections.Generic;
using System;
using Base.SaveLoad;
using Base.Core;
using Base;


namespace FieldHospital
{
    public class CountActorsOfTypeNode : ValueNodeBase
    {
        public CountActorsOfTypeNode(NodeData data) : base(data)
        {
        }
        public override float GetNumber(string name = "")
        {

            var job = GetLinkedString("job");
            bool onlyIdle = GetLinkedFlag("OnlyIdle");
            bool onlyWounded = GetLinkedFlag("OnlyWounded");
            int count = 0;
            var playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            var actorsWithJobPool = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            playerGameAgent.Actors.GetAllActorsWithJob(job, ref actorsWithJobPool);
            //Return all without worrying what state
            if (!onlyIdle && !onlyWounded)
            {
                int total = actorsWithJobPool.Count;
                ObjectPool.ReturnToGenericPool(actorsWithJobPool);
                return total;
            }
            foreach (var actor in actorsWithJobPool)
            {
                //Idle
                if (actor.IsIdle && onlyIdle)
                {
                    count++;
                }
                //Only wounded
                else if (!actor.IsHealthy() && onlyWounded)
                {
                    count++;
                }

            }
            ObjectPool.ReturnToGenericPool(actorsWithJobPool);
            return count;
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("job", typeof(string)), new KeyValuePair<string, Type>("OnlyIdle", typeof(bool)), new KeyValuePair<string, Type>("OnlyWounded", typeof(bool)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("Count", typeof(int)) }; } }
        private static bool SimpleConnectors => true;
#endif
    }
}
