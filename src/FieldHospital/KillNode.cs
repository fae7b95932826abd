/*
 * Action node that kills a linked actor by calling KillActor with false, where DespawnNode passes
 * true, and then ends; a missing or non-Actor link is skipped.
 */
using FSM;

namespace FieldHospital
{
    public class KillNode : ActionNode
    {
        public KillNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var actor = GetLinkedObject("actor") as Actor;

            if (actor)
            {
                actor.KillActor(false);
            }
            // End runs whether or not an actor was killed, so the graph does not stall on this
            // node.
            End();
        }

        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(Actor)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
