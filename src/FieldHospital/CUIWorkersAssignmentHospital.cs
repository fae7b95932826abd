/*
 * Fills the surgical ward panel with three values: operations in progress against the ward's
 * patient slot count, patients waiting for surgery, and the success bonus from staff currently
 * working.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class CUIWorkersAssignmentHospital : CUIWorkersAssignmentBuilding
    {
        [SerializeField] private TMP_Text operationsInProgress;
        [SerializeField] private TMP_Text waitingForOperation;
        [SerializeField] private TMP_Text operationBonus;

        public override string Building
        {
            get { return "hospital_surgical_ward"; }
        }
        private string BaseHospitalWard
        {
            get { return "hospital_surgical_ward"; }
        }

        public override void RefreshDetails()
        {
            PlayerHuman player = (PlayerHuman)PlayersManager.GetPlayerAgent(0);
            ActorBuilding ward = player.Actors.FindBuilding(BaseHospitalWard, "", 0);
            var related = ObjectPool.GetFromGenericPool<System.Collections.Generic.List<ActorHuman>>();
            player.Actors.GetAllActorsWithJob("", ref related);

            int ongoing = 0;
            int surgery = 0;

            int totalSlots = ward.GetCountOfAllSlotsInBuilding("", false, SlotType.Patient);

            // Only actors with negative states are counted. Those with an Operate behaviour count
            // as ongoing, and otherwise a positive ready_for_operation param counts them as
            // waiting.
            foreach (ActorHuman human in related)
            {
                if (!human.HasNegativeStates())
                    continue;

                if (human.HasBehaviourOfType(BehaviourType.Operate, true))
                    ongoing++;
                else if (human.GetParam("ready_for_operation") > 0)
                    surgery++;
            }

            // Each working unit multiplies the miss chance by the configured fail factor. With a
            // factor of 0.5 and two units, chanceMiss is 0.25 and the bonus shows 75. With no
            // units it shows 0.
            float chanceMiss = 1f;
            for (int i = 0; i < CountOfWorkingUnits; i++)
            {
                chanceMiss *= GameData.Etc.nurse_hospital_mod.op_chance_fail_float;
            }

            int value = (int)(100 * (1f - chanceMiss));

            SetCurrentMaxText(operationsInProgress, ongoing, totalSlots);
            SetNumberText(waitingForOperation, surgery);
            SetPercentBonusText(operationBonus, value);
            ObjectPool.ReturnToGenericPool(related);
        }
    }
}
