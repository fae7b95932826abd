/*
 * Passes when the human's leave/enter behaviour targets a building with a room whose pending
 * construction is assigned to this same human.
 */
using UnityEngine;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteGoingToConstruction : SingleActorSocialReactionPrerequisite
    {
        public override bool Meets(ActorHuman actorHuman)
        {
            // Any other behaviour, or a side target that is not a building, leaves building null
            // and fails.
            var holder = actorHuman.CurrentBehaviour as AIBehaviourLeaveEnterHolder;
            var building = holder?.GetCurretSideTarget() as ActorBuilding;

            if (building == null)
            {
                return false;
            }

            for (var i = 0; i < building.RoomsCount; i++)
            {
                var room = building.GetRoom(i, false);
                if (room.ConstructionPending && room.ConstructionWorker == actorHuman)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
