/*
 * Child behaviour that walks one movable actor through a list of Vector3 waypoints, given as
 * struct parameters, in order. The currentPoint field tracks the next waypoint and is saved and
 * restored, which is why OnFire resets it only when no load is pending. The part moves the actor
 * to the current target and advances when it comes within squared distance 3. It re-issues the
 * move in RareUpdate if the actor has slowed below speed 1. The behaviour ends once currentPoint
 * passes the last waypoint.
 */
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    ///     Behevoiour used by Parts in other behaviours to move actors from point to point
    /// </summary>
    /* Parameters:
    (Actor) <Human>
    (Vector3) <Where colonist should move>
    */
    /// <summary>
    /// This will continue until the last target point is reached, and the move is reissued
    /// whenever the actor stops before getting there.
    /// </summary>
    public class AIBehaviourMoveTo : AIBehaviour
    {
        /// <summary>
        /// Index of the waypoint being walked to; it equals structParams.Count once the walk is
        /// done.
        /// </summary>
        private int currentPoint;

        public AIBehaviourMoveTo()
        {
            AddPart(new Part_WaitingLoop());
        }

        public override BehaviourType Type => BehaviourType.MoveTo;

        private ActorMovable Actor
        {
            get
            {
                return this.actors[0] as ActorMovable;
            }
        }

        /// <summary>
        /// Keeps reads in range after currentPoint has passed the end. Example: with 3 waypoints
        /// and currentPoint 3, the last waypoint, index 2, is used.
        /// </summary>
        private int ClampedIndex
        {
            get
            {
                return Mathf.Clamp(currentPoint, 0, structParams.Count - 1);
            }
        }

        private Vector3 Target
        {
            get
            {
                if (structParams.Count <= 0)
                    return new Vector3();
                return structParams[ClampedIndex].Vector3;
            }
        }

        /// <summary>
        /// With no waypoints this is true at once, since 0 &gt;= 0.
        /// </summary>
        private bool IsDone => currentPoint >= structParams.Count;

        protected override bool OnFire()
        {
            if (Actor == null)
                return false;
            // While a load is pending, currentPoint is left as is, so a value restored from the
            // save is kept.
            if (!Base.GameSave.LoadPending)
                currentPoint = 0;
            return true;
        }

        protected override void OnDispose()
        {
        }

        private void IncreaseProgress() => currentPoint++;

        protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["CurrentPoint"] = currentPoint.ToString();
        }

        protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            // Throws if the key is missing or not an integer; GetCustomSerializationData always
            // writes it.
            currentPoint = int.Parse(container["CurrentPoint"]);
        }

        private class Part_WaitingLoop : Part<AIBehaviourMoveTo>
        {
            private float checkMargin;

            public override void Fire()
            {
                base.Fire();
                // A squared-distance margin of 3 means a waypoint counts as reached within about
                // 1.73 units.
                this.checkMargin = 3f;
                Behaviour.Actor.MoveTo(Behaviour.Target, 5f);
            }

            public override bool IsFinished()
            {
                return Behaviour.IsDone;
            }

            public override void RareUpdate()
            {
                if (!ActorsBackToBehaviour)
                    return;
                // Re-issues the move toward the current target when the actor has nearly stopped
                // short of it.
                if (Behaviour.Actor.CurrentSpeed < 1.0f) //They got teleported for some reason...
                {
                    Behaviour.Actor.MoveTo(Behaviour.Target, 5f);
                }
            }

            public override void Update()
            {
                float sqrDist = Vector3.SqrMagnitude(Behaviour.Actor.transform.position - Behaviour.Target);
                if (!ActorsBackToBehaviour)
                    return;
                // Reaching a waypoint advances to the next one and moves toward it. After the last
                // waypoint, IsDone turns true and no new move is issued. Example: with two
                // waypoints, reaching index 1 sets currentPoint to 2, which ends the behaviour.
                if (sqrDist < this.checkMargin)
                {
                    Behaviour.IncreaseProgress();
                    if (!Behaviour.IsDone)
                    {
                        Behaviour.Actor.MoveTo(Behaviour.Target, 5f);
                    }
                }
            }
        }
    }
}
