/*
 * Leave-and-enter behaviour whose movement step walks the actor along a Bezier spline passed as
 * the first parameter. Which end the walk starts from depends on which end lies closer to the
 * destination holder. After the base checks, OnFire falls back to the actor's reserved slot and
 * then to an idle slot in the holder. The spline is saved by name and looked up again on load.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// Actors leave their holder, follow a spline to the door and enter the target holder.
    /// </summary>
    public class AIBehaviourLeaveEnterHolderSplines : AIBehaviourLeaveEnterHolderBase
    {
        public override BehaviourType Type => BehaviourType.LeaveEnterHolderSplines;

        /// <summary>
        /// Because the base class reads the same parameter as a room or slot, Room and the passed
        /// slot are null when a spline is given.
        /// </summary>
        private BezierSpline Path
        {
            get
            {
                if (parameters.Count <= 0)
                    return null;
                return parameters[0] as BezierSpline;
            }
        }

        protected override void AddMovementPart()
        {
            AddPart(new Part_MoveToDoor());
        }

        /// <summary>
        /// Fills Slot from the holder when the base found none: first the actor's reserved slot,
        /// then an idle slot. Both lookups dereference Holder, so a side-target holder is required.
        /// </summary>
        protected override bool OnFire()
        {
            if (!base.OnFire())
            {
                return false;
            }

            if (Slot == null)
            {
                // default(SlotType) is the enum's zero value; what it matches is decided by the
                // holder.
                Slot = Holder.GetActorsReservedSlot(Human, default(SlotType));
            }

            if (Slot == null)
            {
                Slot = Holder.GetSlotForActor(Human, SlotType.Idle);
            }

            return true;
        }

        protected Vector3 PathStart => Path.GetStart();
        protected Vector3 PathEnd => Path.GetEnding();

        /// <summary>
        /// True when the spline's end lies farther from the holder than its start, measured with
        /// FlatSqrDistanceTo. Example: start 2 units away and end 10 units away gives 100 &gt; 4,
        /// so true.
        /// </summary>
        protected bool PathInverted
        {
            get
            {
                Vector3 start = Path.GetStart();
                Vector3 end = Path.GetEnding();
                Vector3 pos = Holder.transform.position;
                float dist1 = start.FlatSqrDistanceTo(pos);
                float dist2 = end.FlatSqrDistanceTo(pos);
                return dist2 > dist1;
            }
        }

        /// <summary>
        /// Path must be set when saving, since its name is read without a check.
        /// </summary>
        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["Spline"] = Path.SerializationName;
        }

        /// <summary>
        /// Looks the spline up by its saved name and places it as the first parameter, appending
        /// only when the list is empty. If no spline is found, the parameters stay as they are.
        /// </summary>
        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            if (container.TryGetValue("Spline", out var data))
            {
                var path = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(data, true);
                if (path)
                {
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

        protected class Part_MoveToDoor : Part<AIBehaviourLeaveEnterHolderSplines>
        {
            public override void Fire()
            {
                base.Fire();
                // While a load is pending no new spline move is started; IsFinished still polls
                // the actor's MovingBySpline flag.
                if (GameSave.LoadPending)
                {
                    return;
                }

                // Arguments follow the order used in AIBehaviourMoveBySpline: end progress, start
                // progress, entry point, then 0. When inverted, the move enters at PathEnd with
                // end progress 0.1. Otherwise it enters at PathStart with both progress values at
                // 0.
                if (Behaviour.PathInverted)
                {
                    Behaviour.Human.MoveBySpline(Behaviour.Path, 0.1f, 0.0f, Behaviour.PathEnd, 0f);
                }
                else
                {
                    Behaviour.Human.MoveBySpline(Behaviour.Path, 0.0f, 0.0f, Behaviour.PathStart, 0f);
                }
            }

            public override bool IsFinished()
            {
                return !Behaviour.Human.MovingBySpline;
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
