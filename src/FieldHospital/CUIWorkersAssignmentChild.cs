/*
 * Drives one job's page of the worker assignment screen. It owns the idle lodging container and an
 * array of building holders, the first engineering one of which is also kept as taskContainer, and
 * it refreshes all of them together. Workers move between holders by mouse drag-and-drop or by a
 * two-step gamepad flow: confirm stores the focused worker in _selected and forces focus onto a
 * picker button, and choosing a picker routes through ProcessAssignment into ChangeAssignment.
 * Select steers picker focus past empty buildings and sets the parent's shift button, and Update
 * applies any selection it deferred. Task-assignment and shift-change events are attached in
 * PostActivate and removed in OnDeactivate.
 */
using Base;
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIWorkersAssignmentChild : HUDView
    {
        #region Fields

        /// <summary>
        /// The path to the job tree for this node.
        /// </summary>
        [SerializeField]
        [GameDataSheetKey("TEC_Units")]
        private string job;

        /// <summary>
        /// The container for idles.
        /// </summary>
        [SerializeField]
        private CUIWorkersAssignmentIdlesParent idlesContainer;

        /// <summary>
        /// The containers for assigned buildings.
        /// </summary>
        [SerializeField]
        private CUIWorkersAssignmentBuilding[] buildings;

        /// <summary>
        /// The container for engineering tasks.
        /// </summary>
        [SerializeField]
        private CUIWorkersAssignmentEngineering taskContainer;

        /// <summary>
        /// An actor icon currently selected for setting new assignment.
        /// </summary>
        private CUIWorkersAssignmentWorker _selected;

        /// <summary>
        /// The control currently selected.
        /// </summary>
        private HUDControllableElement _controlled;

        /// <summary>
        /// The assignment screen holding this node.
        /// </summary>
        private CUIWorkersAssignment assigmentParent;

        /// <summary>
        /// The building selector to target first when becoming active.
        /// </summary>
        private UnityEngine.UI.Selectable _lastPickerButton;

        /// <summary>
        /// An alternative state for when the last built branch fails to return a valid slot.
        /// Not applied otherwise.
        /// </summary>
        private GameObject _toSelect;

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the serialized holder array as it is; the engineering container, when present,
        /// is one of these entries.
        /// </summary>
        public IEnumerable<CUIWorkersAssignmentBuilding> assignmentBuildings => buildings;

        public String Job => this.job;

        #endregion

        #region Initialization

        /// <summary>
        /// Overridden to false; initial focus is instead chosen by SelectDefaultSlot in
        /// PostActivate.
        /// </summary>
        protected override bool SelectDefaultControlWhenBecomingCurrent => false;

        public override void Awake()
        {
            base.Awake();

            // Resolved once here; shift button toggling and the ToggleShiftAvalilable check in
            // TryInvokeInput both go through this parent.
            assigmentParent = GetComponentInParent<CUIWorkersAssignment>();

            // The first engineering holder in the array replaces the serialized taskContainer; if
            // there is none, the serialized value stays and may be null, which is why later uses
            // check it.
            foreach (var building in buildings)
            {
                if (building is CUIWorkersAssignmentEngineering)
                {
                    taskContainer = building as CUIWorkersAssignmentEngineering;
                    break;
                }
            }
            
            // Every holder is initialized with this node and the same job key before any
            // activation or refresh touches it.
            idlesContainer.Initialize(this, job);
            for (int i = 0; i < buildings.Length; i++)
            {
                buildings[i].Initialize(this, job);
            }
        }

        protected override void OnActivate()
        {
            // Each activation starts outside selection mode, so a worker held before deactivation
            // is not carried over.
            _selected = null;

            this.idlesContainer.Activate();

            for (int i = 0; i < buildings.Length; i++)
            {
                buildings[i].Activate();
            }
        }

        protected override void PostActivate()
        {
            base.PostActivate();

            // Focus is chosen after base post-activation; the two subscriptions below are paired
            // with the removals in OnDeactivate.
            SelectDefaultSlot();

            Events.Gameplay.Workers.OnTaskGetAssign += OnAssignToTask;
            Events.Actors.States.OnShiftChanged += OnShiftChanged;
        }

        /// <summary>
        /// Falls back in three steps: a filled, draggable slot from GetFirstAvailableSlot, then the
        /// first filled slot of any building, then the lodging's first slot with no filter. If all
        /// three find nothing, Select receives null.
        /// </summary>
        private void SelectDefaultSlot()
        {
            HUDControllableElement toSelect = GetFirstAvailableSlot();

            // if no available slots, get the first slot of the first building
            if (toSelect == null)
            {
                toSelect = FindFirstBuildingSlot();
            }

            // if no slots at all, get the lodging first slot
            if (toSelect == null)
            {
                toSelect = idlesContainer.GetFirstSlot();
            }

            Select(toSelect);
        }

        protected override void OnDeactivate()
        {            
            Events.Gameplay.Workers.OnTaskGetAssign -= OnAssignToTask;
            Events.Actors.States.OnShiftChanged -= OnShiftChanged;
        }

        #endregion

        #region Controls

        /// <summary>
        /// When changing assignment controller, keeps track of the
        /// last container selector used to return to it.
        /// </summary>
        public override void Select(HUDControllableElement control, bool withMouse = false)
        {
            // A worker icon that cannot be dragged never takes focus; returning before the base
            // call leaves _controlled and the picker history unchanged.
            if (control is CUIWorkersAssignmentWorker draggable && !draggable.IsDraggable) return;

            base.Select(control, withMouse);

            // Kept for TryInvokeInput, which toggles shifts for this control.
            _controlled = control;

            // Nothing more is done for a cleared selection or when focus lands on the same picker
            // button as last time.
            if (_controlled == null || _lastPickerButton == _controlled.Selectable)
            {
                return;
            }

            // Picker branch: focus moving between picker buttons must not stop on a holder with no
            // available slots.
            if (ControlIsTargetPicker(_controlled.Selectable, out var pickerParent))
            {
                if (_lastPickerButton != null)
                {
                    // The direction from the previous picker to the new one is the fallback
                    // direction for continuing past empty holders.
                    var preferredDirection = _lastPickerButton.GetNeighborDirection(control.Selectable);
                    var targetSelectable = control.Selectable;
                    
                    // Avoid going over an empty building
                    while (pickerParent.AvailableSlotsCount == 0)
                    {
                        var parentAlthernative = pickerParent;
                        var directionAlthernative = Direction.Right;
                        var targetAlthernative = targetSelectable;
                        while (parentAlthernative.AvailableSlotsCount == 0)
                        {
                            var altSelectable = targetAlthernative.GetNeighborInDirection(directionAlthernative);
                            
                            var altFound = ControlIsTargetPicker(altSelectable, out var altParent);
                            if (altFound)
                            {
                                targetAlthernative = altSelectable;
                                parentAlthernative = altParent;
                                continue;
                            }

                            // Once the leftward scan also runs out, the sideways search gives up
                            // for this candidate.
                            if (directionAlthernative == Direction.Left)
                            {
                                break;
                            }

                            directionAlthernative = Direction.Left;
                        }
                        
                        // A sideways hit takes priority over advancing in preferredDirection.
                        if (targetAlthernative != null && parentAlthernative.AvailableSlotsCount > 0)
                        {
                            targetSelectable = targetAlthernative;
                            break;
                        }
                        
                        // At an edge this yields null, and the validity check below then ends the
                        // search.
                        targetSelectable = targetSelectable.GetNeighborInDirection(preferredDirection);
                        
                        var isTargetValid = targetSelectable != null && ControlIsTargetPicker(targetSelectable, out pickerParent);
                        if (!isTargetValid)
                        {
                            break;
                        }
                    }

                    // Changing selection from inside Select is deferred to Update through
                    // _toSelect. A null result falls back to the previous picker button, so focus
                    // goes back rather than resting on an empty holder.
                    if (targetSelectable != _controlled.Selectable)
                    {
                        _toSelect = targetSelectable == null ? _lastPickerButton.gameObject : targetSelectable.gameObject;
                    }
                }

                // Records the picker the input actually reached, not the redirect target.
                _lastPickerButton = control.Selectable;
                
                // Outside selection mode, landing on a picker sends focus back to a default worker
                // slot. In selection mode the picker keeps focus as the assignment target, and the
                // shift button is turned off.
                if (_selected == null)
                {
                    SelectDefaultSlot();
                }
                else
                {
                    this.assigmentParent.ToggleShiftButton(false);
                }

                return;
            }

            // Worker branch: decides whether the parent's shift button is on for the focused
            // worker.
            if (_controlled is CUIWorkersAssignmentWorker worker)
            {
                // The metadata of player agent 0 gates the shift button below.
                PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                // Workers in the lodging never get the shift button.
                if (idlesContainer.ContainsActor(worker.Worker))
                {
                    assigmentParent.ToggleShiftButton(false);
                    return;
                }

                // The button also stays off while any engineering task is still preparing, while
                // this worker is on an engineering task, or unless the player's ADM_U10 metadata
                // value equals 1.
                if ((taskContainer != null && (taskContainer.HasPreparingTask || taskContainer.ContainsActor(worker.Worker))) ||
                    playerHuman.Metadata["ADM_U10"] != 1)
                {
                    assigmentParent.ToggleShiftButton(false);
                    return;
                }

                assigmentParent.ToggleShiftButton(true);
                
                return;
            }
        }

        /// <summary>
        /// Applies the selection deferred by Select through the UI event system, then clears it so
        /// it is applied once.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (_toSelect)
            {
                EventSystem.current.SetSelectedGameObject(_toSelect);
                _toSelect = null;
            }
        }

        /// <summary>
        /// Check if control is a target building button and return parent node.
        /// </summary>
        private bool ControlIsTargetPicker(UnityEngine.UI.Selectable control, out CUIWorkersAssignmentHolder parent)
        {
            // The lodging picker is tested first, then buildings in array order; the first match
            // gives the holder that owns the picker.
            if (idlesContainer.PickerButton.Selectable == control)
            {
                parent = idlesContainer;
                return true;
            }

            foreach (var building in buildings)
            {
                // Buildings without a picker button are skipped.
                if (building.PickerButton && building.PickerButton.Selectable == control)
                {
                    parent = building;
                    return true;
                }
            }

            parent = null;
            return false;
        }

        /// <summary>
        /// Update all lists.
        /// </summary>
        protected override void OnRefresh()
        {
            // Works in three passes over all holders. Every assignment list is cleared before any
            // holder rebuilds, contents and details are rebuilt next, and navigation is linked
            // last, once every holder's slots exist.
            idlesContainer.ClearAssignments();

            for (int i = 0; i < buildings.Length; i++)
            {
                buildings[i].ClearAssignments();
            }

            idlesContainer.RefreshContents();
            idlesContainer.RefreshDetails();
            
            for (int i = 0; i < buildings.Length; i++)
            {
                buildings[i].RefreshContents();
                buildings[i].RefreshDetails();
            }

            // The engineering container's task navigation is linked before the other holders'
            // navigation.
            if (taskContainer != null)
            {
                taskContainer.RefreshNavigation(false);
            }

            idlesContainer.RefreshNavigation(false);

            for (int i = 0; i < buildings.Length; i++)
            {
                buildings[i].RefreshNavigation(false);
            }
        }

        /// <summary>
        /// Called when an actor icon is dropped on something.
        /// </summary>
        public override void OnDraggableDrop(HUDDraggable draggable)
        {
            base.OnDraggableDrop(draggable);

            // The drop target is found by testing the current mouse position against each holder's
            // area, lodging first.
            var pos = UnityEngine.InputSystem.Mouse.current.position.ReadValue();

            var worker = draggable as CUIWorkersAssignmentWorker;
            if (idlesContainer.IsPositionWithin(pos))
            {
                // A drop on a full lodging does nothing.
                if (idlesContainer.HasFreeSlots)
                {
                    ChangeAssignment(worker, "staff_lodging");
                    Refresh();
                }

                return;
            }

            // Assign workers to another node within this child
            for (int i = 0; i < buildings.Length; i++)
            {
                if (buildings[i].IsPositionWithin(pos))
                {
                    // For engineering, IsPositionWithin has just set currentFocusedTask to the
                    // task under the mouse. Only a task whose construction is in progress accepts
                    // the worker, and the same-assignment check is on, so dropping on the worker's
                    // own task changes nothing.
                    if (buildings[i] == taskContainer)
                    {
                        var task = taskContainer.currentFocusedTask;
                        if (task.ConstructionInProgress)
                        {
                            ChangeAssignment(draggable as CUIWorkersAssignmentWorker, task.Building, true, task);
                        }
                    }
                    else
                    {
                        // Other holders are targeted by their Context string; ChangeAssignment
                        // decides whether the move happens.
                        ChangeAssignment(worker, buildings[i].Context);
                    }
                    Refresh();

                    return;
                }
            }
        }

        /// <summary>
        /// Attempt to invoke the control callback for an action.
        /// </summary>
        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            // select actor for assigning
            if (context.performed)
            {
                // While a worker is already held, confirm is passed to the base handler unchanged.
                if (_selected)
                {
                    return base.TryInvokeOnAction(context);
                }

                // Enters selection mode: the focused control becomes the held worker, or null if
                // it is not a worker icon. Clearing the picker history makes Select skip the
                // empty-holder search on the first jump.
                _selected = currentControl as CUIWorkersAssignmentWorker;
                _lastPickerButton = null;

                // force focus on first building to start selecting a target
                foreach (var building in buildings)
                {
                    if (building.PickerButton != null)
                    {
                        building.PickerButton.ForceSelect();
                        this.assigmentParent.ToggleShiftButton(false);
                        
                        return true;
                    }
                }
            }

            return base.TryInvokeOnAction(context);
        }

        /// <summary>
        /// Set once a hold is performed, so the release that follows is not also treated as a tap.
        /// </summary>
        private bool isHold;
        /// <summary>
        /// Seconds; a release shorter than this with no performed hold counts as a tap.
        /// </summary>
        private const float MinHoldTime = 0.2f;
        
        /// <summary>
        /// Attempt to invoke the control callback for a given input type.
        /// </summary>
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // Every press start resets the hold flag, so each press is judged on its own.
            if (context.started)
            {
                isHold = false;
            }
            
            if (type == INPT_OtherInput1_Hold)
            {
                // The hold input is swallowed while a worker is held for assignment.
                if (_selected)
                {
                    return true;
                }

                if (assigmentParent.ToggleShiftAvalilable)
                {
                    // Performed: toggles the shift type of the building that contains the focused
                    // worker. If no building contains it, the press is only marked as a hold.
                    if (context.performed)
                    {
                        if (_controlled)
                        {
                            if (_controlled is CUIWorkersAssignmentWorker selectedWorker && selectedWorker != null)
                            {
                                if (selectedWorker != null && selectedWorker.Worker != null)
                                {
                                    foreach (var building in this.buildings)
                                    {
                                        if (building.ContainsActor(selectedWorker.Worker))
                                        {
                                            building.ToggleShiftType();
                                            return true;
                                        }
                                    }
                                }
                            }
                        }

                        this.isHold = true;
                    }
                    else if(context.canceled)
                    {
                        // A quick release toggles the focused worker's own shift. For example, a
                        // 0.1 s tap with no performed phase reaches this branch, while a release
                        // after isHold was set does not.
                        if (!isHold && context.duration < MinHoldTime)
                        {
                            isHold = false;
                            //Click
                            if (_controlled)
                            {
                                if (_controlled is CUIWorkersAssignmentWorker worker)
                                {
                                    worker.ToggleShift();
                                }
                            }
                        }
                    }
                }
                
                // The hold input is consumed here even when shift toggling is unavailable.
                return true;
            }
            else if (type == INPT_Cancel)
            {
                // cancel selection mode
                if (_selected)
                {
                    // Select runs before _selected is cleared, refocusing the held worker as
                    // selection mode ends.
                    if (context.performed)
                    {
                        Select(_selected);
                        _selected = null;
                    }
                    // While a worker is held, every cancel phase is consumed, not only the
                    // performed one.
                    return true;
                }
            }

            return base.TryInvokeInput(type, context);
        }

        /// <summary>
        /// Called when moving an actor icon to the idles lodgings.
        /// </summary>
        public void OnClearAssignment()
        {
            // only if an actor has been selected
            if (!_selected)
            {
                return;
            }

            // only when the lodging has free slots
            if (!idlesContainer.HasFreeSlots)
            {
                return;
            }

            // The lodging key sends the held worker back to idles through the same path as
            // building assignments.
            ProcessAssignment("staff_lodging");
        }

        /// <summary>
        /// Called to start assigning to a given building picker button.
        /// </summary>
        public void OnAssignBuilding(CUIWorkersAssignmentBuilding building)
        {
            // only if an actor has been selected
            if (!_selected)
            {
                return;
            }

            // The building's Context string serves as the assignment key.
            ProcessAssignment(building.Context);
        }

        /// <summary>
        /// Handles a task assignment request. It assigns the held worker only if the task's
        /// construction is in progress, refreshes, then moves focus: first filled lodging slot,
        /// first filled slot of the task's building holder, first filled building slot, then
        /// GetFirstAvailableSlot. Selection mode ends in every case.
        /// </summary>
        public void OnAssignToTask(CUIWorkersAssignmentEngineerTask task)
        {
            if (task.ConstructionInProgress && _selected != null)
            {
                // With checkSameAssigments off, a move within engineering is stopped only by
                // ChangeAssignment's task comparison.
                ChangeAssignment(_selected, task.Building, false, task);
            }

            Refresh();

            var holderIndex = FindBuildingID(task.Building);

            // no free slots? return to default slot
            HUDControllableElement toSelect = idlesContainer.GetFirstSlot(true);
            if (toSelect == null)
            {
                if (holderIndex >= 0)
                {
                    toSelect = buildings[holderIndex].GetFirstSlot(true);
                }
            }

            if (toSelect == null)
            {
                toSelect = FindFirstBuildingSlot();
            }
            if (toSelect == null)
            {
                toSelect = GetFirstAvailableSlot();
            }

            _selected = null;

            Select(toSelect);
        }

        /// <summary>
        /// For a worker, this refreshes details of each holder whose Context equals its assigned
        /// building type; workers without worker side data are ignored. For a building actor, it
        /// refreshes each holder whose Context type the building matches.
        /// </summary>
        private void OnShiftChanged(Actor actor)
        {
            var targetHuman = actor as ActorHuman;
            if (targetHuman != null)
            {
                var workerData = targetHuman.GetSideData<ActorSideDataWorker>();
                if (workerData == null)
                {
                    return;
                }

                foreach (var building in this.buildings)
                {
                    if (building.Context == workerData.AssignedBuildingType)
                    {
                        building.RefreshDetails();
                    }
                }
            }
            else
            {
                var targetBuilding = actor as ActorBuilding;
                if (targetBuilding != null)
                {
                    foreach (var building in this.buildings)
                    {
                        if (targetBuilding.IsType(building.Context))
                        {
                            building.RefreshDetails();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Search order: a filled, draggable slot in the lodging, then in each building, then in
        /// each engineering task. Failing all of these, it takes the first filled lodging slot even
        /// if it is not draggable. May return null.
        /// </summary>
        private HUDControllableElement GetFirstAvailableSlot()
        {
            // any slot? T: Go to actor || return null
            var toSelect = idlesContainer.GetFirstSlot(true, true);
            if (toSelect == null)
            {
                // No free spot? F: try find a filled spot || T: return null
                foreach (var building in this.buildings)
                {
                    toSelect = building.GetFirstSlot(true, true);
                    if (toSelect != null)
                    {
                        break;
                    }
                }
                
                if (toSelect == null && taskContainer != null)
                {
                    foreach (var task in taskContainer.Tasks)
                    {
                        toSelect = task.GetFirstSlot(true, true);
                        if (toSelect != null)
                        {
                            break;
                        }
                    }
                }
            }

            if (toSelect == null)
            {
                toSelect = idlesContainer.GetFirstSlot(true);
            }
            
            return toSelect;
        }

        /// <summary>
        /// Assign a worker actor to a given assignment type.
        /// If there are no free slots, the actor will take an existing one.
        /// </summary>
        /// <param name="worker">The worker actor to be assigned.</param>
        /// <param name="newAssignment">The assignment to set the worker to</param>
        private void ChangeAssignment(CUIWorkersAssignmentWorker worker, string newAssignment, 
            bool checkSameAssigments = false, CUIWorkersAssignmentEngineerTask task = null)
        {
            // A missing icon or actor makes the call a no-op.
            if (worker == null || worker.Worker == null) return;
            
            // The current holder is looked up from this assigned-type string.
            string currentAssignment = worker.Worker.GetSideData<ActorSideDataWorker>().AssignedBuildingType;

            // Either index is -1 when no building's Context matches, leaving that holder null.
            int newHolderIndex = FindBuildingID(newAssignment);
            int currentHolderIndex = FindBuildingID(currentAssignment);
            
            var newHolder = newHolderIndex > -1
                ? buildings[newHolderIndex] 
                : null;
            var currentHolder = currentHolderIndex > -1 
                ? buildings[currentHolderIndex] 
                : null;
            
            // The worker's current task, used for the no-op checks and to place a displaced worker
            // into it.
            var lastTaskByWorker = taskContainer != null 
                ? taskContainer.GetTaskByWorker(worker.Worker) 
                : null;
            
            CUIWorkersAssignmentWorker toReplace = null;
            var isEngineeringHolder = newHolder is CUIWorkersAssignmentEngineering;

            // Within the same holder, the call does nothing unless a different task was given, for
            // example moving an engineer from one task to another.
            if (newHolderIndex == currentHolderIndex)
            {
                if (task == null || task == lastTaskByWorker)
                {
                    return;
                }
            }

            // Regular buildings reject the move when no slot is available; engineering skips this
            // test because fullness is decided per task below.
            if (newHolder != null && !isEngineeringHolder && newHolder.AvailableSlotsCount == 0)
            {
                // No available spots, don't assign actor
                return;
            }
            
            // Engineering refuses workers in the completely_exhausted state.
            if (isEngineeringHolder && worker.Worker.HasState("completely_exhausted"))
            {
                // Worker to exhausted to work, don't assign
                return;
            }

            // When checkSameAssigments is on and the assignment string is unchanged, the call
            // continues only if both the old and new tasks are known and their keys differ.
            if (checkSameAssigments && newAssignment == currentAssignment)
            {
                if (lastTaskByWorker != null && task != null)
                {
                    if (lastTaskByWorker.taskKey == task.taskKey)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Engineering's HasFreeSlots follows currentFocusedTask, so when a task is given, that
            // task's own free slots decide fullness instead.
            bool holderFull = newHolder != null ? !newHolder.HasFreeSlots : false;
            if (holderFull && task != null)
            {
                holderFull = !task.HasFreeSlots;
            }

            // Swap: the holder picks an actor to displace, falling back to the task's choice, and
            // that actor is unassigned now and re-placed below. Partners follow their worker at
            // every step.
            if (holderFull)
            {
                // holder's full, fire last one in favor of this new assignment
                toReplace = newHolder.GetActorToReplace();
                if (toReplace == null && task != null)
                {
                    toReplace = task.GetActorToReplace();
                }

                if (toReplace)
                {
                    newHolder.OnActorUnassigned(toReplace.Worker);
                    if (toReplace.Partner)
                    {
                        newHolder.OnActorUnassigned(toReplace.Partner);
                    }
                }
            }

            // Remove from current assignment
            if (currentAssignment != "staff_lodging")
            {
                currentHolder.OnActorUnassigned(worker.Worker);
                if (worker.Partner)
                {
                    currentHolder.OnActorUnassigned(worker.Partner);
                }
            }

            // change slot_type
            worker.ProcessAssignment(newAssignment);
            worker.ProcessAssigmentTask(null);

            // Assign worker to new assignment
            if (newAssignment != "staff_lodging")
            {
                newHolder.OnActorAssigned(worker.Worker);
                if (worker.Partner)
                {
                    newHolder.OnActorAssigned(worker.Partner);
                }
            }

            if (task != null)
            {
                task.AssignWorker(worker.Worker);
            }
            
            // The displaced worker takes the incoming worker's previous place: its holder,
            // assignment string and previous task. For example, moving worker A from holder X into
            // a full holder Y displaces some worker B, who ends up assigned to X.
            if (holderFull && toReplace != null)
            {
                // put the booted char in the previous slot
                if (currentAssignment != "staff_lodging")
                {
                    currentHolder.OnActorAssigned(toReplace.Worker);
                    if (toReplace.Partner)
                    {
                        currentHolder.OnActorAssigned(toReplace.Partner);
                    }
                }

                // change slot_type
                toReplace.ProcessAssignment(currentAssignment);
                toReplace.ProcessAssigmentTask(null);
                
                if (lastTaskByWorker != null)
                {
                    lastTaskByWorker.AssignWorker(toReplace.Worker);
                }
            }
        }

        /// <summary>
        /// Attempt to set the selected worker's assignment to a given building.
        /// </summary>
        /// <param name="building">The type of building to assign the worker to</param>
        private void ProcessAssignment(string building)
        {
            // The previous assignment is read before ChangeAssignment alters it, so focus can
            // return to where the worker came from.
            string currentAssignment = (_selected && _selected.Worker != null ? _selected.Worker.GetSideData<ActorSideDataWorker>().AssignedBuildingType : null);

            ChangeAssignment(_selected, building);

            // Selection mode ends before Refresh and the refocus.
            _selected = null;

            Refresh();

            // no free slots? return to default slot 
            HUDControllableElement toSelect = null;
            // Focus fallbacks: the lodging if the worker came from there, else the first filled
            // slot of its former building, then any filled building slot, then the lodging's first
            // slot with no filter.
            if (currentAssignment == "staff_lodging")
            {
                toSelect = idlesContainer.GetFirstSlot(true);
            }

            if (toSelect == null)
            {
                int currentHolderIndex = FindBuildingID(currentAssignment);
                if (currentHolderIndex >= 0)
                {
                    toSelect = buildings[currentHolderIndex].GetFirstSlot(true);
                }
            }

            if (toSelect == null)
            {
                toSelect = FindFirstBuildingSlot();
            }
            if (toSelect == null)
            {
                toSelect = idlesContainer.GetFirstSlot();
            }

            Select(toSelect);
        }

        /// <summary>
        /// Returns the first filled slot in array order, or null if none is found.
        /// </summary>
        private HUDControllableElement FindFirstBuildingSlot()
        {
            for (int i = 0; i < buildings.Length; i++)
            {
                HUDControllableElement toSelect = buildings[i].GetFirstSlot(true);
                if (toSelect)
                {
                    return toSelect;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Retrieves the first valid idle slot.
        /// </summary>
        public UnityEngine.UI.Selectable GetFirstIdleSlot()
        {
            return TryGetSelectable(idlesContainer.GetFirstSlot());
        }

        /// <summary>
        /// Retrieves the first valid building slot.
        /// </summary>
        public UnityEngine.UI.Selectable GetFirstBuildingSlot()
        {
            if (buildings.Length == 0)
            {
                return null;
            }
            return TryGetSelectable(buildings[0].GetFirstSlot());
        }

        /// <summary>
        /// Retrieves the first slot of the building next to a reference building.
        /// </summary>
        public UnityEngine.UI.Selectable GetNeighborBuildingSlot(string reference, int direction)
        {
            // An unknown reference gives -1, so a direction of 1 lands on the first building.
            // Results outside the array return null, for example the last building with direction
            // 1.
            int index = FindBuildingID(reference);
            index += direction;
            if (index < 0 || index >= buildings.Length)
            {
                return null;
            }
            return TryGetSelectable(buildings[index].GetFirstSlot());
        }

        private UnityEngine.UI.Selectable TryGetSelectable(HUDControllableElement controllable)
        {
            // Unity's bool conversion also treats a destroyed element as missing.
            if (controllable)
            {
                return controllable.Selectable;
            }
            
            return null;
        }

        /// <summary>
        /// Linear search by Context; the first match wins, and -1 means none.
        /// </summary>
        private int FindBuildingID(string context)
        {
            int index = -1;
            for (int i = 0; i < buildings.Length; i++)
            {
                if (buildings[i].Context == context)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
        #endregion
    }
}
