/*
 * Shows engineering work as a list of task entries and acts as a single building holder for the
 * assignment node. Task entries come from an object pool when task-created events arrive. They go
 * back to the pool when a task completes, or, for tasks not yet in construction, whenever the CUI
 * is toggled. Slot lookup, containment, free-slot checks and drop hit-testing are delegated to the
 * tasks, and a drop hit also sets currentFocusedTask. A separate list caps how many entries are
 * expanded, and with a gamepad the content eases toward the last expanded task each frame.
 */
using Base;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIWorkersAssignmentEngineering : CUIWorkersAssignmentBuilding
    {
        [SerializeField]
        private string engineeringTaskPool;
        /// <summary>
        /// Refreshed when a task is removed, and passed to each new task.
        /// </summary>
        [SerializeField]
        private CUIWorkersAssignmentChild parentAssigment;

        /// <summary>
        /// Left-side holders linked to the task list for navigation; tasks from index 2 onward link
        /// to the top one, the first two to the bottom one.
        /// </summary>
        [SerializeField]
        private CUIWorkersAssignmentHolder leftTopNeighbor;
        [SerializeField]
        private CUIWorkersAssignmentHolder leftBottomNeighbor;

        [SerializeField]
        private UnityEngine.UI.ScrollRect scroll;
        [SerializeField]
        private RectTransform contentPanel;
        [SerializeField]
        private HUDScrollView scrollView;

        /// <summary>
        /// Set by IsPositionWithin on a hit and read by the drop handler; the holder's free-slot
        /// and fill counts follow it.
        /// </summary>
        public CUIWorkersAssignmentEngineerTask currentFocusedTask;

        /// <summary>
        /// Scroll target for the content; Vector2.zero means no snapping.
        /// </summary>
        private Vector2 posToSnap;

        private List<CUIWorkersAssignmentEngineerTask> _tasks = new List<CUIWorkersAssignmentEngineerTask>();
        private List<CUIWorkersAssignmentEngineerTask> expandedTasks = new List<CUIWorkersAssignmentEngineerTask>();
        /// <summary>
        /// Expansion cap; one extra entry is allowed while a preparing task is expanded.
        /// </summary>
        private int maxOfExpandedTasks = 3;
        public List<CUIWorkersAssignmentEngineerTask> Tasks => _tasks;

        public bool VisibleTaskLimited => _tasks.Count > maxOfExpandedTasks;

        protected override void Awake()
        {
            base.Awake();

            // Subscribed in Awake and removed in OnDestroy, so tasks are still created and removed
            // while this object is disabled.
            Events.Gameplay.Workers.OnTaskCompleted += OnTaskCompleted;
            Events.Gameplay.Workers.OnTaskCreated += OnTaskCreated;
            Base.Events.Generic.OnControllerStateChange += OnControllerStateChange;
        }

        private void OnDestroy()
        {
            Events.Gameplay.Workers.OnTaskCompleted -= OnTaskCompleted;
            Events.Gameplay.Workers.OnTaskCreated -= OnTaskCreated;
            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // CUI toggles are only handled while enabled.
            Events.UI.Other.OnCUIToggle += OnCuiToggle;

            // Re-expands up to maxOfExpandedTasks tasks from the front of the list, where new
            // tasks are inserted; with 5 tasks, the first 3.
            int maxTasks = VisibleTaskLimited ? maxOfExpandedTasks : _tasks.Count;

            for (int i = 0; i < maxTasks; i++)
            {
                AddToExpandedTasks(_tasks[i], false);
            }

            // The reset comes after the loop, so any snap target set there is discarded.
            posToSnap = Vector2.zero;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Events.UI.Other.OnCUIToggle -= OnCuiToggle;

            expandedTasks.Clear();
        }

        public override string Building => "engineering_depot";

        /// <summary>
        /// With no focused task, the holder reports no free slots and a fill count of 0.
        /// </summary>
        public override bool HasFreeSlots => currentFocusedTask != null && currentFocusedTask.HasFreeSlots;
        public override int FilledSlotsCount => currentFocusedTask != null ? currentFocusedTask.FilledSlotsCount : 0;
        /// <summary>
        /// True if any task is not yet under construction; while true, the assignment node keeps
        /// the shift button off.
        /// </summary>
        public bool HasPreparingTask
        {
            get
            {
                foreach (var task in _tasks)
                {
                    if (!task.ConstructionInProgress)
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }

        private void Update()
        {
            // With a mouse, each task is expanded exactly while the cursor is over it. With a
            // gamepad, the content eases toward posToSnap at twice the unscaled frame time, so it
            // still moves when the time scale is zero.
            if (!PlayerAgentBase.GamepadInUse)
            {
                var mousePos = Mouse.current.position.ReadValue();
                foreach (var task in _tasks)
                {
                    task.SetExpanded(task.IsPositionWithin(mousePos));
                }
            }
            else
            {
                if (posToSnap != Vector2.zero)
                {
                    scroll.content.localPosition = Vector2.Lerp(scroll.content.localPosition, posToSnap, Time.unscaledDeltaTime * 2f);
                }
            }
        }

        public override void RefreshNavigation(bool forceCheckLastSlot = false)
        {
            RefreshNavigateOfTasks();

            foreach (var task in _tasks)
            {
                task.RefreshNavigation(false);
            }
        }

        /// <summary>
        /// A hit also sets currentFocusedTask, which the drop path reads right after this test.
        /// </summary>
        public override bool IsPositionWithin(Vector2 position)
        {
            foreach (var task in _tasks)
            {
                if (task.IsPositionWithin(position))
                {
                    currentFocusedTask = task;
                    return true;
                }
            }

            return false;
        }

        public override bool ContainsActor(ActorHuman actor)
        {
            foreach (var task in _tasks)
            {
                if (task.ContainsActor(actor))
                {
                    return true;
                }
            }

            return false;
        }

        public CUIWorkersAssignmentEngineerTask GetTaskByWorker(ActorHuman actor)
        {
            foreach (var task in _tasks)
            {
                if (task.ContainsActor(actor))
                {
                    return task;
                }
            }

            return null;
        }

        /// <summary>
        /// Tasks are searched in list order, newest first.
        /// </summary>
        public override HUDControllableElement GetFirstSlot(bool onlyFilled = false, bool onlyDraggable = false)
        {
            foreach (var task in _tasks)
            {
                var toReturn = task.GetFirstSlot(onlyFilled, onlyDraggable);
                if (toReturn != null)
                {
                    return toReturn;
                }
            }

            return null;
        }

        private void OnCuiToggle(bool toggle)
        {
            ClearTaskEntries();
        }

        private void ClearTaskEntries()
        {
            // Iterates backwards so RemoveAt does not skip entries; tasks in construction are
            // kept.
            for (int i = _tasks.Count - 1; i >= 0; i--)
            {
                if (!_tasks[i].ConstructionInProgress)
                {
                    ObjectPool.ReturnToPool(_tasks[i]);
                    _tasks.RemoveAt(i);
                }
            }
        }

        private void OnTaskCompleted(IWorkerTaskTarget room, string taskType, string taskKey)
        {
            OnTaskRemove(taskKey);
        }

        /// <summary>
        /// Only the first task with the key is removed. The assignment node is refreshed only when
        /// it is active in the hierarchy, and navigation is relinked either way.
        /// </summary>
        private void OnTaskRemove(string taskKey)
        {
            for (int i = 0; i < _tasks.Count; i++)
            {
                if (_tasks[i].taskKey == taskKey)
                {
                    _tasks[i].ClearWorkers();
                    ObjectPool.ReturnToPool(_tasks[i]);
                    _tasks.RemoveAt(i);

                    if (!parentAssigment.gameObject.activeInHierarchy)
                    {
                        break;
                    }

                    parentAssigment.Refresh();
                    break;
                }
            }

            RefreshNavigation(false);
        }

        public override void RefreshContents()
        {
            if (_tasks.Count == 0)
            {
                return;
            }

            foreach (var task in _tasks)
            {
                task.RefreshContents();
            }
        }

        public override void RefreshDetails()
        {
            //Tasks details don't need refreshing
        }

        public override void ClearAssignments()
        {
            foreach (var task in _tasks)
            {
                task.ClearAssignments();
            }
        }

        /// <summary>
        /// Duplicate keys are ignored. New tasks go to the front of both the list and the sibling
        /// order, so visual order and navigation order match.
        /// </summary>
        public void CreateNewTask(string taskKey, string roomId)
        {
            foreach (var task in _tasks)
            {
                if (task.taskKey == taskKey)
                {
                    return;
                }
            }

            var poolObj = ObjectPool.GetFromPool(engineeringTaskPool);
            CUIWorkersAssignmentEngineerTask toAdd = poolObj.GetComponent<CUIWorkersAssignmentEngineerTask>();
            toAdd.transform.SetParent(this.slotsParent);
            _tasks.Insert(0, toAdd);
            toAdd.transform.SetAsFirstSibling();
            toAdd.transform.LocalReset();

            toAdd.Initialize(taskKey, roomId, parentAssigment, this);

            AddToExpandedTasks(toAdd, false);
        }

        private void OnTaskCreated(IWorkerTaskTarget target, string taskType, string taskKey)
        {
            // Events without a task key are ignored.
            if (string.IsNullOrEmpty(taskKey)) return;

            bool contains = CheckContainTask(taskKey);

            if (!contains)
            {
                CreateNewTask(taskKey, target.TargetRoom.BuildingID);
            }
        }

        private bool CheckContainTask(string taskKey)
        {
            foreach (var task in _tasks)
            {
                if (task.taskKey == taskKey)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each task links to the tasks before and after it in the list and to one of the left
        /// holders. After the loop, both left holders point at the first task, or at null when the
        /// list is empty.
        /// </summary>
        private void RefreshNavigateOfTasks()
        {
            for (int i = 0; i < _tasks.Count; i++)
            {
                _tasks[i].SetNeighours(i - 1 >= 0 ? _tasks[i - 1] : null,
                    i + 1 < _tasks.Count ? _tasks[i + 1] : null,
                    i >= 2 ? leftTopNeighbor : leftBottomNeighbor, null);

                this.leftBottomNeighbor.SetNeighbor(_tasks[i]);

            }

            if (_tasks.Count >= 1)
            {
                this.leftTopNeighbor.SetNeighbor(_tasks[0]);
                this.leftBottomNeighbor.SetNeighbor(_tasks[0]);
            }
            else
            {
                this.leftTopNeighbor.SetNeighbor(null);
                this.leftBottomNeighbor.SetNeighbor(null);
            }
        }

        /// <summary>
        /// Appends the task and drops the oldest entry once the cap is reached. A preparing task
        /// already in the list earns one extra place. With cap 3 and none preparing: the third
        /// entry gives 3-1=2 and is kept, the fourth gives 4-1=3, so the oldest goes and three
        /// remain.
        /// </summary>
        public void AddToExpandedTasks(CUIWorkersAssignmentEngineerTask task,
            bool refreshTasksVisibility = false)
        {
            if (expandedTasks.Contains(task))
            {
                return;
            }

            bool containsPreparing = false;
            foreach (var expandedTask in expandedTasks)
            {
                if (!expandedTask.ConstructionInProgress)
                {
                    containsPreparing = true;
                    break;
                }
            }

            expandedTasks.Add(task);
            if (expandedTasks.Count - (containsPreparing ? 2 : 1) >= maxOfExpandedTasks)
            {
                expandedTasks.RemoveAt(0);
            }

            if (refreshTasksVisibility)
            {
                RefreshVisibilityOfTasks();
            }

            // With a gamepad, the list scrolls toward the newly expanded task.
            if (PlayerAgentBase.GamepadInUse)
            {
                SetTaskPositionToSnap(task, ref posToSnap);
            }
        }
        private void RefreshVisibilityOfTasks()
        {
            foreach (var task in _tasks)
            {
                task.SetExpanded(this.TaskIsExpanded(task));
            }
        }

        public bool TaskIsExpanded(CUIWorkersAssignmentEngineerTask task)
        {
            return expandedTasks.Contains(task);
        }

        /// <summary>
        /// Forces a layout pass so positions are current, then targets the negated sum of viewport
        /// and task offsets as the content position.
        /// </summary>
        private void SetTaskPositionToSnap(CUIWorkersAssignmentEngineerTask currentFocusedTask, ref Vector2 pos)
        {
            Canvas.ForceUpdateCanvases();

            Vector2 scrollViewPos = scroll.viewport.localPosition;
            Vector2 taskPos = currentFocusedTask.transform.localPosition;

            pos = new Vector2(-(scrollViewPos.x + taskPos.x), -(scrollViewPos.y + taskPos.y));
        }

        /// <summary>
        /// The scroll view component is off during gamepad use, which leaves scrolling to the snap
        /// in Update.
        /// </summary>
        private void OnControllerStateChange()
        {
            this.scrollView.enabled = !PlayerAgentBase.GamepadInUse;
        }
    }
}
