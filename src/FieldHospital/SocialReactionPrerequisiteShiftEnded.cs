/*
 * Actor-event prerequisite hooked to the shift-ended event on construction and unhooked in
 * OnDestroy; its handler is the inherited OnActorEvent.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteShiftEnded : SocialReactionPrerequisiteActorEvent
    {
        public SocialReactionPrerequisiteShiftEnded()
        {
            Events.Actors.States.OnShiftEnded += OnActorEvent;
        }

        public override void OnDestroy()
        {
            Events.Actors.States.OnShiftEnded -= OnActorEvent;
        }
    }
}
