/*
 * Action node that switches the civilians of player 0 between panic and neutral according to its
 * boolean input, then ends.
 */
using FSM;

namespace FieldHospital
{
    public class PanicNode : ActionNode
    {
        public PanicNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var isPanic = GetLinkedFlag("isPanic");

            // Player 0's agent is cast to PlayerHuman to reach its civilian manager.
            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // A false flag sets Neutral rather than leaving the status as it was.
            if (isPanic)
                player.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Panic);
            else
                player.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Neutral);

            // End is reached on both branches, so the node completes in one step.
            End();
        }


        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("isPanic", typeof(bool)));
                return result;
            }
        }
        static System.Type ExpandableInputType => typeof(string);
        static int ExpandableInputsInitialCount => 0;

        #endregion Editor Interface
    }
}
