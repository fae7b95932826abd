/*
 * Lets the player move workers of one job between staff lodging and one production building using
 * a double picker. RefreshAssignableSlots counts the job's workers in lodging and in the building,
 * writes the lodging count into a localised label and sets the picker's range from the building's
 * slots. It also records the picked value as previousPickedNumber. When the picker changes,
 * PickedValueChanged moves the difference from that record, capped by the workers available, then
 * refreshes so the picker and the record match the real counts again.
 */
using Base;
using FSM;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDWorkerAssign : MonoBehaviour
    {
        [SerializeField]
        private BuildingProductionType buildingType;
        [SerializeField]
        private AssignableJobType assignableJobType;
        [SerializeField]
        private HUDDoublePicker jobPicker;
        [SerializeField]
        private HUDBuildingView buildingView;
        [SerializeField]
        private TMP_Text availableWorkersLabel;

        private string JobID => JobTypeToStringID(assignableJobType);
        private PlayerHuman human;
        /// <summary>
        /// Staff lodging acts as the pool of unassigned workers and as the fallback for unmapped
        /// building types.
        /// </summary>
        const string defaultBuildingID = "staff_lodging";

        private int previousPickedNumber;
        private StringBuilder _availableWorkersBuilder;
        private int valueIndex;
        /// <summary>
        /// Unity runs OnEnable before Start, so both look up the picker and the building view;
        /// Start always re-fetches buildingView from the parents.
        /// </summary>
        private void Start()
        {
            buildingView = GetComponentInParent<HUDBuildingView>();
            if (jobPicker == null)
            {
                jobPicker = GetComponent<HUDDoublePicker>();
            }
            RefreshAssignableSlots();
        }
        private void OnEnable()
        {
            if (jobPicker == null)
            {
                jobPicker = GetComponent<HUDDoublePicker>();
            }
            jobPicker.OnValueChanged += PickedValueChanged;
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            if (buildingView == null)
            {
                buildingView = GetComponentInParent<HUDBuildingView>();
            }

            if (_availableWorkersBuilder == null)
            {
                RefreshBuilders();
            }

            RefreshAssignableSlots();
        }



        private void OnDisable()
        {
            jobPicker.OnValueChanged -= PickedValueChanged;
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
        }

        /// <summary>
        /// Takes the localised "HUD_AvailableWorkers" text, or "%v Available" if it is missing, and
        /// records where "%v" sits so the count is written over those two characters at valueIndex
        /// and valueIndex + 1. Rebuilt on every language change.
        /// </summary>
        private void RefreshBuilders()
        {
            string textToDisplay = GameData.Lang["HUD_AvailableWorkers"];
            if (string.IsNullOrEmpty(textToDisplay))
            {
                textToDisplay = "%v Available";
            }

            valueIndex = textToDisplay.IndexOf("%v");
            _availableWorkersBuilder = new StringBuilder(textToDisplay, textToDisplay.Length);
        }
        private void RefreshAssignableSlots()
        {
            // Returns without changes until a player exists and the view has a building.
            if (PlayersManager.PlayersCount <= 0 || buildingView == null || buildingView.Building == null)
                return;

            if (!human)
                human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            // The lodging count feeds the label, and the building count becomes the picker's
            // current value.
            int availableWorkingPopulation = human.Actors.CountActorsBuilding(JobID, false, defaultBuildingID, false);
            int workerPopulation = human.Actors.CountActorsBuilding(JobID, false, BuildingTypeToStringID(buildingType), false);
            TextUtility.FillIntToStringBuilder(_availableWorkersBuilder, availableWorkingPopulation, valueIndex, valueIndex + 1);
            int count = human.Actors.FindBuildingRoom(BuildingTypeToStringID(buildingType)).GetCountOfSlotTypeForJob(JobID, default(SlotType), false);
            availableWorkersLabel.SetText(_availableWorkersBuilder);
            // Passed the building's slot count for the job, zero, and the number of workers
            // already working there.
            jobPicker.SetIntValueRange(count, 0, workerPopulation);
            previousPickedNumber = jobPicker.GetPickedIndex();
        }

        /// <summary>
        /// Example: with previous 2, picked 4 and one worker in lodging, the difference of 2 is
        /// capped to 1 and one worker is assigned. If there is no candidate, the change is dropped
        /// by refreshing, which resets the picker from the real counts. The pooled list is returned
        /// on every path.
        /// </summary>
        private void PickedValueChanged()
        {
            List<ActorHuman> actorsWithThatJob = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // A lower value dismisses workers from the building back to lodging; any other value
            // assigns workers from lodging.
            if (previousPickedNumber > jobPicker.GetPickedIndex())
            {
                human.Actors.GetAllActorsWithJobInBuilding(JobID, ref actorsWithThatJob, BuildingTypeToStringID(buildingType), false);
                if (actorsWithThatJob.Count <= 0)
                {
                    ObjectPool.ReturnToGenericPool(actorsWithThatJob);
                    previousPickedNumber = jobPicker.GetPickedIndex();
                    RefreshAssignableSlots();
                    return;
                }
                int difference = previousPickedNumber - jobPicker.GetPickedIndex();
                if (actorsWithThatJob.Count < difference)
                {
                    difference = actorsWithThatJob.Count;
                }
                for (int i = 0; i < difference; i++)
                {
                    DismissUnitFromBuilding(actorsWithThatJob[i]);
                }
            }
            else
            {

                human.Actors.GetAllActorsWithJobInBuilding(JobID, ref actorsWithThatJob, defaultBuildingID, false);
                if (actorsWithThatJob.Count <= 0)
                {
                    ObjectPool.ReturnToGenericPool(actorsWithThatJob);
                    previousPickedNumber = jobPicker.GetPickedIndex();
                    RefreshAssignableSlots();
                    return;
                }
                int difference = jobPicker.GetPickedIndex() - previousPickedNumber;
                if (actorsWithThatJob.Count < difference)
                {
                    difference = actorsWithThatJob.Count;
                }

                for (int i = 0; i < difference; i++)
                {
                    AssignUnitToBuilding(actorsWithThatJob[i]);
                }
            }
            ObjectPool.ReturnToGenericPool(actorsWithThatJob);
            previousPickedNumber = jobPicker.GetPickedIndex();
            RefreshAssignableSlots();
        }
        /// <summary>
        /// After reassigning, behaviours are cleared one at a time until the actor is idle, so
        /// nothing from its previous assignment keeps running.
        /// </summary>
        private void AssignUnitToBuilding(ActorHuman actor)
        {
            actor.GetSideData<ActorSideDataWorker>().AssignBuilding(BuildingTypeToStringID(buildingType), true);
            while (!actor.IsIdle)
            {
                actor.ClearAndDisposeBehaviour();
            }
        }

        /// <summary>
        /// Mirror of AssignUnitToBuilding that sends the actor back to staff lodging.
        /// </summary>
        private void DismissUnitFromBuilding(ActorHuman actor)
        {
            actor.GetSideData<ActorSideDataWorker>().AssignBuilding(defaultBuildingID, true);
            while (!actor.IsIdle)
            {
                actor.ClearAndDisposeBehaviour();
            }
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

        /// <summary>
        /// Unmapped types fall back to staff lodging.
        /// </summary>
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
                    return defaultBuildingID;
            }
        }

    }
}
