/*
 * Drives a task panel where the player picks workers for either a custom task or a building
 * upgrade, then confirms. Initialize copies the required job counts and builds four slot cards.
 * PrepareWorker and UnprepareWorker adjust the remaining counts and toggle each worker's trait
 * suspension, and RefreshContents then redraws cards, counters, objective text and the assign
 * button. AcceptAssing checks the counts and runs either the custom-task path or the upgrade path.
 * OnDisable restores the traits of workers left unconfirmed.
 */
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDTaskViewPreparedWorkers : CUIWorkersAssignmentHolder
    {
        [SerializeField]
        private TMP_Text taskTitleText;
        [SerializeField]
        private TMP_Text objectiveText;
        [SerializeField]
        private TMP_Text assignedCounter;
        [SerializeField]
        private TMP_Text neededCounter;
        [SerializeField]
        private TMP_Text assignButtonText;
        [SerializeField]
        private Image assignButtonFrame;
        [SerializeField]
        private Color avalilableColorText;
        [SerializeField]
        private Color unavalilableColorText;
        [SerializeField]
        private Color avalilableColorFrame;
        [SerializeField]
        private Color unavalilableColorFrame;

        /// <summary>
        /// This is the same dictionary instance the caller passed to Initialize, not a copy.
        /// PrepareWorker decrements and UnprepareWorker increments the entry for the worker's job,
        /// so each value is the number still missing and goes negative once a job is over-filled.
        /// </summary>
        private Dictionary<string, int> assignedJobsState;
        private HUDButton[] _buttons;
        private HUDTaskView parentView;
        private BuildingRoom taskRoom;
        private string taskTitle;
        private string taskObjective;
        /// <summary>
        /// Minimum number of prepared workers that AcceptAssing needs: the sum of required counts
        /// for custom tasks, otherwise 1.
        /// </summary>
        private int needCount;
        private int primalTime;

        private const string WORKER_CARD = "HUD_CUI_WorkerSlot";
        private const string WORKER_CARD_MEDIC = "HUD_CUI_WorkerSlotMedics";
        private const string OBJECTIVE_TEXT = "HUD_TaskView_Objective";
        private const string TIME_TEXT = "HUD_TimeWithUnit";
        private const string ENGINEERS = "HUD_Engineers";

        private List<ActorHuman> preparedWorkers = new List<ActorHuman>();
        /// <summary>
        /// Copy of the required counts taken in Initialize. It stays unchanged while workers are
        /// picked, so the objective text keeps listing the full requirement.
        /// </summary>
        private Dictionary<string, int> jobsCount = new Dictionary<string, int>();

        public PoolableObject Poolable { get; private set; }

        public void Initialize(HUDTaskView mainView, string title, string objective, Dictionary<string, int> requiredJobs, int time)
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            needCount = 0;
            parentView = mainView;
            taskTitle = title;
            taskObjective = objective;
            primalTime = time;
            // When the objective is a building key, that building's id_no_tier is used to find the
            // room; otherwise the objective string itself is the room id.
            string roomId = GameData.Buildings.HasKey(objective) ? GameData.Buildings[objective].id_no_tier : objective;
            taskRoom = player.Actors.FindBuildingRoom(roomId, true, null);
            taskTitleText.SetText(GameData.Lang[title], true);
            assignedJobsState = requiredJobs;
            preparedWorkers.Clear();
            jobsCount.Clear();
            foreach (KeyValuePair<string, int> job in requiredJobs)
            {
                jobsCount.Add(job.Key, job.Value);
            }

            // Example: required counts {A: 2, B: 1} give needCount 3 for a custom task; any other
            // task type needs just one worker.
            if (parentView.Type == HUDTaskView.TaskType.customTask)
            {
                foreach (KeyValuePair<string, int> job in requiredJobs)
                {
                    needCount += job.Value;
                }
            }
            else
            {
                needCount = 1;
            }

            assignedCounter.SetText("0", true);
            neededCounter.SetText(parentView.Type == HUDTaskView.TaskType.customTask ? needCount.ToString() : "4", true);

            // Four empty cards are always built; for a custom task needing 3, the card at index 3
            // gets the locked marker.
            for (int i = 0; i < 4; i++)
            {
                CUIWorkersAssignmentWorker slot = ObjectPool.GetFromPool(WORKER_CARD).GetComponent<CUIWorkersAssignmentWorker>();
                parentView.PrepareWorkerCard(slot, null, slotsParent, false, null);
                slot.ToggleLockedMarker(parentView.Type == HUDTaskView.TaskType.customTask && i >= needCount);
                _slots.Add(slot);
            }

            // Buttons are looked up once and reused on later calls, but every call re-parents and
            // re-initializes them to the current main view.
            if (_buttons == null || _buttons.Length == 0)
            {
                _buttons = GetComponentsInChildren<HUDButton>(true);
            }

            foreach (HUDButton button in _buttons)
            {
                button.SetParent(mainView);
                button.Initialize();
            }

            SetConstraintCount(2);
        }

        public void RefreshObjectiveText()
        {
            int time = primalTime;
            if (parentView.Type == HUDTaskView.TaskType.engineeringTask)
            {
                List<Actor> actors = ObjectPool.GetFromGenericPool<List<Actor>>();
                float timeShift = 1f;
                foreach (ActorHuman worker in preparedWorkers)
                {
                    actors.Add(worker);
                    float shift = worker.GetParam("construction_time_shift");
                    // A shift of zero counts as 1, so a worker without the parameter does not zero
                    // out the product; e.g. shifts 0.8 and 0 give timeShift 0.8.
                    timeShift *= !Mathf.Approximately(shift, 0f) ? shift : 1f;
                }

                // With a single prepared worker the base time is kept; the room's progress
                // modifier is used only for two or more workers.
                if (preparedWorkers.Count > 1)
                {
                    float progressMod = taskRoom.GetBuildingProgressMod(actors, null, false, false, timeShift);
                    if (!Mathf.Approximately(progressMod, 0f))
                    {
                        // Example: primalTime 120 and progressMod 1.5 give 80; the cast truncates,
                        // so 100 / 1.5 gives 66. A modifier near zero leaves the base time in
                        // place instead of dividing by it.
                        time = (int)(primalTime / progressMod);
                    }
                }

                ObjectPool.ReturnToGenericPool<List<Actor>>(actors);
            }

            objectiveText.text = PrepareObjective(jobsCount, taskObjective, time);
        }

        private string PrepareObjective(Dictionary<string, int> requiredJobs, string objective, int time)
        {
            string text = GameData.Lang[OBJECTIVE_TEXT];
            string timeText = GameData.Lang[TIME_TEXT];
            // Example: time 135 gives hours 2 and minutes 15, which replace %h and %m in the
            // localized time template.
            int hours = time / 60;
            int minutes = time - hours * 60;
            timeText = timeText.Replace("%h", hours.ToString());
            timeText = timeText.Replace("%m", minutes.ToString());

            string units = "";
            if (parentView.Type == HUDTaskView.TaskType.customTask)
            {
                // Each job adds one line, such as 2x followed by the localized job name, in the
                // dictionary's enumeration order.
                foreach (KeyValuePair<string, int> job in requiredJobs)
                {
                    units = units + job.Value.ToString() + "x " + GameData.Lang[job.Key];
                    units += "\n";
                }

                text = text.Replace("{objective}", GameData.Lang[objective] + "\n");
            }
            else
            {
                units = GameData.Lang[ENGINEERS] + "\n";
                // Non-custom tasks are upgrades: the upgrade's first related building is matched
                // to a building key by id_no_tier, and that building's localized name becomes the
                // objective.
                string building = GameData.Upgrades[taskTitle].related_buildings_cell[0];
                building = GameData.Buildings.GetMatch("id_no_tier", building);
                text = text.Replace("{objective}", GameData.Lang[GameData.Buildings[building].building_name_lockit] + "\n");
            }

            text = text.Replace("{units}", units);
            text = text.Replace("{time}", timeText);
            return text;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Restores suspendTraitsParam on every still-prepared worker and empties both
            // collections, so workers left unconfirmed do not keep suspended traits.
            ClearPreparedWorkers();
            if (jobsCount != null)
            {
                jobsCount.Clear();
            }
        }

        private void ClearPreparedWorkers()
        {
            if (preparedWorkers != null)
            {
                foreach (ActorHuman worker in preparedWorkers)
                {
                    ActorStateTrait trait = worker.GetState("effectiveTrait") as ActorStateTrait;
                    if (trait != null)
                    {
                        trait.suspendTraitsParam = false;
                    }
                }

                preparedWorkers.Clear();
            }
        }

        public override void ClearAssignments()
        {
            base.ClearAssignments();
            // Slot cards go back to the object pool after the base clears its state, and the list
            // is emptied so RefreshContents can rebuild it from scratch.
            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                ObjectPool.ReturnToPool(slot);
            }

            _slots.Clear();
        }

        public override void RefreshContents()
        {
            ClearAssignments();
            for (int i = 0; i < 4; i++)
            {
                ActorHuman worker = null;
                CUIWorkersAssignmentWorker slot;
                if (i < preparedWorkers.Count)
                {
                    worker = preparedWorkers[i];
                    // Medic workers get the medic card template; empty slots and other jobs use
                    // the standard one.
                    slot = ObjectPool.GetFromPool(worker.IsJob("medic") ? WORKER_CARD_MEDIC : WORKER_CARD).GetComponent<CUIWorkersAssignmentWorker>();
                }
                else
                {
                    slot = ObjectPool.GetFromPool(WORKER_CARD).GetComponent<CUIWorkersAssignmentWorker>();
                }

                parentView.PrepareWorkerCard(slot, worker, slotsParent, false, null);
                slot.ToggleLockedMarker(parentView.Type == HUDTaskView.TaskType.customTask && i >= needCount);
                _slots.Add(slot);
            }

            assignedCounter.SetText(preparedWorkers.Count.ToString(), true);
            RefreshObjectiveText();
            // The objective text reads preparedWorkers, and the button color reads the remaining
            // counts that PrepareWorker and UnprepareWorker keep.
            RefreshAssignButton();
        }

        public override void RefreshDetails()
        {
        }

        public void PrepareWorker(ActorHuman worker)
        {
            // A worker added twice is ignored, so its job's remaining count drops only once per
            // worker. The worker's JobNoTier must be a key of the required-jobs dictionary, or the
            // indexer throws.
            if (!preparedWorkers.Contains(worker))
            {
                preparedWorkers.Add(worker);
                ActorStateTrait trait = worker.GetState("effectiveTrait") as ActorStateTrait;
                if (trait != null)
                {
                    trait.suspendTraitsParam = true;
                }

                assignedJobsState[worker.JobNoTier]--;
            }
        }

        public void UnprepareWorker(ActorHuman worker)
        {
            if (preparedWorkers.Contains(worker))
            {
                preparedWorkers.Remove(worker);
                ActorStateTrait trait = worker.GetState("effectiveTrait") as ActorStateTrait;
                if (trait != null)
                {
                    trait.suspendTraitsParam = false;
                }

                assignedJobsState[worker.JobNoTier]++;
            }
        }

        public bool AcceptAssing()
        {
            // Returns false with no side effects unless the remaining counts allow it and at least
            // needCount workers are prepared.
            if (!IsAssigningAvailable())
            {
                return false;
            }

            if (preparedWorkers.Count >= needCount)
            {
                if (parentView.Type == HUDTaskView.TaskType.customTask)
                {
                    AcceptCustomTask();
                }
                else
                {
                    AcceptTask();
                }

                // For custom tasks, preparedWorkers already holds the medic partners appended by
                // AcceptCustomTask when this event fires.
                Events.UI.Other.OnAcceptTaskView.Invoke(taskTitle, preparedWorkers);
                return true;
            }

            return false;
        }

        private void AcceptCustomTask()
        {
            // Partners are gathered in a separate pooled list because preparedWorkers cannot
            // change while it is being enumerated. AddRange copies them in before that list goes
            // back to the pool.
            List<ActorHuman> partners = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            foreach (ActorHuman worker in preparedWorkers)
            {
                if (worker.IsJob("medic"))
                {
                    ActorSideDataMedicTeam medicTeam = worker.GetSideData<ActorSideDataMedicTeam>();
                    partners.Add(medicTeam.Partner);
                }
            }

            preparedWorkers.AddRange(partners);
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(partners);

            foreach (ActorHuman worker in preparedWorkers)
            {
                ActorSideDataWorker workerData = worker.GetSideData<ActorSideDataWorker>();
                if (workerData != null)
                {
                    if (workerData.HasTaskAssignment)
                    {
                        workerData.AssignTask(null, true);
                    }

                    workerData.AssignBuilding(taskTitle, true);
                }

                // Keeps disposing the current behaviour until the worker reports idle.
                while (!worker.IsIdle)
                {
                    worker.ClearAndDisposeBehaviour();
                }
            }
        }

        private void AcceptTask()
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // The upgrade's build cost is decoded and spent before construction begins in the task
            // room.
            Dictionary<string, double> costs = PlayerResourcesContainer.DecodeResourceCosts(GameData.Upgrades[taskTitle].build_cost_cell, 0f);
            player.Resources.Spend(costs, 0f);
            taskRoom.BeginConstruction(taskTitle, true);
            foreach (ActorHuman worker in preparedWorkers)
            {
                ActorSideDataWorker workerData = worker.GetSideData<ActorSideDataWorker>();
                workerData.AssignBuilding("engineering_depot", true);
                workerData.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
                // The removal event is raised while AssignedTaskType still holds the old task,
                // before AssignTask replaces it.
                if (workerData.AssignedTaskType != null)
                {
                    Events.Gameplay.Workers.OnWorkerRemoveFromTask.Invoke(workerData.Worker, workerData.AssignedTaskType);
                }

                Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(worker, taskTitle);
                workerData.AssignTask(taskTitle, false);
            }

            CUIWorkersAssignment.TargetJob = "engineer_t1";
            Events.UI.Other.OnCallCUI.Invoke("cui_workers");
        }

        private void RefreshAssignButton()
        {
            ToggleAssignButton(IsAssigningAvailable());
        }

        /// <summary>
        /// Custom tasks need every remaining count to be exactly 0, so too few or too many of a job
        /// both block. Other tasks only block while a count is above 0, which allows extra workers.
        /// Example: required {engineer: 1} with two picked leaves -1, which is accepted for an
        /// upgrade but not for a custom task. An empty dictionary returns true.
        /// </summary>
        private bool IsAssigningAvailable()
        {
            foreach (KeyValuePair<string, int> job in assignedJobsState)
            {
                if (parentView.Type == HUDTaskView.TaskType.customTask)
                {
                    if (job.Value != 0)
                    {
                        return false;
                    }
                }
                else if (job.Value > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only recolors the button text and frame; AcceptAssing checks availability again itself.
        /// </summary>
        private void ToggleAssignButton(bool avalilable)
        {
            assignButtonText.color = avalilable ? avalilableColorText : unavalilableColorText;
            assignButtonFrame.color = avalilable ? avalilableColorFrame : unavalilableColorFrame;
        }
    }
}
