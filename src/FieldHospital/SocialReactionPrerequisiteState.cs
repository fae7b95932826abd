/*
 * Passes when any of the human's states has a StateID equal to the one configured id, compared by
 * exact string equality.
 */
using System.Linq;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteState : SingleActorSocialReactionPrerequisite
    {
        private readonly string state;

        public SocialReactionPrerequisiteState(string actorStates)
        {
            state = actorStates;
        }

        public override bool Meets(ActorHuman actorHuman)
        {
            return actorHuman.States.Any(s => s.StateID == state);
        }
    }
}
