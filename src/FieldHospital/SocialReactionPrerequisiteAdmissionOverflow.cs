/*
 * An event prerequisite fed by the wounded admission overflow event. OnDestroy must run to remove
 * the handler from the static event.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteAdmissionOverflow : SocialReactionPrerequisiteEvent
	{
		public SocialReactionPrerequisiteAdmissionOverflow()
		{
			Events.Gameplay.Wounded.OnAdmissionOverflow += OnEvent;
		}

		public override void OnDestroy()
		{
			Events.Gameplay.Wounded.OnAdmissionOverflow -= OnEvent;
		}
	}
}
