using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    ///     Behevoiour used by Parts in other behaviours to move actors from point to point and then dispose
    /// </summary>
    /* Parameters:
    (Actor) <Human>
    (Vector3) <Same as move to>
    */
    /// <summary>
    /// Actor will go to specified point in nav mesh and then disappear.
    /// Designed to be teleport out of supply cart behaviour.
    /// </summary>
    /// Parts:
    /// Fire #1 - tell actor to leave building
    /// Fire #2 - tell actor to move to point
    /// Fire #3 - kill actor
    public class AiBehaviourMoveToTargetAndDispose : AIBehaviour
    {
        public override BehaviourType Type => BehaviourType.MoveAndDispose;

        public ActorMovable Actor
        {
            get
            {
                return this.actors[0] as ActorMovable;
            }
        }

        /// <summary>
        /// Part order is 0 exit, 1 MoveTo child, 2 kill the actor.
        /// </summary>
        public AiBehaviourMoveToTargetAndDispose()
        {
            AddPart(new Part1_Exit());
            AddPart(new Part_ChildBehaviour(BehaviourType.MoveTo));
            AddPart(new Part3_DisposeActor());
        }

        /// <summary>
        /// Accepts unconditionally. The child part still reads structParams[0] as its destination,
        /// so that entry must be present.
        /// </summary>
        protected override bool OnFire()
        {
            return true;
        }

        protected override void OnDispose()
        {
        }

        /// <summary>
        /// There is only one child part, so id is ignored in both child handlers.
        /// </summary>
        protected override bool GetActorForChildPart(int id, ref List<Actor> actors)
        {
            actors.Add(this.Actor);
            return true;
        }

        protected override bool GetStructParametersForChildPart(int id, ref List<BehaviourParam> parameters)
        {
            // The first struct parameter, the destination, is passed to MoveTo unchanged.
            parameters.Add(this.structParams[0]);
            return true;
        }


        private class Part1_Exit : Part<AiBehaviourMoveToTargetAndDispose>
        {
            public override void Fire()
            {
                base.Fire();
                AutoComplete = true;

                // Actor is expected to be an ActorHuman. The cast result is used without a null
                // check.
                var actorHuman = Behaviour.Actor as ActorHuman;
                Actor containingActor = actorHuman.ActorContaining;
                if (containingActor == null)
                {
                    return; // Spawned colonist.
                }
                else
                {
                    // The zero vector is passed as the leave position instead of computing one as
                    // the leave-enter behaviours do.
                    containingActor.Holder.ActorLeave(actorHuman, true, default(Vector3));
                }
            }

            public override bool IsFinished()
            {
                return true;
            }

            public override void Update()
            {

            }

            public override void RareUpdate()
            {

            }
        }

        private class Part3_DisposeActor : Part<AiBehaviourMoveToTargetAndDispose>
        {
            public override void Fire()
            {
                // Runs only after the MoveTo child part has finished, so the actor is removed at
                // the destination.
                base.Fire();
                // Buh-bye
                Behaviour.Actor.KillActor(true);
            }

            public override bool IsFinished()
            {
                return true;
            }

            public override void Update()
            {

            }

            public override void RareUpdate()
            {
                
            }
        }
    }
}
