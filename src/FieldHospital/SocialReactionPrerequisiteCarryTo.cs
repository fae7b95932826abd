/*
 * Met when the actor is the main carrier or the helper of a carry behaviour and is no more than
 * halfway along. The carried target must be held by an ActorHuman, and the destination's tier-free
 * type must equal the configured target.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteCarryTo : SingleActorSocialReactionPrerequisite
	{
		private string carryTarget;
		public SocialReactionPrerequisiteCarryTo(string carryTarget)
		{
			this.carryTarget = carryTarget;
		}
		
		public override bool Meets(ActorHuman actorHuman)
		{
			AIBehaviourCarry carrying = actorHuman.CurrentBehaviour as AIBehaviourCarry;
			// A PercentageOfWay of 50 or less counts as just started, so 50 passes and 51 fails.
			bool justStarted = carrying != null && carrying.PercentageOfWay <= 50f;
			bool carriesCarryTarget = carrying != null && carrying.CarryTarget != null
			                          && (actorHuman == carrying.MainCarrier || actorHuman == carrying.Helper);
			return carriesCarryTarget && carrying.CarryTarget != null && carrying.CarryTarget.ActorContaining is ActorHuman
			       && carrying.CarryDestination != null && carrying.CarryDestination.TypeNoTier == carryTarget
			       && justStarted;
		}
	}
}
