/*
 * Counterpart for finished operations: each OnFinish event arms the inherited flag, ignoring the
 * operation, and a single passing Meets call consumes it.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteOnOperationSuccess : SocialReactionPrerequisiteEvent
    {
        public SocialReactionPrerequisiteOnOperationSuccess()
        {
            Events.Gameplay.Operation.OnFinish += OnOperationComplete;
        }

        public override void OnDestroy()
        {
            Events.Gameplay.Operation.OnFinish -= OnOperationComplete;
        }

        private void OnOperationComplete(AIBehaviourOperate operation)
        {
            OnEvent();
        }
    }
}
