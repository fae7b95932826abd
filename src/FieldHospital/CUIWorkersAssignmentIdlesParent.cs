/*
 * Builds the list of idle workers for a job from the player's actors, drawn highest energy first.
 * Vehicle passengers and civilians are excluded. Healthy workers not assigned to a compatible
 * building go to a separate marked group shown after the regular idles. Slots are created up to
 * the lodging's tier-3 capacity, and empty slots beyond the current tier's capacity are shown
 * locked.
 */
using System.Collections.Generic;
using System.Linq;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class CUIWorkersAssignmentIdlesParent : CUIWorkersAssignmentHolder
    {
        [SerializeField] private CUIWorkersAssignmentWorker prefab;

        private WorkersEnergyComparer _comparer = new WorkersEnergyComparer();

        public override void Initialize(CUIWorkersAssignmentChild parent, string job)
        {
            base.Initialize(parent, job);
        }

        public override void RefreshDetails()
        {
        }

        public override void RefreshContents()
        {
            ClearAssignments();

            PlayerHuman player = (PlayerHuman)PlayersManager.GetPlayerAgent(0);
            List<ActorHuman> idles = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            List<ActorHuman> specialIdles = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetAllActorsWithJob(_job, ref idles);

            // The i-- after each RemoveAt keeps the index on the element that moved into the
            // removed spot, so no entry is skipped.
            for (int i = 0; i < idles.Count; i++)
            {
                if (idles[i].ActorContaining is ActorVehicle)
                {
                    idles.RemoveAt(i--);
                    continue;
                }

                if (idles[i].ConsideredCivilian)
                {
                    idles.RemoveAt(i--);
                    continue;
                }

                ActorSideDataWorker data = idles[i].GetSideData<ActorSideDataWorker>();
                if (!idles[i].UnhealthyOrInRehab && !player.Actors.ActorAssignedToCompatibleBuilding(idles[i]))
                {
                    ActorSideDataMedicTeam teamData = data as ActorSideDataMedicTeam;
                    // For a medic team, only one partner of a pair enters the special group. The
                    // second partner found is simply dropped.
                    if (teamData != null && specialIdles.Contains(teamData.Partner))
                    {
                        idles.RemoveAt(i--);
                    }
                    else
                    {
                        specialIdles.Add(idles[i]);
                        idles.RemoveAt(i--);
                    }
                    continue;
                }

                // Anyone unhealthy, in rehab, without worker data, or already holding an
                // assignment, a task or a prepared assignment is not treated as idle.
                if (idles[i].UnhealthyOrInRehab || data == null || data.HasAssignment || data.HasTaskAssignment || data.IsPreparedToAssign)
                {
                    idles.RemoveAt(i--);
                    continue;
                }
            }

            BuildingRoom lodging = player.Actors.FindBuildingRoom("staff_lodging");
            int capacity = lodging.GetCapacitySlotsOfJobForCurrentTier(_job, SlotType.Worker);
            int maxCapacity = lodging.GetCountOfJobCapacityForTier(_job, 3, SlotType.Worker);

            // Slots are pre-created up to the tier-3 capacity, so the locked slots stay visible
            // even when few workers are idle.
            while (_slots.Count < maxCapacity)
            {
                AddSlot();
            }

            idles.Sort(_comparer);

            int slotCount = 0;
            
            for (int i = 0; i < idles.Count; i++)
            {
                ActorHuman worker = idles[i];
                ActorSideDataMedicTeam data = worker.GetSideData<ActorSideDataWorker>() as ActorSideDataMedicTeam;
                // A medic team member is skipped when their partner already sits in a slot, so
                // each pair takes one slot.
                if (data != null && ContainsActor(data.Partner))
                    continue;
                
                while (_slots.Count <= slotCount)
                {
                    AddSlot();
                }

                int slotId = slotCount++;
                _slots[slotId].AssignWorker(worker);
            }

            for (int i = 0; i < specialIdles.Count; i++)
            {
                int slotId = slotCount++;
                ActorSideDataWorker actorSideData = specialIdles[i].GetSideData<ActorSideDataWorker>();
                _slots[slotId].AssignWorker(specialIdles[i], false);
                _slots[slotId].ToggleTakenMarker(true, true, actorSideData.AssignedBuildingType);
            }

            // Unfilled slots from slotCount onward are locked when their index reaches the current
            // capacity. For example, with capacity 6 and 4 workers placed, slots 4 and 5 stay open
            // and slots 6 and above are locked.
            for (; slotCount < _slots.Count; slotCount++)
            {
                _slots[slotCount].ToggleLockedMarker(slotCount >= capacity);
                _slots[slotCount].Refresh();
            }

            ObjectPool.ReturnToGenericPool(idles);
            ObjectPool.ReturnToGenericPool(specialIdles);
        }

        private void AddSlot()
        {
            var slot = Instantiate(prefab, slotsParent);
            slot.Initialize();
            _slots.Add(slot);
        }

        /// <summary>
        /// Hit-tests the rect two levels above slotsParent rather than slotsParent itself, and
        /// ignores whether any slot is empty.
        /// </summary>
        public override bool IsPositionWithin(Vector2 position)
        {
            return (slotsParent.parent.parent as RectTransform).GetWorldRect().Contains(position);
        }

        public bool ContainsChild(CUIWorkersAssignmentWorker worker)
        {
            return _slots.Contains(worker);
        }
    }
}
