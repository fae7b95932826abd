/*
 * One-shot prerequisite that subscribes the inherited OnEvent straight to the rehab overflow
 * event, so each overflow arms it.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteRehabOverflow : SocialReactionPrerequisiteEvent
    {
        public SocialReactionPrerequisiteRehabOverflow()
        {
            Events.Gameplay.Wounded.OnRehabOverflow += OnEvent;
        }

        public override void OnDestroy()
        {
            Events.Gameplay.Wounded.OnRehabOverflow -= OnEvent;
        }
    }
}
