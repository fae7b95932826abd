/*
 * Action node that refills a linked human actor's energy to its maximum through ChangeStat, then
 * ends; other actor types and missing links are skipped.
 */
using FSM;

namespace FieldHospital
{
    public class RepleshEnergyNode : ActionNode
    {
        public RepleshEnergyNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var actor = GetLinkedObject("actor") as Actor;
            
            if (actor)
            {
                // The editor accepts any Actor, but only an ActorHuman has EnergyMax, so other
                // actors are left alone.
                var humanActor = actor as ActorHuman;
                if (humanActor != null)
                {
                    // EnergyMax supplies the amount passed to ChangeStat.
                    actor.ChangeStat(1, humanActor.EnergyMax, true, false);
                }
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
                return result;
            }
        }

        static bool EditorOnly => true;
        #endregion Editor Interface
    }
}
