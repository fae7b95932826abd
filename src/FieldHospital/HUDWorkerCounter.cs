/*
 * Shows how many workers of one job are assigned to one building against that building's slots, as
 * a "workers/slots" label. The label is redrawn on enable, when any building upgrade finishes and
 * when the CUI is toggled off; language changes recreate the buffer. The job and building enums
 * map to string ids through switch helpers, and unmapped buildings fall back to staff lodging.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDWorkerCounter : MonoBehaviour
    {
        [SerializeField]
        BuildingProductionType buildingType;
        [SerializeField]
        AssignableJobType assignableJobType;
        [SerializeField]
        TMP_Text availableWorkersLabel;

        StringBuilder availableWorkersBuilder;
        private string JobID => JobTypeToStringID(assignableJobType);
        PlayerHuman player;
        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            Events.Building.Upgrade.OnFinish += OnUpgradeFinish;
            Events.UI.Other.OnCUIToggle += OnCUIToggle;
            if (availableWorkersBuilder == null)
            {
                RefreshBuilders();
            }

            RefreshAssignableSlots();
        }
        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinish;
            Events.UI.Other.OnCUIToggle -= OnCUIToggle;
        }

        private void OnUpgradeFinish(BuildingRoom room, string upgradeId)
        {
            Refresh();
        }

        private void OnCUIToggle(bool state)
        {
            // Only the closing toggle triggers a refresh.
            if (state) { return; }
            Refresh();

        }

        private void Refresh()
        {
            if (availableWorkersBuilder == null)
            {
                RefreshBuilders();
            }

            RefreshAssignableSlots();
        }

        private void RefreshBuilders()
        {

            // In this placeholder, characters 0 and 1 take the worker count and characters 3 and 4
            // take the slot count, around the slash at index 2.
            availableWorkersBuilder = new StringBuilder("99/99");

        }
        private void RefreshAssignableSlots()
        {
            if (PlayersManager.PlayersCount <= 0)
                return;

            if (!player)
                player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            ActorBuilding building = player.Actors.FindBuilding(BuildingTypeToStringID(buildingType));

            // Without that building, the label keeps its previous text.
            if (building == null)
            {
                return;
            }


            List<ActorHuman> actorsWithThatJob = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetAllActorsAssignedToBuilding(ref actorsWithThatJob, BuildingTypeToStringID(buildingType), JobID, false);

            // Medic counts are halved, so six assigned medics show as 3; other jobs show the list
            // size.
            int workerCount = JobID == "medic" ? actorsWithThatJob.Count / 2 : actorsWithThatJob.Count;
            int slotCount = building.GetCountOfAllSlotsInBuilding(JobID, false);

            TextUtility.FillIntToStringBuilder(availableWorkersBuilder, workerCount, 0, 1);
            TextUtility.FillIntToStringBuilder(availableWorkersBuilder, slotCount, 3, 4);
            availableWorkersLabel.SetText(availableWorkersBuilder);
        }

        private string JobTypeToStringID(AssignableJobType jobType)
        {
            switch (jobType)
            {
                case AssignableJobType.Engineer:
                    return "engineer";
                case AssignableJobType.Medic:
                    return "medic";
                case AssignableJobType.Nurse:
                    return "nurse";
                default:
                    return "";
            }
        }
        private string BuildingTypeToStringID(BuildingProductionType buildingProduction)
        {
            switch (buildingProduction)
            {
                case BuildingProductionType.Pharmacy:
                    return "pharmacy";
                case BuildingProductionType.EngineersDepot:
                    return "engineering_depot";
                case BuildingProductionType.RehabTent:
                    return "rehab_tent";
                case BuildingProductionType.CCS:
                    return "casualty_clearing_station";
                case BuildingProductionType.Cemetery:
                    return "cemetery";
                case BuildingProductionType.HospitalSurgical:
                    return "hospital_surgical_ward";
                case BuildingProductionType.Admission:
                    return "admission_tent";
                default:
                    return "staff_lodging";
            }
        }

    }
}
