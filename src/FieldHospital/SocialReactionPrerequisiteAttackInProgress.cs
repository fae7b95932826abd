/*
 * A concrete form of the attack base class whose Meets simply reports the Met flag that the base
 * keeps up to date.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteAttackInProgress : SocialReactionPrerequisiteAttackInProgressBase
	{
		public override bool Meets()
		{
			return Met;
		}
	}
}
