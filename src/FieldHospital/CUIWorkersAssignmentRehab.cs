/*
 * Fills the rehab tent's detail panel with three figures. The first is the number of patients
 * occupying the tent's patient slots. The second counts actors that have negative states and an
 * Operate behaviour. The third is the percentage bonus that nurses inside the tent give to rehab
 * time.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using TMPro;

namespace FieldHospital
{
    public class CUIWorkersAssignmentRehab : CUIWorkersAssignmentBuilding
    {
        [UnityEngine.SerializeField] private TMP_Text totalRehabilitated = null;
        [UnityEngine.SerializeField] private TMP_Text totalOperations = null;
        [UnityEngine.SerializeField] private TMP_Text rehabEffectiveness = null;

        public override string Building => "rehab_tent";
        public override void RefreshDetails()
        {
            ActorBuilding building = GetBuilding();
            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            PlayerHuman playerHuman = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            playerHuman.Actors.GetAllActorsWithJob("", ref actors);
            int operatedPatients = 0;
            int inMaintenance = building.Holder.CountActorsInside("", SlotType.Patient, false);
            foreach (ActorHuman actor in actors)
            {
                if (actor.HasNegativeStates() && actor.HasBehaviourOfType(BehaviourType.Operate))
                {
                    operatedPatients++;
                }
            }
            // The bonus is a multiplier. Subtracting 1 and scaling by 100 turns 1.25 into 25, and
            // the int cast truncates, so 1.199 shows as 19.
            float rehabUpgrade = (playerHuman.Actors.GetBonusForActorsInsideBuilding("nurse", Building, GameData.Etc.nurse_rehab_mod.rehab_time_float, "nurse_rehab_mod"));
            int rehabUpgradePercentage = (int)((rehabUpgrade-1) * 100);
            SetNumberText(totalRehabilitated, inMaintenance);
            SetNumberText(totalOperations, operatedPatients);
            SetPercentBonusText(rehabEffectiveness, rehabUpgradePercentage);
        }
    }
}
