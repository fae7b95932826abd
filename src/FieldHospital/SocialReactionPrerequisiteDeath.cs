/*
 * One-shot prerequisite armed when a human dies whose first healable injury type equals the
 * configured reason, or who has the starvation state while the reason is "starvation".
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteDeath : SocialReactionPrerequisiteEvent
    {
        private readonly string reason;

        public SocialReactionPrerequisiteDeath(string reason)
        {
            this.reason = reason;
            Events.Actors.States.OnDeathInitial += AddDeath;
        }

        public override void OnDestroy()
        {
            Events.Actors.States.OnDeathInitial -= AddDeath;
        }

        private void AddDeath(Actor actor, bool a)
        {
            // Non-human actors never arm it; the injury match is tried first, and starvation only
            // when that match fails.
            ActorHuman humanActor = actor as ActorHuman;
            if (humanActor == null)
            {
                return;
            }

            ActorStateInjury healableState = humanActor.GetFirstHealableState();
            if (healableState != null && reason == healableState.Type)
            {
                Met = true;
                return;
            }

            if (humanActor.HasState("starvation") && reason == "starvation")
            {
                Met = true;
            }
        }
    }
}
