/*
 * Computes values from a patient's first healable state and from player 0's resources: time to
 * death, medicine type and cost, and whether operating or amputating is allowed. The decision view
 * charges with GetTotalHealingCost and the details panel shows the same formula, so the displayed
 * cost and the charged cost agree.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDGoverningHelper : MonoBehaviour
    {
        public float GetTimeToDeath(ActorHuman actor)
        {
            if (!actor) return 0;

            var state = actor.GetFirstHealableState().StateID;
            var depletionCurrent = GameData.Injuries[state].hp_depletion_int;
            // A zero depletion is treated as 1 so the division below cannot be by zero.
            if(depletionCurrent == 0)
                depletionCurrent = 1;

            // For example, health of 50 after the resolution divide with a depletion of 10 gives
            // 5.
            return (float) actor.Health / Actor.STAT_RESOLUTION / depletionCurrent;
        }

        public int GetHealingCost(ActorHuman human)
        {
            return human.GetFirstHealableState().OperationCost;
        }

        public string GetMedicineRequired(ActorHuman human)
        {
            var state = human.GetFirstHealableState().StateID;
            var data = GameData.Injuries[state];
            var type = data.type;
            // Any type other than chemical or psychological, unknown ones included, needs physical
            // medicine.
            switch (type)
            {
                case "chemical": return "chemical_medicine";
                case "psychological": return "psychological_medicine";
                default: return "physical_medicine";
            }
        }

        public int GetTotalHealingCost(ActorHuman actor)
        {
            if (!actor) return 0;
            var baseCost = GetHealingCost(actor);
            var mod = GetCostModifier(actor);

            // Never below 1: a base of 3 with a reduction of 5 still costs 1.
            return Mathf.Max(baseCost - mod, 1);
        }

        public int GetCostModifier(ActorHuman actor)
        {
            if (IsMarkedForAmputation(actor))
            {
                return GameConsts.Int("amputation_cost_reduction");
            }

            return 0;
        }

        public bool IsMarkedForAmputation(ActorHuman actor)
        {
            return actor && actor.GetParam("operation_amputation") > 0;
        }

        public bool CanOperate(ActorHuman actor)
        {
            if (!actor) return false;

            // Both -1 (rejected) and 1 (operating) count as decided.
            if (actor.GetParam("ready_for_operation") != 0)
            {
                return false; // Already decided
            }

            if (!AnyDoctorIdle()) 
                return false;

            var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var medicineType = GetMedicineRequired(actor);
            var medicineTotal = GetTotalHealingCost(actor);

            // Compared against player 0's stock of the medicine type matched to the wound.
            return medicineTotal <= player.Resources[medicineType];
        }

        public bool AnyDoctorIdle()
        {
            return true;
        }

        public bool AnyDoctorCanAmputate()
        {
            bool canAmputate = false;

            var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var operatingRoom = player.Actors.FindBuilding("hospital_surgical_ward");
            var doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            operatingRoom.Holder.FetchActorsInsideWithJob("doctor", ref doctors, SlotType.Worker);
            for (var i = 0; i < doctors.Count; i++)
            {
                // The room's unlock is tested inside the loop, so with no doctors in the ward this
                // returns false.
                if (doctors[i].GetParam("amputation") > 0 || operatingRoom.GetRoom().HasParam("unlock_amputation"))
                {
                    canAmputate = true;
                    break;
                }
            }
            ObjectPool.ReturnToGenericPool(doctors);

            return canAmputate;
        }
    }
}
