namespace FieldHospital
{
	/// <summary>
	/// Defines a basic social reaction prerequisite
	/// </summary>
	public abstract class SocialReactionPrerequisite
	{
		/// <summary>
		/// Empty by default; subclasses that subscribe to events override it to unsubscribe.
		/// </summary>
		public virtual void OnDestroy()
		{
			
		}
	}
}
