/*
 * Summarises one job's workforce for the first player: how many sit in the default staff building,
 * how many are elsewhere, and the total against the job's capacity. It refreshes on enable and
 * whenever a building upgrade finishes, and it recreates its two text buffers on a language
 * change.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDWorkerStateCounter : MonoBehaviour
    {
        /// <summary>
        /// The class's own job list, including Doctor and Scout, mapped to ids by
        /// JobTypeToStringID.
        /// </summary>
        public enum JobType
        {
            Engineer,
            Medic,
            Nurse,
            Doctor,
            Scout
        }

        [SerializeField]
        JobType assignableJobType;
        [SerializeField]
        TMP_Text availableWorkersLabel;
        [SerializeField]
        TMP_Text freeWorkersLabel;
        [SerializeField]
        TMP_Text workingWorkersLabel;

        private int previousPickedNumber;
        private StringBuilder availableWorkersBuilder;
        private StringBuilder workersBuilder;

        private int valueIndex;

        private string JobID => JobTypeToStringID(assignableJobType);
        private PlayerHuman player;

        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            Events.Building.Upgrade.OnFinish += Refresh;


            if (availableWorkersBuilder == null)
            {
                RefreshBuilders();
            }

            RefreshAssignableSlots();
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
            Events.Building.Upgrade.OnFinish -= Refresh;
        }
        private void Refresh(BuildingRoom room, string upgradeID)
        {
            if (availableWorkersBuilder == null)
            {
                RefreshBuilders();
            }

            RefreshAssignableSlots();
        }

        private void RefreshBuilders()
        {
            availableWorkersBuilder = new StringBuilder("99/99");
            workersBuilder = new StringBuilder("99");

        }
        private void RefreshAssignableSlots()
        {
            if (PlayersManager.PlayersCount <= 0)
                return;

            if (!player)
                player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            // Workers counted under the default staff building's tierless type are the ones not
            // placed elsewhere.
            string staffLodge = player.Actors.FindDefaultStaffBuilding().TypeNoTier;
            int assignedWorkerCount = player.Actors.CountActorsBuilding(JobID, false, staffLodge);

            int slotCount;

            // For doctor-compatible jobs, capacity is the sum of doctor worker slots in the
            // surgical, chemical and psychological wards. The chemical and psychological wards are
            // added only if present, while the surgical ward is used without a check. Other jobs
            // use the actor cap.
            if (ActorMovable.IsJobCompatible(JobID, "doctor"))
            {
                BuildingRoom surgicalWard = player.Actors.FindBuildingRoom("hospital_surgical_ward");
                BuildingRoom chemicalWard = player.Actors.FindBuildingRoom("hospital_chemical_ward");
                BuildingRoom psychologyWard = player.Actors.FindBuildingRoom("hospital_psychological_ward");

                slotCount = surgicalWard.GetCountOfSlotTypeForJob("doctor", SlotType.Worker, false);

                if (chemicalWard)
                {
                    slotCount += chemicalWard.GetCountOfSlotTypeForJob("doctor", SlotType.Worker, false);
                }
                if (psychologyWard)
                {
                    slotCount += psychologyWard.GetCountOfSlotTypeForJob("doctor", SlotType.Worker, false);
                }
            }
            else
            {
                slotCount = player.Actors.CountMaxCapForActor(JobID);
            }

            int totalWorkerCount = player.Actors.CountActors(JobID);
            // For example, 8 workers with 3 in the lodge leaves 5.
            int freeCount = totalWorkerCount - assignedWorkerCount;

            // workersBuilder is shared: the lodge count goes to freeWorkersLabel, then the same
            // buffer is refilled with freeCount for workingWorkersLabel, so each SetText must
            // happen before the next fill.
            TextUtility.FillIntToStringBuilder(workersBuilder, assignedWorkerCount, 0, 1);
            freeWorkersLabel.SetText(workersBuilder);

            TextUtility.FillIntToStringBuilder(workersBuilder, freeCount, 0, 1);
            workingWorkersLabel.SetText(workersBuilder);

            // The total and the capacity fill the "99/99" buffer at indices 0 to 1 and 3 to 4.
            TextUtility.FillIntToStringBuilder(availableWorkersBuilder, totalWorkerCount, 0, 1);
            TextUtility.FillIntToStringBuilder(availableWorkersBuilder, slotCount, 3, 4);


            availableWorkersLabel.SetText(availableWorkersBuilder);
        }

        private string JobTypeToStringID(JobType jobType)
        {
            switch (jobType)
            {
                case JobType.Engineer:
                    return "engineer";
                case JobType.Medic:
                    return "medic";
                case JobType.Nurse:
                    return "nurse";
                case JobType.Doctor:
                    return "doctor";
                case JobType.Scout:
                    return "scout";
                default:
                    return "";
            }
        }

    }
}
