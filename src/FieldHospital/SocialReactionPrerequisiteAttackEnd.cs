/*
 * An event prerequisite triggered by the defense complete combat event, hooked in the constructor
 * and unhooked in OnDestroy.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteAttackEnd : SocialReactionPrerequisiteEvent
	{
		public SocialReactionPrerequisiteAttackEnd()
		{
			Events.Gameplay.Combat.OnDefenseComplete += OnEvent;
		}
		
		public override void OnDestroy()
		{
			Events.Gameplay.Combat.OnDefenseComplete -= OnEvent;
		}
	}
}
