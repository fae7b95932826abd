/*
 * An event prerequisite triggered by the artillery finished event, hooked in the constructor and
 * unhooked in OnDestroy.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteArtilleryEnd : SocialReactionPrerequisiteEvent
	{
		public SocialReactionPrerequisiteArtilleryEnd()
		{
			Events.Gameplay.Map.OnArtilleryFinished += OnEvent;
		}

		public override void OnDestroy()
		{
			Events.Gameplay.Map.OnArtilleryFinished -= OnEvent;
		}
	}
}
