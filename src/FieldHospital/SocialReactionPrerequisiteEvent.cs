/*
 * Base for one-shot prerequisites: a handler sets Met, and the next Meets returns true once and
 * clears it.
 */
namespace FieldHospital
{
    public abstract class SocialReactionPrerequisiteEvent : NoActorsSocialReactionPrerequisite
    {
        protected bool Met;

        protected virtual void OnEvent()
        {
            Met = true;
        }

        public override bool Meets()
        {
            if (!Met)
            {
                return false;
            }

            Met = false;
            return true;
        }
    }
}
