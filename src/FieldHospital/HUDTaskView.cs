/*
 * Worker picking screen for tasks, opened by two UI events. One is a custom task with a map of
 * required jobs; the other is an engineering task needing one engineer. Each builds
 * HUDTaskViewElement groups of player 0's eligible workers and then activates. Workers move
 * between the groups and the prepared-workers panel by drag and drop or by the action input. Each
 * move flips the prepared flag in the source group and refreshes everything. Confirming asks the
 * prepared panel to accept, and cancelling raises the close event. While the view is active,
 * camera rotation and panning are blocked; a custom task also pauses the game while the view is
 * current.
 */
using System;
using System.Collections.Generic;
using Base;
using Base.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDTaskView : HUDView
    {
        [SerializeField]
        private Transform workerPlacesHolder;
        [SerializeField]
        private HUDTaskViewPreparedWorkers preparedWorkersView;
        private List<HUDTaskViewElement> workersPlaces;
        private Dictionary<string, int> requiredJobs;
        /// <summary>
        /// Group the worker being moved was found in. SetElementOfAssignedWorker sets it and each
        /// move clears it, and the private PrepareWorker and UnprepareWorker overloads call through
        /// it.
        /// </summary>
        private HUDTaskViewElement workersPlacesFromTaken;
        /// <summary>
        /// Control focused when the view becomes current; it is updated after each move so focus
        /// lands near the moved worker.
        /// </summary>
        private HUDControllableElement defaultCard;
        private CUIWorkersAssignmentWorker _selected;
        private bool isAccepted;
        /// <summary>
        /// Camera block flags as they were before activation, restored on deactivation.
        /// </summary>
        private bool lastRotationBlock;
        private bool lastPanningBlock;
        private HUDTaskView.TaskType taskType;
        private const string TASK_VIEW_ELEMENT = "HUD_WorkersInPlace";
        private const string UPGRADING = "HUD_Workers_Engineer_Upgrading";


        /// <summary>
        /// Falls back to the base default until a first slot or moved card has been stored.
        /// </summary>
        protected override HUDControllableElement DefaultControl => this.defaultCard != null ? this.defaultCard : base.DefaultControl;

        public override bool BlocksRadials => true;

        public override bool BlocksDPadRadials => true;

        protected override bool RememberCaller => true;

        public HUDTaskView.TaskType Type => this.taskType;

        public override void Initialize()
        {
            base.Initialize();
            this.workersPlaces = new List<HUDTaskViewElement>();
            // Subscribed at initialization and removed only in OnDestroy, so these events can open
            // the view while it is inactive.
            Events.UI.Other.OnCallTaskView += new Action<Dictionary<string, int>, string, string, int>(this.OnShowTaskView);
            Events.UI.Other.OnCallTaskEngineerView += new Action<string, string, int>(this.OnShowTaskView);
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            // Only custom tasks pause; Pause and Unpause use the same pause type so they pair up.
            if (this.Type != HUDTaskView.TaskType.customTask)
                return;
            GameSpeedManager.Pause(GameSpeedManager.PauseType.UIStartTask);
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            if (this.Type != HUDTaskView.TaskType.customTask)
                return;
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.UIStartTask);
        }

        private void OnDisable()
        {
            if (this.workersPlaces != null)
                this.workersPlaces.Clear();
            // Resetting the type means a later opening must set it again before the pause checks
            // run.
            this.taskType = HUDTaskView.TaskType.none;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.UI.Other.OnCallTaskView -= new Action<Dictionary<string, int>, string, string, int>(this.OnShowTaskView);
            Events.UI.Other.OnCallTaskEngineerView -= new Action<string, string, int>(this.OnShowTaskView);
        }

        private void OnShowTaskView(
          Dictionary<string, int> requiredJobs,
          string title,
          string objective,
          int time)
        {
            // The type is set before Activate because OnBecomeCurrent reads it to decide whether
            // to pause.
            this.taskType = HUDTaskView.TaskType.customTask;
            this.preparedWorkersView.Initialize(this, title, objective, requiredJobs, time);
            // Groups left from an earlier opening are returned to the pool before new ones are
            // built.
            if (this.workersPlaces.Count > 0)
                this.ResetAssigment();
            foreach (string job in requiredJobs.Keys)
                this.PopulateWorkerPlaces(job, requiredJobs.Count == 1);
            this.Activate();
        }

        private void OnShowTaskView(string title, string objective, int time)
        {
            this.taskType = HUDTaskView.TaskType.engineeringTask;
            // A pooled dictionary is held in the field until PostDeactivate returns it; the custom
            // path does not set this field.
            this.requiredJobs = ObjectPool.GetFromGenericPool<Dictionary<string, int>>();
            this.requiredJobs.Add("engineer", 1);
            this.preparedWorkersView.Initialize(this, title, objective, this.requiredJobs, time);
            if (this.workersPlaces.Count > 0)
                this.ResetAssigment();
            // The engineering path always runs in single-job mode.
            this.PopulateWorkerPlaces("engineer", isOneJob: true);
            this.Activate();
        }

        protected override void OnActivate()
        {
            this.isAccepted = false;
            HUDControllableElement firstSlot;
            // Focus starts on the first slot of the first group, or on the prepared panel when no
            // group was built.
            if (this.workersPlaces.Count > 0)
            {
                firstSlot = this.workersPlaces[0].GetFirstSlot();
            }
            else
            {
                firstSlot = this.preparedWorkersView.GetFirstSlot();
            }
            this.defaultCard = firstSlot;
            firstSlot.ForceSelect();
            // Current flags are saved before both are forced on, and deactivation restores these
            // saved values, so a block that was already on stays on.
            this.lastRotationBlock = CameraMainControls.RotationBlocked;
            this.lastPanningBlock = CameraMainControls.PanningBlocked;
            CameraMainControls.RotationBlocked = true;
            CameraMainControls.PanningBlocked = true;
        }

        protected override void OnDeactivate()
        {
            // Deactivation returns every group element, and the worker cards inside it, to the
            // pool.
            this.ResetAssigment();
            CameraMainControls.RotationBlocked = this.lastRotationBlock;
            CameraMainControls.PanningBlocked = this.lastPanningBlock;
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            // Only the engineering path rented a dictionary, so only it returns one.
            if (this.taskType != HUDTaskView.TaskType.engineeringTask || this.requiredJobs == null)
                return;
            ObjectPool.ReturnToGenericPool<Dictionary<string, int>>(this.requiredJobs);
        }

        protected override void OnRefresh()
        {
            this.preparedWorkersView.RefreshContents();
            // Unity's bool conversion treats a destroyed component as false, as well as null.
            if ((bool)(this.workersPlacesFromTaken))
                this.workersPlacesFromTaken.RefreshContents();
            foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
                workersPlace.RefreshContents();
            // Navigation links are rebuilt on every refresh so they match the current group list.
            this.RefreshNavigateOfPlaces();
        }

        public override void OnDraggableStart(HUDDraggable draggable)
        {
            base.OnDraggableStart(draggable);
            CUIWorkersAssignmentWorker assignmentWorker = draggable as CUIWorkersAssignmentWorker;
            // The source group is recorded at drag start, because the drop handlers change flags
            // through it.
            this.SetElementOfAssignedWorker(assignmentWorker.Worker);
        }

        public override void OnDraggableDrop(HUDDraggable draggable)
        {
            base.OnDraggableDrop(draggable);
            // The drop is judged by the mouse position. Inside the prepared panel, the worker is
            // prepared only if a slot is free; a drop on a full panel does nothing. Anywhere else,
            // the worker is unprepared.
            Vector2 vector2 = ((Pointer)Mouse.current).position.ReadValue();
            CUIWorkersAssignmentWorker assignmentWorker = draggable as CUIWorkersAssignmentWorker;
            if (this.preparedWorkersView.IsPositionWithin(vector2))
            {
                if (this.preparedWorkersView.HasFreeSlots)
                    this.PrepareWorker(assignmentWorker.Worker);
            }
            else
                this.UnprepareWorker(assignmentWorker.Worker);
            // Cleared so the next move must find its group again.
            this.workersPlacesFromTaken = (HUDTaskViewElement)null;
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                // Only a focused worker card is handled here; any other control falls through to
                // the base handling.
                this._selected = this.currentControl as CUIWorkersAssignmentWorker;
                if ((UnityEngine.Object)this._selected == (UnityEngine.Object)null)
                    return base.TryInvokeOnAction(context);
                ActorHuman worker = this._selected.Worker;
                // An empty card still consumes the input.
                if ((UnityEngine.Object)worker == (UnityEngine.Object)null)
                    return true;
                this.SetElementOfAssignedWorker(worker);
                // With checkPrepare true, HasAssignedWorker is true for a prepared or blocked
                // worker, and such a worker is unprepared. A worker not yet prepared and not
                // blocked is prepared instead.
                if (!this.workersPlacesFromTaken.HasAssignedWorker(worker, true))
                    this.PrepareWorker();
                else
                    this.UnprepareWorker();
                return true;
            }
            return base.TryInvokeOnAction(context);
        }

        public override bool TryInvokeInput(
          string type,
          InputAction.CallbackContext context)
        {
            if (type == HUDView.INPT_OtherInput1)
            {
                // Returns true in every phase so the base view never also handles this input; the
                // action runs only when performed.
                if (context.performed)
                    this.AssignPreparedWorkers();
                return true;
            }
            if (!(type == HUDView.INPT_Cancel))
                return base.TryInvokeInput(type, context);
            if (context.performed)
                this.CloseTaskView();
            return true;
        }

        public void CloseTaskView()
        {
            // The close event is raised before deactivation, while the view is still active.
            Events.UI.Other.OnTaskViewClose.Invoke();
            this.Deactivate();
        }

        private void SetElementOfAssignedWorker(ActorHuman worker)
        {
            // The first group holding the worker wins; if none holds it, the field keeps its
            // previous value.
            foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
            {
                if (workersPlace.HasAssignedWorker(worker, false))
                {
                    this.workersPlacesFromTaken = workersPlace;
                    break;
                }
            }
        }

        public void PrepareWorker()
        {
            // Works on the card stored by TryInvokeOnAction, and does nothing when the panel has
            // no free slot.
            if ((UnityEngine.Object)this._selected == (UnityEngine.Object)null || !this.preparedWorkersView.HasFreeSlots)
                return;
            this.PrepareWorker(this._selected.Worker);
            CUIWorkersAssignmentWorker assignmentWorker = (CUIWorkersAssignmentWorker)null;
            // Next focus is searched in order: a free slot in the worker's own group, then the
            // first free slot of any group, and last the worker's card in the prepared panel.
            foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
            {
                // Without checkPrepare this is a plain membership test.
                if (workersPlace.HasAssignedWorker(this._selected.Worker))
                {
                    assignmentWorker = workersPlace.GetFirstAvailableWorkerSlot();
                    break;
                }
            }
            if ((UnityEngine.Object)assignmentWorker == (UnityEngine.Object)null)
            {
                foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
                {
                    assignmentWorker = workersPlace.GetFirstAvailableWorkerSlot();
                    if ((UnityEngine.Object)assignmentWorker != (UnityEngine.Object)null)
                        break;
                }
            }
            if ((UnityEngine.Object)assignmentWorker == (UnityEngine.Object)null)
                assignmentWorker = this.preparedWorkersView.GetWorkerSlot(this._selected.Worker);
            this.defaultCard = (HUDControllableElement)assignmentWorker;
            // Clearing the selection makes further calls no-ops until the next action input.
            this._selected = (CUIWorkersAssignmentWorker)null;
            if ((bool)(UnityEngine.Object)this.defaultCard)
                this.defaultCard.ForceSelect();
            this.workersPlacesFromTaken = (HUDTaskViewElement)null;
        }

        public void UnprepareWorker()
        {
            if ((UnityEngine.Object)this._selected == (UnityEngine.Object)null)
                return;
            // Focus moves to the worker's card in its group; if no group has one, defaultCard
            // keeps its earlier value.
            foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
            {
                CUIWorkersAssignmentWorker workerSlot = workersPlace.GetWorkerSlot(this._selected.Worker);
                if ((bool)(UnityEngine.Object)workerSlot)
                {
                    this.defaultCard = (HUDControllableElement)workerSlot;
                    break;
                }
            }
            this.UnprepareWorker(this._selected.Worker);
            this._selected = (CUIWorkersAssignmentWorker)null;
            this.defaultCard.ForceSelect();
        }

        private void PrepareWorker(ActorHuman worker)
        {
            // The panel and the group flag change together, then a full refresh redraws the
            // markers and navigation to match.
            this.preparedWorkersView.PrepareWorker(worker);
            this.workersPlacesFromTaken.ChangePrepareOfWorker(worker, true);
            this.Refresh();
        }

        private void UnprepareWorker(ActorHuman worker)
        {
            this.preparedWorkersView.UnprepareWorker(worker);
            this.workersPlacesFromTaken.ChangePrepareOfWorker(worker, false);
            this.Refresh();
        }

        public void PrepareWorkerCard(
          CUIWorkersAssignmentWorker workerCard,
          ActorHuman worker,
          Transform slotsParent,
          bool includeAssigmentType = false,
          Sprite assigmentSprite = null)
        {
            // The tooltip is turned off while the card sits in this view;
            // HUDTaskViewElement.ResetAssigment turns it back on before pooling the card.
            TooltipComponent tooltip = workerCard.Poolable.GetComponent<TooltipComponent>();
            if ((UnityEngine.Object)tooltip != (UnityEngine.Object)null)
                tooltip.enabled = false;
            workerCard.transform.SetParent(slotsParent);
            // Local transform is reset after reparenting so the pooled card does not keep an
            // offset from its last use.
            workerCard.transform.LocalReset();
            workerCard.AssignWorker(worker, includeAssigmentType, assigmentSprite);
            workerCard.Initialize();
            workerCard.SetParent((HUDView)this);
        }

        private void PopulateWorkerPlaces(string job, bool isOneJob)
        {
            // Four pooled lists are rented here and returned at the end of the method.
            List<ActorHuman> actorsWithJob = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            List<ActorHuman> candidates = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            List<Assigment> assigments = ObjectPool.GetFromGenericPool<List<Assigment>>();
            List<string> jobs = ObjectPool.GetFromGenericPool<List<string>>();
            PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            playerAgent.Actors.GetAllActorsWithJob(job, ref actorsWithJob);
            // Civilians are skipped. A medic whose partner is already a candidate is skipped too,
            // so for a team of medics A and B only A is added.
            foreach (ActorHuman actorHuman in actorsWithJob)
            {
                if (!actorHuman.ConsideredCivilian)
                {
                    if (actorHuman.IsJob("medic"))
                    {
                        ActorSideDataMedicTeam sideData = actorHuman.GetSideData<ActorSideDataMedicTeam>();
                        if (candidates.Contains(sideData.Partner))
                            continue;
                    }
                    candidates.Add(actorHuman);
                }
            }
            if (candidates.Count == 0)
                return;
            foreach (ActorHuman human in candidates)
            {
                string assigment = "";
                HUDTaskView.AssignType assignType = HUDTaskView.AssignType.building;
                HUDTaskView.AssignType unitType = HUDTaskView.AssignType.building;
                ActorSideDataWorker sideData = human.GetSideData<ActorSideDataWorker>();
                // The group key starts as the worker's assigned building type, with both types set
                // to building.
                assigment = sideData.AssignedBuildingType;
                // Engineers with a task assignment go to an upgrade group. If the assigned type is
                // an item, the unit type becomes production, and in single-job mode the key
                // becomes the item's related building. This can replace the upgrade key set just
                // above.
                if (job == "engineer")
                {
                    if (sideData.HasTaskAssignment)
                    {
                        assigment = "HUD_Workers_Engineer_Upgrading";
                        assignType = HUDTaskView.AssignType.upgrade;
                        unitType = HUDTaskView.AssignType.upgrade;
                    }
                    if (GameData.Items.HasKey(sideData.AssignedBuildingType))
                    {
                        if (isOneJob)
                            assigment = GameData.Items[sideData.AssignedBuildingType].related_building;
                        unitType = HUDTaskView.AssignType.production;
                    }
                }
                // Read as (upgrade) || assigned-to-compatible-building. Upgrade workers are always
                // kept; building and production workers are kept only when assigned to a
                // compatible building.
                if (unitType != HUDTaskView.AssignType.building && unitType != HUDTaskView.AssignType.production || playerAgent.Actors.ActorAssignedToCompatibleBuilding(human))
                {
                    // With several jobs, groups are labelled by unit type instead.
                    if (!isOneJob)
                        assignType = HUDTaskView.AssignType.unitType;
                    // Groups are keyed by the (job, key) pair, and jobs records each job in order
                    // of first appearance. The first worker with a new pair creates the group,
                    // then the loop below appends the worker to it.
                    if (!this.AssigmentExist(assigments, job, assigment))
                    {
                        if (!jobs.Contains(job))
                            jobs.Add(job);
                        assigments.Add(new Assigment()
                        {
                            job = job,
                            key = assigment,
                            workers = new List<ActorHuman>(),
                            assignType = assignType,
                            unitAssign = unitType
                        });
                    }
                    foreach (Assigment existingAssigment in assigments)
                    {
                        if (existingAssigment.key == assigment && existingAssigment.job == job)
                        {
                            existingAssigment.workers.Add(human);
                            break;
                        }
                    }
                }
            }
            if (isOneJob)
            {
                foreach (Assigment assigment in assigments)
                    this.PopulateTaskElement(assigment, isOneJob);
            }
            else
            {
                foreach (string jobKey in jobs)
                {
                    HUDTaskViewElement element = ObjectPool.GetFromPool("HUD_WorkersInPlace").GetComponent<HUDTaskViewElement>();
                    element.transform.SetParent(this.workerPlacesHolder);
                    element.transform.LocalReset();
                    // The element starts empty, titled by its job as a unit type, and then
                    // receives each group of that job. Workers of doctor-compatible jobs get cards
                    // without an assignment type.
                    element.Initialize(this, jobKey, jobKey, (List<ActorHuman>)null, HUDTaskView.AssignType.unitType, HUDTaskView.AssignType.building, true, true);
                    foreach (Assigment assigment in assigments)
                    {
                        if (assigment.job == jobKey)
                            element.AssingWorkers(assigment.workers, assigment.key, assigment.job, assigment.unitAssign, !ActorMovable.IsJobCompatible(assigment.job, "doctor"), true);
                    }
                    // Initialize with null workers skips setting the grid, so it is set once all
                    // groups are added.
                    element.RefreshWorkersGrid();
                    this.workersPlaces.Add(element);
                }
            }
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actorsWithJob);
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(candidates);
            ObjectPool.ReturnToGenericPool<List<Assigment>>(assigments);
            ObjectPool.ReturnToGenericPool<List<string>>(jobs);
            // With several required jobs this runs once per job, so the final links include every
            // element.
            this.RefreshNavigateOfPlaces();
        }

        private void PopulateTaskElement(Assigment assigment, bool isOneJob)
        {
            HUDTaskViewElement element = ObjectPool.GetFromPool("HUD_WorkersInPlace").GetComponent<HUDTaskViewElement>();
            element.transform.SetParent(this.workerPlacesHolder);
            element.transform.LocalReset();
            // Its only caller runs in single-job mode, so only production groups show their unit
            // assignment type on the cards.
            element.Initialize(this, assigment.job, assigment.key, assigment.workers, assigment.assignType, assigment.unitAssign, assigment.unitAssign == HUDTaskView.AssignType.production || !isOneJob, false);
            this.workersPlaces.Add(element);
        }

        public void AssignPreparedWorkers()
        {
            // The prepared panel decides whether the selection can be accepted; on refusal the
            // view stays open.
            if (!this.preparedWorkersView.AcceptAssing())
                return;
            this.isAccepted = true;
            this.Deactivate();
        }

        private void ResetAssigment()
        {
            foreach (HUDTaskViewElement workersPlace in this.workersPlaces)
            {
                workersPlace.ResetAssigment();
                // Each element's cards are returned before the element itself.
                ObjectPool.ReturnToPool((IAutoPoolable)workersPlace);
            }
            this.workersPlaces.Clear();
        }

        private void RefreshNavigateOfPlaces()
        {
            // The prepared panel links to the first group. Each group links to the groups before
            // and after it in list order, and back to the prepared panel.
            if (this.workersPlaces.Count > 0)
                this.preparedWorkersView.SetNeighours((CUIWorkersAssignmentHolder)null, (CUIWorkersAssignmentHolder)null, this.workersPlaces[0], null);
            for (int index = 0; index < this.workersPlaces.Count; ++index)
            {
                HUDTaskViewElement left = index - 1 >= 0 ? this.workersPlaces[index - 1] : (HUDTaskViewElement)null;
                CUIWorkersAssignmentHolder right = index + 1 < this.workersPlaces.Count ? (CUIWorkersAssignmentHolder)this.workersPlaces[index + 1] : (CUIWorkersAssignmentHolder)null;
                this.workersPlaces[index].SetNeighours((CUIWorkersAssignmentHolder)left, right, (CUIWorkersAssignmentHolder)null, (CUIWorkersAssignmentHolder)this.preparedWorkersView);
                this.workersPlaces[index].RefreshNavigation(true);
            }
            this.preparedWorkersView.RefreshNavigation(false);
        }

        /// <summary>
        /// Linear search for a group with the same job and key.
        /// </summary>
        private bool AssigmentExist(List<Assigment> assigments, string job, string key)
        {
            foreach (Assigment assigment in assigments)
            {
                if (assigment.key == key && assigment.job == job)
                    return true;
            }
            return false;
        }

        private void GetAllWorkersFromAssignments(
          string job,
          List<Assigment> assigments,
          ref List<ActorHuman> workers)
        {
            // Appends to the given list without clearing it first.
            foreach (Assigment assigment in assigments)
            {
                if (assigment.job == job)
                    workers.AddRange((IEnumerable<ActorHuman>)assigment.workers);
            }
        }

        /// <summary>
        /// Decides how an element picks its icon and how workers are grouped.
        /// </summary>
        public enum AssignType
        {
            none,
            building,
            upgrade,
            unitType,
            production,
        }

        public enum TaskType
        {
            none,
            customTask,
            engineeringTask,
        }
    }
}
