/*
 * Fills the roster slots with doctors working in player 0's surgical ward, capped by the ward's
 * available doctor slot count. Slots past either limit get null and show empty, and the pooled
 * list is returned after use.
 */
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;

namespace FieldHospital
{
    public class HUDGoverningDoctorsManager : MonoBehaviour
    {
        [SerializeField] private HUDGoverningDoctorSlot[] doctorSlots = null;

        public void ReloadDoctors()
        {
            // With no players there is no player 0 to read the ward from.
            if (PlayersManager.PlayersCount <= 0) return;

            var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var operatingRoom = player.Actors.FindBuilding("hospital_surgical_ward");

            operatingRoom.Holder.FetchActorsInsideWithJob("doctor", ref doctors, SlotType.Worker);
            var availableSlots = operatingRoom.Holder
                .GetAvailableSlotsCount("doctor");

            for (var i = 0; i < doctorSlots.Length; i++)
            {
                // For example, 4 slots, 3 available and 2 doctors fill slots 0 and 1 and leave 2
                // and 3 empty.
                var actor = i < availableSlots && i < doctors.Count ? doctors[i] : null;
                doctorSlots[i].AssignActor(actor);
            }
            // The slots hold the actors themselves, not the list, so returning it here is fine.
            ObjectPool.ReturnToGenericPool(doctors);
        }
    }
}
