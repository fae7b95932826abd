/*
 * Fills the admission tent's panel with wounded counts gathered from the player's actors, plus the
 * nurse bonus of the tent's current behaviour shown as a percentage.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Base;

namespace FieldHospital
{
    public class CUIWorkersAssignmentAdmission : CUIWorkersAssignmentBuilding
    {
        public override string Building => "admission_tent";

        [SerializeField]
        private TMP_Text woundedInAdmission;
        [SerializeField]
        private TMP_Text waitingForOperation;
        [SerializeField]
        private TMP_Text woundedOutside;
        [SerializeField]
        private TMP_Text bonusInfo;

        public override void RefreshDetails()
        {
            ActorBuilding building = GetBuilding();

            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            player.Actors.GetAllActorsWithJob("", ref actors);

            // The denominator of the wounded count comes from the building holder's patient slot
            // count.
            int maxVacantSlots = building.Holder.GetAvailableSlotsCount("", false, SlotType.Patient);
            int wouldedCounter = 0;
            int waitingForSurgery = 0;
            int onStationClosest = 0;
            // Only actors with negative states count. One inside the tent counts as in admission;
            // one whose ready_for_operation is positive counts as waiting wherever it is; any
            // other one outside the tent counts as outside. A ready patient inside the tent is
            // therefore counted twice.
            foreach (var actor in actors)
            {
                if (!actor.HasNegativeStates())
                {
                    continue;
                }

                if (actor.ActorContaining == building)
                {
                    wouldedCounter++;
                }

                if (actor.GetParam("ready_for_operation") > 0)
                {
                    waitingForSurgery++;
                }
                else if (actor.ActorContaining != building)
                {
                    onStationClosest++;
                }
            }

            if (woundedInAdmission)
            {
                SetCurrentMaxText(woundedInAdmission, wouldedCounter, maxVacantSlots);
            }

            if (waitingForOperation)
            {
                SetNumberText(waitingForOperation, waitingForSurgery);
            }

            if (woundedOutside)
            {
                SetNumberText(woundedOutside, onStationClosest);
            }

            if (bonusInfo)
            {
                if (building.CurrentBehaviour is AIBehaviourAdmissionTentLoop behaviour)
                {
                    // NurseBonus is used as a multiplier: 1.25 becomes 25 and 0.8 becomes 20,
                    // because the distance from 1 is made absolute and then truncated to an int.
                    var bonus = behaviour.NurseBonus();
                    bonus = Mathf.Abs(100 * (bonus - 1f));
                    SetPercentBonusText(bonusInfo, (int)bonus);
                }
            }

            // The pooled list goes back to the pool on every path, since the method has no early
            // return.
            ObjectPool.ReturnToGenericPool(actors);
        }
    }
}
