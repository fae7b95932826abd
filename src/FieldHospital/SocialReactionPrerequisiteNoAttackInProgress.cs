/*
 * Passes while the inherited Met flag is false, and leaves the flag unchanged.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteNoAttackInProgress : SocialReactionPrerequisiteAttackInProgressBase
    {
        public override bool Meets()
        {
            return !Met;
        }
    }
}
