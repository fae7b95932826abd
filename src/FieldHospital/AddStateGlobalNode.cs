/*
 * Action node that adds one state to many actors of player 0 at once. Begin collects actors by the
 * filter string, narrows them further by state when the filter is not a known unit key, applies
 * the state to each actor left, and returns the pooled list before ending.
 */
using Base;
using FSM;
using System.Collections.Generic;

namespace FieldHospital
{
    public class AddStateGlobalNode : ActionNode
    {
        public AddStateGlobalNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var state = GetLinkedString("state");
            var filter = GetLinkedString("filter");

            // Validate:
            if (state != null)
            {
                // The list comes from a shared pool and goes back at the end of this block, so no
                // reference to it may be kept past that point.
                var list = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
                player.Actors.GetAllActorsWithJob(filter, ref list);
                // A non-empty filter that is not a key in GameData.Units is used as a state name
                // to filter by.
                if (!string.IsNullOrEmpty(filter) && !GameData.Units.HasKey(filter))
                    player.Actors.FilterActorsByState(filter, ref list);
                for (int i = 0; i < list.Count; i++)
                {
                    list[i].AddState(state);
                }
                ObjectPool.ReturnToGenericPool<List<ActorHuman>>(list);
            }
            End();
        }

        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("state", typeof(string)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("filter", typeof(string)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
