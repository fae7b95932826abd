namespace FieldHospital
{
    /// <summary>
    /// Prerequisite that requires a single actor
    /// </summary>
    public abstract class SingleActorSocialReactionPrerequisite : SocialReactionPrerequisite
    {
        /// <summary>
        /// Evaluated for one actor at a time.
        /// </summary>
        public abstract bool Meets(ActorHuman human);
    }
}
