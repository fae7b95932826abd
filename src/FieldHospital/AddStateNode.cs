/*
 * Action node that adds a state, read from the 'wound' input, to a linked actor together with a
 * variable number of string parameters. The number of extra inputs is fixed when the node is built
 * from its data, and Begin reads that many linked strings by the names in Node.PARAM before
 * passing them to AddState as an override.
 */
using FSM;

namespace FieldHospital
{
    public class AddStateNode : ActionNode
    {
        readonly int paramsCount = 0;
        static bool EditorOnly => true;

        public AddStateNode(NodeData data) : base(data)
        {
            // Number of expandable inputs saved in the node data; Begin reads exactly this many
            // parameters.
            paramsCount = data.GetInt("Count");
        }

        public override void Begin()
        {
            base.Begin();
            var actor = GetLinkedObject("actor") as Actor;
            var wound = GetLinkedString("wound");
            var parameters = new System.Collections.Generic.List<string>();
            for (var i = 0; i < paramsCount; i++)
            {
                parameters.Add(GetLinkedString(Node.PARAM[i]));
            }
            // Validate:
            if (actor)
            {
                actor.AddState(wound, paramOverride: parameters);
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
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(Actor)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("wound", typeof(string)));
                return result;
            }
        }

        /// <summary>
        /// Extra inputs are strings and start at zero, which matches a paramsCount of 0 when none
        /// were added.
        /// </summary>
        static System.Type ExpandableInputType => typeof(string);
        static int ExpandableInputsInitialCount => 0;

        #endregion Editor Interface
    }
}
