/*
 * Met when the actor's animator parameter with the given name is a non-zero float or a true bool.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteAnimation : SingleActorSocialReactionPrerequisite
	{
		private readonly string animation;
		public SocialReactionPrerequisiteAnimation(string anim)
		{
			animation = anim;
		}
		
		public override bool Meets(ActorHuman actorHuman)
		{
			return actorHuman.Animator.GetFloat(animation) != 0 || actorHuman.Animator.GetBool(animation);
		}
	}
}
