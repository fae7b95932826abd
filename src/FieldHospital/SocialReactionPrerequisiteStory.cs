/*
 * No-actor prerequisite that always passes, so it never blocks a reaction.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteStory : NoActorsSocialReactionPrerequisite
    {
        public override bool Meets()
        {
            return true;
        }
    }
}
