/*
 * Action node that marks a linked human actor as fired by setting the GoingToFire parameter
 * modifier to 1. When the actor's job is compatible with medic, it sets the same modifier on their
 * medic team partner as well, and it ends right after setting the flags.
 */
using FSM;

namespace FieldHospital
{
    /// <summary>
    /// Fires soldier and his assigned medic partner.
    /// </summary>
    public class FireUnitNode : ActionNode
    {
        public FireUnitNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();

            // A link that is not an ActorHuman becomes null, so nothing is flagged.
            var actor = GetLinkedObject("actor") as ActorHuman;

            // Validate:
            if (actor)
            {
                // This modifier tells that unit was fired
                actor.SetParamModifier("GoingToFire", 1f);

                // Only medic-compatible actors look up a partner, and a missing partner is
                // skipped.
                if (ActorMovable.IsJobCompatible(actor.Job, "medic"))
                {
                    // This modifier tells that unit was fired
                    var partner = actor.GetSideData<ActorSideDataMedicTeam>().Partner;
                    if (partner)
                        partner.SetParamModifier("GoingToFire", 1f);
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
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(ActorHuman)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
