/*
 * Action node that marks a linked human actor as a civilian by setting its ConsideredCivilian
 * parameter modifier to 1, then ends.
 */
using FSM;

namespace FieldHospital
{
    public class MakeActorCivilianNode : ActionNode
    {
        public MakeActorCivilianNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            // The input name here is the capitalised "Actor", unlike the other nodes, and it must
            // match the connector declared below.
            var actor = GetLinkedObject("Actor") as ActorHuman;

            // Validate:
            if (actor)
            {
                actor.SetParamModifier("ConsideredCivilian", 1f);
            }
            End();
        }

        #region Editor Interface

        /// <summary>
        /// Editor metadata; the single connector accepts only ActorHuman.
        /// </summary>
        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("Actor", typeof(ActorHuman)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
