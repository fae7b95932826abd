/*
 * One-shot prerequisite armed by each failed-operation event, whichever operation failed; the next
 * Meets that sees it returns true and clears it.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteOnOperationFail : SocialReactionPrerequisiteEvent
    {
        public SocialReactionPrerequisiteOnOperationFail()
        {
            Events.Gameplay.Operation.OnFail += OnOperationComplete;
        }

        public override void OnDestroy()
        {
            Events.Gameplay.Operation.OnFail -= OnOperationComplete;
        }

        private void OnOperationComplete(AIBehaviourOperate operation)
        {
            OnEvent();
        }
    }
}
