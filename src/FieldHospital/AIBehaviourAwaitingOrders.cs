/*
 * Keeps an actor idle: its single part never finishes and does nothing on any tick, so the actor
 * stays in this state until another behaviour replaces it.
 */
namespace FieldHospital
{
    public class AIBehaviourAwaitingOrders : AIBehaviour
    {
        public override BehaviourType Type
        {
            get { return BehaviourType.AwaitingOrders; }
        }

        public AIBehaviourAwaitingOrders()
        {
            AddPart(new Part_WaitingLoop());
        }

        protected override bool OnFire()
        {
            return true;
        }

        protected override void OnDispose()
        {
            
        }

        private class Part_WaitingLoop : Part<AIBehaviourAwaitingOrders>
        {
            public override void Fire()
            {
                base.Fire();
            }

            public override bool IsFinished()
            {
                // Returning false keeps the actor waiting indefinitely instead of ending the
                // behaviour.
                return false;
            }

            public override void RareUpdate()
            {
                
            }

            public override void Update()
            {
                
            }
        }
    }
}
