/*
 * Passes when CheckContainTrait finds the single trait string given at construction on the human.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteTrait : SingleActorSocialReactionPrerequisite
    {
        private readonly string trait;

        public SocialReactionPrerequisiteTrait(string traits)
        {
            trait = traits;
        }

        public override bool Meets(ActorHuman actorHuman)
        {
            return actorHuman.CheckContainTrait(trait);
        }
    }
}
