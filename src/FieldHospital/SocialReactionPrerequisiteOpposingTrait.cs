/*
 * Passes when the first human has the named trait and HasTraitConflict reports a conflict with the
 * partner; the partner's own traits are not checked.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteOpposingTrait : MultipleActorsSocialReactionPrerequisite
    {
        private readonly string trait;

        public SocialReactionPrerequisiteOpposingTrait(string traits)
        {
            trait = traits;
        }

        public override bool Meets(ActorHuman actorHuman, ActorHuman otherHuman)
        {
            return actorHuman.CheckContainTrait(trait) && actorHuman.HasTraitConflict(otherHuman);
        }
    }
}
