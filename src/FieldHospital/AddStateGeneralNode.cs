/*
 * Action node that adds a named state to one linked actor. Begin reads the actor and the state
 * name from the node's inputs, applies the state only when an actor is present, and ends
 * immediately in either case so the graph continues.
 */
using FSM;

namespace FieldHospital
{
    public class AddStateGeneralNode : ActionNode
    {
        public AddStateGeneralNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var actor = GetLinkedObject("actor") as Actor;
            var state = GetLinkedString("state");

            // Validate:
            if (actor)
            {
                actor.AddState(state);
            }
            End();
        }

        #region Editor Interface

        /// <summary>
        /// Editor metadata: the connector names declared below must match the names Begin reads.
        /// </summary>
        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(Actor)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("state", typeof(string)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
