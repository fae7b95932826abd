/*
 * Child behaviour that moves one movable actor straight toward a Vector3 target, taken from the
 * first struct parameter, using the actor's LerpTo. Its single part starts the lerp from the
 * actor's current position. Each frame it restarts the lerp if the actor has slowed below speed 1.
 * It finishes once the actor is within squared distance 0.1 of the target.
 */
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    ///     Behevoiour used by Parts in other behaviours to move actors a little bit in a different was
    /// </summary>
    /* Parameters:
    (Actor) <Human>
    (Vector3) <Where colonist should lerp to>
    */
    public class AIBehaviourLerpTo : AIBehaviour
    {
        public AIBehaviourLerpTo()
        {
            AddPart(new Part_WaitingLoop());
        }

        public override BehaviourType Type => BehaviourType.LerpTo;

        private ActorMovable Actor => actors[0] as ActorMovable;

        private Vector3 Target
        {
            get
            {
                // This zero vector is never used by the part, because OnFire refuses to start
                // without a struct parameter.
                if (structParams.Count == 0)
                    return new Vector3();
                return structParams[0].Vector3;
            }
        }

        /// <summary>
        /// A squared distance under 0.1 means within about 0.32 units.
        /// </summary>
        private bool IsDone => UnityEngine.Vector3.SqrMagnitude(Actor.transform.position - Target) < 0.1f;

        /// <summary>
        /// Refuses to start without a movable actor or a target point.
        /// </summary>
        protected override bool OnFire()
        {
            if (Actor == null)
                return false;
            if (structParams.Count == 0)
            {
                return false;
            }
            return true;
        }

        protected override void OnDispose()
        {

        }

        private class Part_WaitingLoop : Part<AIBehaviourLerpTo>
        {
            public override void Fire()
            {
                base.Fire();
                Behaviour.Actor.LerpTo(Behaviour.Actor.transform.position, Behaviour.Target);
            }

            public override bool IsFinished()
            {
                return Behaviour.IsDone;
            }
            public override void RareUpdate()
            {

            }

            public override void Update()
            {
                // The restart is skipped unless ActorsBackToBehaviour is set.
                if (!ActorsBackToBehaviour)
                    return;
                if (Behaviour.Actor.CurrentSpeed < 1.0f) //They got teleported for some reason...
                {
                    Behaviour.Actor.LerpTo(Behaviour.Actor.transform.position, Behaviour.Target);
                }
            }
        }
    }
}
