namespace FieldHospital
{
    /// <summary>
    /// Prerequisite that doesn't require any actors, only explicit values
    /// </summary>
    public abstract class NoActorsSocialReactionPrerequisite : SocialReactionPrerequisite
    {
        /// <summary>
        /// Evaluated from game state alone, with no actor given.
        /// </summary>
        public abstract bool Meets();
    }
}
