/*
 * Child behaviour that moves one movable actor along a Bezier spline taken from the first
 * parameter. End progress, start progress and an entry point come from struct parameters 0, 1 and
 * 2, each defaulting to zero when absent. Its single part passes these once to the actor's
 * MoveBySpline, then waits until the actor reports it is no longer moving by spline. The spline is
 * saved by name and resolved from the scene's spline collection on load.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    ///     Behevoiour used by Parts in other behaviours to move actors along spline
    /// </summary>
    /* Parameters:
    (Actor) <Human>
    (Gameobject) <path GO>
    (Float) <EndProgress>
    (Float) <StartProgress>
    (Vector3) <Starting lerp into spline>
    */
    public class AIBehaviourMoveBySpline : AIBehaviour
    {
        public override BehaviourType Type => BehaviourType.MoveBySpline;

        /// <summary>
        /// Null when the first actor is not movable; OnFire refuses to start in that case.
        /// </summary>
        private ActorMovable Actor
        {
            get
            {
                return this.actors[0] as ActorMovable;
            }
        }

        /// <summary>
        /// Throws on an empty parameter list; OnFire refuses to start without a parameter.
        /// </summary>
        public BezierSpline Path => parameters[0] as BezierSpline;

        private float EndProgress
        {
            get
            {
                if (structParams.Count <= 0)
                    return 0f;
                else
                    return structParams[0].Float;
            }
        }

        private float StartProgress
        {
            get
            {
                if (structParams.Count <= 1)
                    return 0f;
                return structParams[1].Float;
            }
        }

        /// <summary>
        /// Point the actor comes in from before following the spline; the zero vector when fewer
        /// than three struct parameters are given.
        /// </summary>
        private Vector3 StartPoint
        {
            get
            {
                if (structParams.Count <= 2)
                    return new Vector3();
                return structParams[2].Vector3;
            }
        }

        private bool IsDone => !Actor.MovingBySpline;

        /// <summary>
        /// The actor's current spline progress, readable from outside.
        /// </summary>
        public float ProgressLerp => Actor.SplineLerp;

        public AIBehaviourMoveBySpline ()
        {
            AddPart(new Part_WaitingLoop());
        }

        protected override bool OnFire()
        {
            if (this.Actor == null)
                return false;
            if (parameters.Count == 0)
            {
                return false;
            }
            return true;
        }


        protected override void OnDispose()
        {
        }

        protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            // Path must be set when saving, since its name is read without a check.
            container["Spline"] = Path.SerializationName;
        }

        /// <summary>
        /// Places the found spline as the first parameter, appending only when the list is empty.
        /// If the name is not found, the parameters keep whatever they held.
        /// </summary>
        protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            if (container.TryGetValue("Spline", out var data))
            {
                var path = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(data, true);
                if (path)
                {
                    // OnFire needs at least one parameter, so a restored spline keeps a loaded
                    // behaviour startable.
                    if (parameters.Count == 0)
                    {
                        parameters.Add(path);
                    }
                    else
                    {
                        parameters[0] = path;
                    }
                }
            }
        }

        private class Part_WaitingLoop : Part<AIBehaviourMoveBySpline>
        {
            public override void Fire()
            {
                base.Fire();
                Behaviour.Actor.MoveBySpline(Behaviour.Path, Behaviour.EndProgress, Behaviour.StartProgress, Behaviour.StartPoint, 0f);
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

            }
        }
    }
}
