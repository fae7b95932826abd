/*
 * Two-actor prerequisite that passes when the first human has one named trait, the partner has
 * another, and the two have a trait conflict; a null partner fails.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteConversationConflict : MultipleActorsSocialReactionPrerequisite
    {
        private readonly string actorTrait;
        private readonly string otherActorTrait;
        public SocialReactionPrerequisiteConversationConflict(string trait, string otherTrait)
        {
            actorTrait = trait;
            otherActorTrait = otherTrait;
        }

        public override bool Meets(ActorHuman actorHuman, ActorHuman otherHuman)
        {
            if (otherHuman == null)
            {
                return false;
            }

            // HasTraitConflict runs only after both trait checks pass.
            return actorHuman.CheckContainTrait(actorTrait) && otherHuman.CheckContainTrait(otherActorTrait) &&
                   actorHuman.HasTraitConflict(otherHuman);
        }
    }
}
