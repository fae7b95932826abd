namespace FieldHospital
{
    /// <summary>
    /// Prerequisite that requires a list of actors
    /// </summary>
    public abstract class MultipleActorsSocialReactionPrerequisite : SocialReactionPrerequisite
    {
        /// <summary>
        /// Checked for an actor paired with another actor.
        /// </summary>
        public abstract bool Meets(ActorHuman human, ActorHuman otherHuman);
    }
}
