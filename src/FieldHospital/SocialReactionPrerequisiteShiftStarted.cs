/*
 * Actor-event prerequisite hooked to the shift-started event on construction and unhooked in
 * OnDestroy, using the inherited OnActorEvent.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteShiftStarted : SocialReactionPrerequisiteActorEvent
    {
        public SocialReactionPrerequisiteShiftStarted()
        {
            Events.Actors.States.OnShiftStarted += OnActorEvent;
        }

        public override void OnDestroy()
        {
            Events.Actors.States.OnShiftStarted -= OnActorEvent;
        }
    }
}
