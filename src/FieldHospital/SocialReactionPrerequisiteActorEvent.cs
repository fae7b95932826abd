using System.Collections.Generic;

namespace FieldHospital
{
	/// <summary>
	/// Defines a prerequisite that requires a single actor and event.
	/// </summary>
	public class SocialReactionPrerequisiteActorEvent : SingleActorSocialReactionPrerequisite
	{
		private readonly List<ActorHuman> actors = new List<ActorHuman>();

		protected void OnActorEvent(ActorHuman human) => actors.Add(human);

		/// <summary>
		/// Consumes one recorded event: Remove drops a single entry, so an actor recorded twice
		/// meets twice.
		/// </summary>
		public override bool Meets(ActorHuman actor)
		{
			if (!actors.Contains(actor))
				return false;
			
			actors.Remove(actor);
			return true;
		}
	}
}
