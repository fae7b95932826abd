/*
 * Actor-event prerequisite subscribed to the meal event on construction; OnDestroy removes the
 * subscription.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteOnMeal : SocialReactionPrerequisiteActorEvent
    {
        public SocialReactionPrerequisiteOnMeal()
        {
            Events.Actors.States.OnMeal += OnActorEvent;
        }


        public override void OnDestroy()
        {
            Events.Actors.States.OnMeal -= OnActorEvent;
        }
    }
}
