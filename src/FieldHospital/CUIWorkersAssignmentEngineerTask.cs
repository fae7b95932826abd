/*
 * Drives one pooled engineering task card in the engineering depot view. Initialize binds the card
 * to a task key and a building room and resets its slots, buttons and worker list. The card keeps
 * a local list of workers. AssignWorker and RefreshContents add to that list, and ClearAssignments
 * empties it. Each frame, Update reads progress from the first worker's current engineering
 * behaviour and writes it to a slider and a percent label. The expanded or collapsed state is
 * stored in the owning container, so every expansion change goes through that container's record.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIWorkersAssignmentEngineerTask : CUIWorkersAssignmentBuildingExpandable, IAutoPoolable
    {
        [SerializeField] private TMP_Text taskName;
        [SerializeField] private Slider taskProgress;
        [SerializeField] private TMP_Text taskProgressText;
        [SerializeField] private GameObject noWorkersInfo;
        /// <summary>
        /// Local roster for this task. It is separate from the slot widgets, and RefreshContents
        /// copies it into _slots by index.
        /// </summary>
        private readonly List<ActorHuman> workers = new List<ActorHuman>();
        public BuildingRoom taskRoom;
        public string taskKey;
        private HUDButton[] _buttons;
        private CUIWorkersAssignmentEngineering container;

        /// <summary>
        /// Reusable buffer sized for up to "100%", so the percent label can be refreshed every
        /// frame without building a new string.
        /// </summary>
        private readonly StringBuilder progressBuilder = new StringBuilder("100%", 4);

        /// <summary>
        /// Null when the card has no workers. Otherwise it is the engineering behaviour of the
        /// first listed worker only, which is taken to represent the whole task.
        /// </summary>
        private AIBehaviourEngineeringTaskBase Task
        {
            get
            {
                if (workers.Count > 0)
                    return workers[0].GetCurrentBehaviour<AIBehaviourEngineeringTaskBase>(true);

                return null;
            }
        }

        /// <summary>
        /// Reads Task without a null check, so callers must first confirm Task is not null, as
        /// RefreshProgress does.
        /// </summary>
        private float Progress
        {
            get { return Task.Progress; }
        }

        private int RemainingTime
        {
            get { return Task.TimeRemaining; }
        }

        /// <summary>
        /// The card can be released only when it holds no workers and the room is no longer
        /// upgrading this task key.
        /// </summary>
        public bool ReadyToDispose
        {
            get
            {
                return workers.Count == 0 && !ConstructionInProgress;
            }
        }

        public bool ConstructionInProgress
        {
            get { return taskRoom != null && taskRoom.IsCurrentlyUpgrading(taskKey); }
        }

        public bool IsEmpty
        {
            get
            {
                return workers.Count == 0;
            }
        }

        protected override bool KeedExpand
        {
            get
            {
                return container != null && container.TaskIsExpanded(this);
            }
        }

        public override string Building
        {
            get { return "engineering_depot"; }
        }

        public PoolableObject Poolable { get; private set; }

        /// <summary>
        /// Must be called every time the card is taken from the pool, because it rebinds the task
        /// key and room and resets all per-use state. Room lookup always goes through player agent
        /// 0.
        /// </summary>
        public void Initialize(string taskKey, string roomId, HUDView view, CUIWorkersAssignmentEngineering container)
        {
            PlayerHuman player = (PlayerHuman)PlayersManager.GetPlayerAgent(0);
            this.taskKey = taskKey;
            taskRoom = player.Actors.FindBuildingRoom(roomId, true);

            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                slot.ToggleLockedMarker(false);
                slot.SetParent(view);
                slot.Initialize();
            }

            this.container = container;

            taskName.text = GameData.Lang[taskKey];
            SetProgress(0f);
            noWorkersInfo.gameObject.SetActive(false);

            // Child buttons are looked up once and cached, so later reuses of the pooled card skip
            // GetComponentsInChildren.
            if (_buttons == null || _buttons.Length == 0)
                _buttons = GetComponentsInChildren<HUDButton>(true);

            foreach (HUDButton button in _buttons)
            {
                button.SetParent(view);
                button.Initialize();
            }

            // The roster and slot assignments are reset last, after the slots and buttons have
            // been rebound to the new view.
            workers.Clear();
            ClearAssignments();
        }

        protected override void OnDisable() {}

        public override bool IsPositionWithin(Vector2 position)
        {
            return (this.transform as RectTransform).GetWorldRect().Contains(position);
        }

        /// <summary>
        /// Puts the worker on a 24-hour shift first. taskWasChanged is captured before AssignTask
        /// runs, because AssignTask overwrites AssignedTaskType.
        /// </summary>
        public void AssignWorker(ActorHuman worker)
        {
            ActorSideDataWorker data = worker.GetSideData<ActorSideDataWorker>();
            data.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
            bool taskWasChanged = data.AssignedTaskType != taskKey;

            if (!workers.Contains(worker))
            {
                workers.Add(worker);
                // Events fire only for a worker newly added to this card whose task actually
                // differs. The removal event is sent only if an earlier task existed, and the
                // assignment event is suppressed while the worker is on break.
                if (taskWasChanged)
                {
                    if (!string.IsNullOrEmpty(data.AssignedTaskType))
                        Events.Gameplay.Workers.OnWorkerRemoveFromTask.Invoke(worker, data.AssignedTaskType);
                    if (!worker.IsOnBreak)
                        Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(worker, taskKey);
                }
            }

            // A worker already on this task is not reassigned; PrepareTask(null) is called for
            // them instead.
            if (taskWasChanged)
                data.AssignTask(taskKey, true);
            else
                data.PrepareTask(null);
        }

        /// <summary>
        /// Returns whether the worker was in the roster. With removeWorker false it only reports
        /// membership and leaves the list unchanged.
        /// </summary>
        public bool UnassignWorker(ActorHuman worker, bool removeWorker = true)
        {
            if (workers.Contains(worker))
            {
                if (removeWorker)
                    workers.Remove(worker);
                return true;
            }

            return false;
        }

        public void ClearWorkers()
        {
            foreach (ActorHuman worker in workers)
            {
                UnassignWorker(worker, false);
            }
        }

        protected override void Update()
        {
            base.Update();
            RefreshProgress();
        }

        /// <summary>
        /// Progress is pushed to the UI only while a worker exists and carries a matching
        /// behaviour. When neither holds, the last shown value stays on screen.
        /// </summary>
        private void RefreshProgress()
        {
            if (workers.Count == 0)
                return;

            if (Task == null)
                return;

            SetProgress(Progress);
        }

        /// <summary>
        /// Scales a 0–1 progress to a whole percent before formatting. For example, 0.376 becomes
        /// (int)37.6 = 37, and the slider receives 0.376 unchanged.
        /// </summary>
        public void SetProgress(float progress)
        {
            TextUtility.FillIntToStringBuilder(progressBuilder, (int) (progress * 100), 0, 2, false);
            taskProgressText.SetText(progressBuilder);
            taskProgress.value = progress;
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// Collects the workers whose prepared or assigned task matches this key and appends them
        /// to the roster only while construction is in progress. Slots are then filled in roster
        /// order and the remaining slots are emptied. The pooled list is returned before the method
        /// exits.
        /// </summary>
        public override void RefreshContents()
        {
            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            GetActorsAssigned(ref actors, ConstructionInProgress);
            for (int i = 0; i < actors.Count; i++)
            {
                if (!ConstructionInProgress)
                    continue;

                workers.Add(actors[i]);
            }

            if (ConstructionInProgress)
            {
                // Shows the "no workers" hint only for a running task with an empty roster.
                noWorkersInfo.gameObject.SetActive(workers.Count == 0);
            
                for (int i = 0; i < _slots.Count; i++)
                {
                    if (i < workers.Count)
                        _slots[i].AssignWorker(workers[i]);
                    else
                        _slots[i].AssignWorker(null);
                }
            }

            ObjectPool.ReturnToGenericPool(actors);
        }

        public override void ClearAssignments()
        {
            base.ClearAssignments();
            workers.Clear();
        }

        /// <summary>
        /// Starts from every actor holding this holder's job and filters the list in place. It
        /// walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        protected void GetActorsAssigned(ref List<ActorHuman> workers, bool taskInProgress = true)
        {
            PlayerHuman player = (PlayerHuman)PlayersManager.GetPlayerAgent(0);
            player.Actors.GetAllActorsWithJob(_job, ref workers);

            for (int i = workers.Count - 1; i >= 0; i--)
            {
                ActorSideDataWorker data = workers[i].GetSideData<ActorSideDataWorker>();
                if (data == null)
                {
                    workers.RemoveAt(i);
                    continue;
                }

                // A prepared task outranks the assigned one. A worker prepared for another task is
                // dropped even if assigned here, and one prepared for this task is kept whatever
                // it is assigned to.
                if (!string.IsNullOrEmpty(data.PreparedTaskType))
                {
                    if (data.PreparedTaskType != taskKey)
                    {
                        workers.RemoveAt(i);
                    }
                    continue;
                }

                if (data.AssignedTaskType != taskKey)
                    workers.RemoveAt(i);
            }
        }

        public void OnActorAssign()
        {
            Events.Gameplay.Workers.OnTaskGetAssign.Invoke(this);
        }

        public override void RefreshDetails()
        {
        }

        /// <summary>
        /// With no construction running, the card is always expanded and the requested state is
        /// ignored. Otherwise a true request registers the card with the container, and the final
        /// state comes from the container's record, so false alone does not collapse a registered
        /// task.
        /// </summary>
        public override void SetExpanded(bool state)
        {
            if(!ConstructionInProgress)
            {
                base.SetExpanded(true);
                return;
            }

            if (state)
                container.AddToExpandedTasks(this, PlayerAgentBase.GamepadInUse);

            base.SetExpanded(container.TaskIsExpanded(this));
        }

        /// <summary>
        /// Runs only under gamepad input. It calls SetExpanded(false) on every task in the
        /// container, so each one falls back to the container's record.
        /// </summary>
        public override void OnSlotDehover()
        {
            if (!PlayerAgentBase.GamepadInUse)
                return;

            base.OnSlotDehover();

            foreach (CUIWorkersAssignmentEngineerTask task in container.Tasks)
            {
                task.SetExpanded(false);
            }
        }

        public override void OnSlotHover()
        {
            if (!PlayerAgentBase.GamepadInUse)
                return;

            base.OnSlotHover();
        }

        /// <summary>
        /// Requests expansion for this card and false for every sibling. The actual result for each
        /// card still passes through SetExpanded's rules.
        /// </summary>
        public override void ExpandMeAndWrapSiblings()
        {
            foreach (CUIWorkersAssignmentEngineerTask t in container.Tasks)
            {
                t.SetExpanded(t == this);
            }
        }
    }
}
