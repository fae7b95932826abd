/*
 * Actor-event prerequisite fed by the rehab-finished event, subscribed on construction and
 * released in OnDestroy.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteRehabFinished : SocialReactionPrerequisiteActorEvent
    {
        public SocialReactionPrerequisiteRehabFinished()
        {
            Events.Gameplay.Wounded.OnRehabFinished += OnActorEvent;
        }

        public override void OnDestroy()
        {
            Events.Gameplay.Wounded.OnRehabFinished -= OnActorEvent;
        }
    }
}
