/*
 * Subselection icon that counts pending emergencies among doctors working in the subselection's
 * target building. Positive emergencies go to counter 0 and negative ones to counter 1. The count
 * runs on every Refresh, after the base class has updated the name and button sprite.
 */
using System.Collections.Generic;

using Base;

namespace FieldHospital
{
    public class HUDIconInstanceBuildingOperations : HUDIconInstanceBuildingSubselection
    {
        public override void Refresh()
        {
            base.Refresh();
            List<ActorHuman> doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob("doctor", ref doctors, SlotType.Worker, false);
            int badEmergencies = 0;
            int goodEmergencies = 0;
            for(int i = 0; i < doctors.Count; i++)
            {
                AIBehaviourOperate operation = doctors[i].CurrentBehaviour as AIBehaviourOperate;
                // Doctors that are not operating, or have no emergency pending, count toward
                // neither counter.
                if(operation == null || !operation.EmergencyPending)
                {
                    continue;
                }
                if(operation.CurrentEmergency.IsPositive)
                {
                    goodEmergencies++;
                }
                else
                {
                    badEmergencies++;
                }
            }
            // Returned to the pool before the counters are set; the list must not be used after
            // this.
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(doctors);
            SetCounter(0, goodEmergencies);
            SetCounter(1, badEmergencies);
        }
    }
}
