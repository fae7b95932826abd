/*
 * Spline leave-and-enter behaviour that wraps the spline walk in two lerp child behaviours. The
 * actor first lerps to the spline end where the walk begins, then walks the spline. It then lerps
 * back to the destination slot, provided that slot is an outside one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// Same as vanilla LeaveHolderSplines but actors lerp directly into and out of building with custome slots
    /// </summary>
    public class AIBehaviourLeaveEnterHolderSplinesWithLerp : AIBehaviourLeaveEnterHolderSplines
    {
        public override BehaviourType Type => BehaviourType.LeaveEnterHolderSplinesWithLerp;

        /// <summary>
        /// With the base parts, the ids are 0 exit, 1 lerp, 2 spline walk, 3 lerp, 4 enter. The ids
        /// 1 and 3 below refer to these positions.
        /// </summary>
        protected override void AddMovementPart()
        {
            AddPart(new Part_ChildBehaviour(BehaviourType.LerpTo));
            AddPart(new Part_MoveToDoor());
            AddPart(new Part_ChildBehaviour(BehaviourType.LerpTo));
        }

        protected override bool GetActorForChildPart(int id, ref List<Actor> actors)
        {
            actors.Add(Human);
            return true;
        }

        /// <summary>
        /// Supplies each lerp child's target by part id. It returns false for other ids, and for id
        /// 3 when the slot is missing or not outside.
        /// </summary>
        protected override bool GetStructParametersForChildPart(int id, ref List<BehaviourParam> parameters)
        {
            switch (id)
            {
                case 1: //Lerp to door
                    // This is the same end that Part_MoveToDoor enters the spline from, so the
                    // lerp ends where the walk begins.
                    parameters.Add(PathInverted ? PathEnd : PathStart);
                    break;
                case 3: //Lerp back in
                    if (Slot && Slot.IsOutside)
                    {
                        parameters.Add(Slot.transform.position);
                    }
                    else
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
