/*
 * Runs one wound type's admission screen, where the player sorts the wounded patients waiting in a
 * building into denied, undecided and to-operate lists and sees the doctor energy and medicine
 * those choices reserve. OnActivate pulls patients and doctors into pooled elements and energy
 * markers. Every change, whether from controller input or a mouse drag, goes through the SetFor*
 * methods, which write the patient params "ready_for_operation", "operation_amputation" and
 * "operation_priority". RefreshElementPositions then sorts and rebuilds all three lists from those
 * params and redraws the energy and medicine costs. The game is paused while the screen is
 * current, and closing it may require a confirmation popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Base;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Base.Flow.Events;
using static Base.GameData;


namespace FieldHospital
{
    public class HUDAdmissionDecisionSubview : HUDView
    {
        /// <summary>
        /// Picks which injury category this subview instance handles. The physical instance also
        /// takes other categories whose dedicated ward room is missing (see ShouldAcceptType).
        /// </summary>
        private enum WoundType
        {
            physical,
            chemical,
            psychological
        }

        /// <summary>
        /// Localisation keys shown through Lang when CanOperate refuses a move.
        /// </summary>
        private static readonly string NO_ENERGY_ERROR = "HUD_Decision_EnergyLow";
        private static readonly string NO_MEDICINE_ERROR = "HUD_Decision_ResourceLow";

        [SerializeField] private string patientEntryPool;
        [SerializeField] private string energyMarkerPool;
        [SerializeField] private string doctorsEntryPool;
      
        
        [SerializeField] private WoundType type;
        
        [SerializeField] private HUDScrollView toDecide;
        [SerializeField] private HUDScrollView denied;
        [SerializeField] private HUDScrollView toOperate;
        
        [SerializeField] private RectTransform energyCostParent;
        [SerializeField] private TMP_Text medicineCounterPhysical;
        [SerializeField] private TMP_Text medicineCounterChemical;
        [SerializeField] private TMP_Text medicineCounterPsychiatric;
        [SerializeField] private RectTransform doctorsParent;
        
        [SerializeField] private GameObject controlToOperate;
        [SerializeField] private GameObject controlToUndecided;
        [SerializeField] private GameObject controlToDeny;
        [SerializeField] private GameObject controlFromOperateOndecided;
        [SerializeField] private GameObject controlAmputate;
        [SerializeField] private GameObject controlAmputateHold;
        [SerializeField] private GameObject controlPrioritise;
        [SerializeField] private GameObject controlPriorityReset;
        [SerializeField] private GameObject controlCancelAmputation;

        [SerializeField] private TMP_Text operateText; 
        [SerializeField] private TMP_Text amputateHoldText;
        
        [SerializeField] private HUDAdmissionConfirmDecision confirmPopup;

        [SerializeField] private TMP_Text errorText;
        [SerializeField] private CanvasGroup errorTextParent;
        
        /// <summary>
        /// Only the "descending" comparer is used for sorting. It puts higher operation priority
        /// first and, otherwise, the patient who dies soonest first.
        /// </summary>
        private ElementsComparer_TimeTillDeath comparerTimeTillDeathAscending;
        private ElementsComparer_TimeTillDeath comparerTimeTillDeathDescending;

        /// <summary>
        /// Patient elements of the current session, rebuilt on each activation and sorted in place
        /// by RefreshElementPositions. Their order is the top-to-bottom order
        /// FindOperationInsertDraggableElement scans.
        /// </summary>
        private List<HUDAdmissionPatientScrollElement> _patientElements = new List<HUDAdmissionPatientScrollElement>();
        /// <summary>
        /// One marker per point of doctor max energy. Markers are created available first, then
        /// used, and RefreshElementPositions re-marks the tail of the available ones as pending.
        /// </summary>
        private List<HUDAdmissionEnergyResource> _energyMarkers = new List<HUDAdmissionEnergyResource>();
        private List<HUDAdmissionDoctorElement> _doctorElements = new List<HUDAdmissionDoctorElement>();
        
        /// <summary>
        /// List that the selection jumps to after a move empties the list the selection was in.
        /// </summary>
        private HUDScrollView lastNavigationDestination;
        /// <summary>
        /// The input type of the last handled input, used to stop the release of a hold from also
        /// firing the matching tap action.
        /// </summary>
        private string _lastSuccessfulInput;

        /// <summary>
        /// Each builder holds "pending/stock" in a fixed seven-character layout, so the counters
        /// can be rewritten in place without allocating new strings.
        /// </summary>
        private StringBuilder _costBuilderPh = new StringBuilder("999/999", 7);
        private StringBuilder _costBuilderCh = new StringBuilder("999/999", 7);
        private StringBuilder _costBuilderPs = new StringBuilder("999/999", 7);
        
        /// <summary>
        /// Counts down in seconds from 2 after a refused move. Update derives the error label's
        /// fade and shake from it.
        /// </summary>
        private float _errorTimer = 0;

        private HUDBuildingView BuildingView => SubParent as HUDBuildingView;
        private ActorBuilding Building => BuildingView.Building;
        
        /// <summary>
        /// Only the physical instance subscribes to the toggle event. With several subviews under
        /// one parent, this keeps the toggle from being handled more than once.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (type == WoundType.physical)
            {
                Events.UI.Other.OnGovernDecisionHUDToggle += HandleToggle;
            }
        }

        public override void Awake()
        {
            base.Awake();
            comparerTimeTillDeathAscending = new ElementsComparer_TimeTillDeath(true);
            comparerTimeTillDeathDescending = new ElementsComparer_TimeTillDeath(false);
        }

        /// <summary>
        /// Fades and shakes the error label while _errorTimer runs. Unscaled time is used because
        /// the game is paused while this view is current.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (_errorTimer > 0)
            {
                // Alpha stays at 1 while more than one second remains, then fades linearly to 0
                // over the last second.
                float targetAlpha = Mathf.Clamp01(_errorTimer);
                errorTextParent.alpha = targetAlpha;

                // The shake runs during the first half second. shakeTimer falls from 1 to 0, so
                // the amplitude falls from 15 to 0. Doubling it makes the sine argument cover two
                // full cycles. For example, with 1.75 s left, shakeTimer is 0.5, the intensity is
                // 7.5, and sin(2π)=0 gives x=0.
                if (_errorTimer > 1.5f)
                {
                    float shakeTimer = (_errorTimer - 1.5f) / 0.5f;
                    float intensity = 15 * shakeTimer;
                    shakeTimer *= 2;

                    float xPos = Mathf.Sin(shakeTimer * Mathf.PI * 2) * intensity;
                    float yPos = errorTextParent.transform.localPosition.y;
                    errorTextParent.transform.localPosition = new Vector3(xPos, yPos, 0);
                }
                else
                {
                    // Outside the shake window the label snaps back to x=0, keeping its vertical
                    // position.
                    float yPos = errorTextParent.transform.localPosition.y;
                    errorTextParent.transform.localPosition = new Vector3(0, yPos, 0);
                }

                _errorTimer -= Time.unscaledDeltaTime;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (type == WoundType.physical)
            {
                Events.UI.Other.OnGovernDecisionHUDToggle -= HandleToggle;
            }
        }

        /// <summary>
        /// When the parent view is not the current view, selects the player's "admission_tent"
        /// building if one exists. Otherwise the event closes the parent view.
        /// </summary>
        private void HandleToggle()
        {
            bool wasActive = HUDView.Current != subParent;
            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
            if (wasActive)
            {
                ActorBuilding admissionTent = player.Actors.FindBuilding("admission_tent");
                if (admissionTent)
                {
                    player.Selection.Select(admissionTent);
                }
            }
            else
            {
                subParent.Deactivate();
            }
        }

        /// <summary>
        /// Builds the session. Medicine counters for categories this instance doesn't accept are
        /// hidden. Patient elements are made, doctors are tallied into energy markers, stock
        /// counters are written, and the lists are laid out.
        /// </summary>
        protected override void OnActivate()
        {
            medicineCounterPhysical.transform.parent.gameObject.SetActive(ShouldAcceptType("physical"));
            medicineCounterChemical.transform.parent.gameObject.SetActive(ShouldAcceptType("chemical"));
            medicineCounterPsychiatric.transform.parent.gameObject.SetActive(ShouldAcceptType("psychological"));

            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
            
            // patients
            foreach (ActorHuman wounded in player.WoundedActors.Container)
            {
                // A patient is only listed if it is inside this building, idle, has a healable
                // injury, and that injury's category is accepted here.
                if (wounded.ActorContaining != Building) continue;
                if (!wounded.IsIdle) continue;
                ActorStateInjury firstHealableState = wounded.GetFirstHealableState();
                if (firstHealableState == null) continue;
                if (!ShouldAcceptType(Injuries[firstHealableState.StateID].type)) continue;

                HUDAdmissionPatientScrollElement element = ObjectPool.GetFromPool(patientEntryPool).GetComponent<HUDAdmissionPatientScrollElement>();
                element.AssignActor(wounded);
                element.Activate();
                _patientElements.Add(element);
            }

            // doctors
            List<ActorHuman> doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // The list comes from a generic pool and is given back once the doctors have been
            // read, so it must not be kept past this method.
            player.Actors.GetAllActorsWithJob("doctor", ref doctors);
            int maxEnergy = 0;
            int availableEnergy = 0;
            foreach (ActorHuman doctor in doctors)
            {
                // Max energy counts for every accepted doctor. Energy is only counted as available
                // for doctors currently inside a "hospital_surgical_ward" building.
                ActorBuilding currentSpace = doctor.ActorContaining as ActorBuilding;
                bool managesOperations = currentSpace != null && currentSpace.IsType("hospital_surgical_ward");
                // Doctors without a chemical or psychological specialisation count as physical.
                var specialization = doctor.JobNoTier switch { "doctor_spec_chemical" => "chemical", "doctor_spec_psychological" => "psychological", _ => "physical" };
                if (!ShouldAcceptType(specialization)) continue;

                int m = doctor.EnergyMax / Actor.STAT_RESOLUTION;
                maxEnergy += m;
                
                if (managesOperations)
                {
                    int energy = doctor.Energy / Actor.STAT_RESOLUTION;
                    // A doctor already operating has the running injury's energy cost subtracted.
                    // For example, 4 energy minus a cost of 2 leaves 2 available.
                    if (doctor.CurrentBehaviour is AIBehaviourOperate operateBehaviour)
                    {
                        energy -= operateBehaviour.Injury.EnergyCost;
                    }

                    availableEnergy += energy;
                }

                HUDAdmissionDoctorElement doctorElement = ObjectPool.GetFromPool(doctorsEntryPool).GetComponent<HUDAdmissionDoctorElement>();
                doctorElement.transform.SetParent(doctorsParent);
                doctorElement.AssignDoctor(doctor);
                _doctorElements.Add(doctorElement);
            }
            ObjectPool.ReturnToGenericPool(doctors);
            
            // With maxEnergy 10 and availableEnergy 2, markers 0–1 are available and markers 2–9
            // are used. RefreshElementPositions later only touches the available ones.
            for (int i = 0; i < maxEnergy; i++)
            {
                HUDAdmissionEnergyResource marker = ObjectPool.GetFromPool(energyMarkerPool).GetComponent<HUDAdmissionEnergyResource>();
                marker.transform.SetParent(energyCostParent);
                if (i < availableEnergy)
                {
                    marker.SetAvailable();
                }
                else
                {
                    marker.SetUsed();
                }
                _energyMarkers.Add(marker);
            }
            
            // The part before the slash is reset to 0 pending, and the player's current stock is
            // written after it. RefreshElementPositions later rewrites only the pending part.
            TextUtility.FillIntToStringBuilder(_costBuilderPh, 0, 0, 2);
            TextUtility.FillIntToStringBuilder(_costBuilderPh, (int)player.Resources["physical_medicine"], 4, 6);
            medicineCounterPhysical.SetText(_costBuilderPh);
            
            TextUtility.FillIntToStringBuilder(_costBuilderCh, 0, 0, 2);
            TextUtility.FillIntToStringBuilder(_costBuilderCh, (int)player.Resources["chemical_medicine"], 4, 6);
            medicineCounterChemical.SetText(_costBuilderCh);
            
            TextUtility.FillIntToStringBuilder(_costBuilderPs, 0, 0, 2);
            TextUtility.FillIntToStringBuilder(_costBuilderPs, (int)player.Resources["psychological_medicine"], 4, 6);
            medicineCounterPsychiatric.SetText(_costBuilderPs);
            
            RefreshElementPositions();
        }
        
        protected override void PostActivate()
        {
            base.PostActivate();
            RefreshControlHelpers();
            // Control helpers need the selection set up by activation, so they are refreshed here
            // rather than in OnActivate.
            Events.UI.Other.OnPostGovernDecisionHUDToggle.Invoke(true);
        }

        /// <summary>
        /// Markers and doctor elements go back to their pools. Patient elements are only dropped
        /// from the list.
        /// </summary>
        protected override void OnDeactivate()
        {
            _patientElements.Clear();
            foreach (HUDAdmissionEnergyResource marker in _energyMarkers)
            {
                ObjectPool.ReturnToPool(marker);
            }
            _energyMarkers.Clear();
            foreach (HUDAdmissionDoctorElement doctorElement in _doctorElements)
            {
                ObjectPool.ReturnToPool(doctorElement);
            }
            _doctorElements.Clear();
        }
        
        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            
            // Raises the fate-decided event for "admission" each time the view closes, then resets
            // the error label so it doesn't show on the next opening.
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");
            Events.UI.Other.OnPostGovernDecisionHUDToggle.Invoke(false);
            
            _errorTimer = 0;
            errorTextParent.alpha = 0;
            float yPos = errorTextParent.transform.localPosition.y;
            errorTextParent.transform.localPosition = new Vector3(0, yPos, 0);
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            // Pausing on becoming current and unpausing on stopping keeps the pause paired with
            // focus.
            GameSpeedManager.Pause(GameSpeedManager.PauseType.Tutorial);
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.Tutorial);
        }
        
        /// <summary>
        /// The physical subview is always offered. The chemical and psychological ones are only
        /// offered while the player has no building room of the matching ward type.
        /// </summary>
        protected override bool AmIAvailableAsSubview =>
            type == WoundType.physical
            || type == WoundType.chemical && (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuildingRoom("hospital_chemical_ward") == null
            || type == WoundType.psychological && (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuildingRoom("hospital_psychological_ward") == null;

        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// currentControl may be a whole scroll view, in which case that view's current element is
        /// used. It may also be a single element, in which case its parent view is used. Returns
        /// false, with null outputs, when nothing is focused or no actor element is found.
        /// </summary>
        private bool GetCurrentSelection(out HUDScrollView container, out ActorHuman actor)
        {
            if (currentControl == null)
            {
                container = null;
                actor = null;
                return false;
            }

            container = currentControl as HUDScrollView;
            HUDScrollElementActor element = currentControl.ScrollElement as HUDScrollElementActor;
            if (container != null)
            {
                element = container.Current as HUDScrollElementActor;
            }
            else if (element != null)
            {
                container = element.ParentScrollView;
            }

            if (element == null)
            {
                actor = null;
                return false;
            }

            actor = element.Human;
            return true;
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            return false;
        }
        
        public override void OnNavigate(InputAction.CallbackContext context)
        {
            base.OnNavigate(context);
            
            RefreshControlHelpers();
        }

        /// <summary>
        /// Hold actions act when performed, and tap actions act on release (canceled). A handled
        /// input refreshes the lists and records its type. Unmatched inputs return false, and
        /// inputs with no selection fall through to the base class.
        /// </summary>
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (!GetCurrentSelection(out var container, out var actor))
            {
                return base.TryInvokeInput(type, context);
            }
            
            // The top patient of the focused list holds the highest priority, because
            // RefreshElementPositions numbers the list downward from 990. Adding 1 to it below
            // moves a patient above everyone else in the list.
            int priority = (int)(container.First as HUDScrollElementActor).Human.GetParam("operation_priority");
            
            bool success = false;
            if (context.performed)
            {
                // Holding the action on an undecided patient marks them for amputation. Holding
                // OtherInput2 in the operate list resets their priority to 0, which sorts them
                // after every prioritised patient.
                if (type == INPT_Action_Hold && container == toDecide)
                {
                    SetForAmputation(actor);
                    success = true;
                }
                else if (type == INPT_OtherInput2_Hold && container == toOperate)
                {
                    SetPriority(actor, 0);
                    success = true;
                }
            }
            else if (context.canceled)
            {
                if (type == INPT_Action)
                {
                    // When this release ends a hold that was just handled, it is swallowed so the
                    // patient isn't moved twice. success stays true either way.
                    if (_lastSuccessfulInput != INPT_Action_Hold)
                    {
                        // A tap cycles patients forward: denied goes to undecided, undecided goes
                        // to operate, and operate goes to amputation.
                        if (container == denied) SetForUndecided(actor);
                        else if (container == toDecide) SetForOperation(actor);
                        else if (container == toOperate) SetForAmputation(actor);
                    }
                    success = true;
                }
                else if (type == INPT_OtherInput1)
                {
                    // OtherInput1 steps backwards. In the operate list it first cancels an
                    // amputation back to a plain operation, and only then returns the patient to
                    // undecided.
                    if (container == toDecide) SetForDenial(actor);
                    else if (container == toOperate)
                    {
                        if (actor.GetParam("operation_amputation") > 0) SetForOperation(actor);
                        else SetForUndecided(actor);
                    }
                    success = true;
                }
                else if (type == INPT_OtherInput2 && container == toOperate)
                {
                    if (_lastSuccessfulInput != INPT_OtherInput2_Hold)
                    {
                        SetPriority(actor, priority + 1);
                    }
                    success = true;
                }
            }

            if (success)
            {
                RefreshElementPositions();
                _lastSuccessfulInput = type;
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Patients already set for operation are switched to amputation without a resource check,
        /// since their costs are already reserved. Undecided patients must pass CanOperate, which
        /// shows the error if it fails.
        /// </summary>
        private void SetForAmputation(ActorHuman actor)
        {
            ActorHuman doctor = MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(actor);
            if (actor.GetParam("ready_for_operation") < 1 && !CanOperate(actor, doctor, true, true)) return;
            actor.SetParamModifier("ready_for_operation", 1);
            actor.SetParamModifier("operation_amputation", 1);
            lastNavigationDestination = toOperate;
        }

        /// <summary>
        /// Fails silently, apart from the error label, when CanOperate refuses. The patient's
        /// params are then left as they were.
        /// </summary>
        private void SetForOperation(ActorHuman actor)
        {
            ActorHuman doctor = MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(actor);
            if (!CanOperate(actor, doctor, false, true)) return;
            actor.SetParamModifier("ready_for_operation", 1);
            actor.SetParamModifier("operation_amputation", 0);
            lastNavigationDestination = toOperate;
        }

        /// <summary>
        /// ready_for_operation 0 means undecided, 1 means operate and -1 means denied.
        /// RefreshElementPositions places patients in lists from this value alone.
        /// </summary>
        private void SetForUndecided(ActorHuman actor)
        {
            SetPriority(actor, 0);
            actor.SetParamModifier("ready_for_operation", 0);
            actor.SetParamModifier("operation_amputation", 0);
            lastNavigationDestination = toDecide;
        }

        private void SetForDenial(ActorHuman actor)
        {
            SetPriority(actor, 0);
            actor.SetParamModifier("ready_for_operation", -1);
            actor.SetParamModifier("operation_amputation", 0);
            lastNavigationDestination = denied;
        }

        private void SetPriority(ActorHuman actor, int priority)
        {
            actor.SetParamModifier("operation_priority", priority);
        }

        private void ToggleAllControlHelpersOff()
        {
            controlToOperate.SetActive(false);
            controlToUndecided.SetActive(false);
            controlToDeny.SetActive(false);
            controlFromOperateOndecided.SetActive(false);
            controlAmputate.SetActive(false);
            controlAmputateHold.SetActive(false);
            controlPrioritise.SetActive(false);
            controlPriorityReset.SetActive(false);
            controlCancelAmputation.SetActive(false);
        }

        /// <summary>
        /// Hides every control hint, then shows only those that fit the focused list. Operate and
        /// amputate hints turn red when CanOperate would refuse, so the player sees the refusal
        /// before trying.
        /// </summary>
        private void RefreshControlHelpers()
        {
            ToggleAllControlHelpersOff();
            if (!GetCurrentSelection(out var container, out var actor)) return;

            if (container == denied)
            {
                controlToUndecided.SetActive(true);
            }
            else if (container == toDecide)
            {
                ActorHuman assignedDoctor = MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(actor);
                controlToOperate.SetActive(true);
                controlAmputateHold.SetActive(true);
                controlToDeny.SetActive(true);
                operateText.color = CanOperate(actor, assignedDoctor, false) ? Color.white : Color.red;
                amputateHoldText.color = CanOperate(actor, assignedDoctor, true) ? Color.white : Color.red;
            }
            else
            {
                // In the operate list, an amputating patient offers cancel-amputation, and a plain
                // operation offers amputate and back-to-undecided. Priority reset only shows when
                // a priority is set.
                if (actor.GetParam("operation_amputation") > 0)
                {
                    controlCancelAmputation.SetActive(true);
                }
                else
                {
                    controlAmputate.SetActive(true);
                    controlFromOperateOndecided.SetActive(true);
                }
                
                controlPrioritise.SetActive(true);
                controlPriorityReset.SetActive(actor.GetParam("operation_priority") > 0);
            }
        }
        
        /// <summary>
        /// Rebuilds all three lists from the patient params. It also renumbers operation
        /// priorities, links navigation between the lists, restores the focus, and recomputes the
        /// reserved energy and medicine.
        /// </summary>
        private void RefreshElementPositions()
        {
            int toSelect = 0;
            if (GetCurrentSelection(out var container, out var actor))
            {
                // Focus is restored one slot up, clamped at 0, because the focused patient has
                // usually just left this list.
                toSelect = container.SelectionID - 1;
                if (toSelect < 0) toSelect = 0;
            }
            
            toDecide.ClearContents();
            denied.ClearContents();
            toOperate.ClearContents();
            
            // Sorting the whole pool once gives each list its order, since elements are appended
            // in sorted order.
            _patientElements.Sort(comparerTimeTillDeathDescending);

            int order = 1000;
            foreach (HUDAdmissionPatientScrollElement patientElement in _patientElements)
            {
                ActorHuman actorHuman = patientElement.Human;

                patientElement.Refresh();
                
                if (actorHuman.GetParam("ready_for_operation") > 0)
                {
                    // Priorities are rewritten as 990, 980, 970… in list order. The gaps of 10 let
                    // a drop place a patient between two neighbours with +5, and let a tap jump to
                    // the top with +1.
                    SetPriority(actorHuman, order -= 10);
                    toOperate.AddElement(patientElement);
                }
                else if (actorHuman.GetParam("ready_for_operation") < 0)
                {
                    denied.AddElement(patientElement);
                }
                else
                {
                    toDecide.AddElement(patientElement);
                }
            }

            // Each list is linked to its neighbours, skipping empty lists so navigation doesn't
            // land on one.
            denied.ModifyNeighbors(null, toDecide.ElementsCount > 0 ? toDecide.Selectable : toOperate.ElementsCount > 0 ? toOperate.Selectable : null, null, null);
            toDecide.ModifyNeighbors(denied.ElementsCount > 0 ? denied.Selectable : null, toOperate.ElementsCount > 0 ? toOperate.Selectable : null, null, null);
            toOperate.ModifyNeighbors(toDecide.ElementsCount > 0 ? toDecide.Selectable : denied.ElementsCount > 0 ? denied.Selectable : null, null, null, null);
            
            toDecide.RefreshNavigation();
            denied.RefreshNavigation();
            toOperate.RefreshNavigation();

            // If the previous list still has patients, focus stays in it. Otherwise focus moves to
            // the first patient of the list the last move sent someone to.
            if (container && container.ElementsCount > 0)
            {
                container.ForceSelectedElement(toSelect);
            }
            else if (lastNavigationDestination)
            {
                lastNavigationDestination.ForceSelectedElement(0);
            }

            // Counts markers that are available or pending, then marks the last usedEnergy of them
            // as pending. For example, with 6 free and 2 reserved, markers 4–5 become pending. If
            // more is reserved than is free, all of them become pending.
            int energyMax = CountAvailableEnergy(true);
            int usedEnergy = CalculatePendingOperationsEnergy();
            for (int i = 0; i < energyMax; i++)
            {
                if (i >= energyMax - usedEnergy)
                {
                    _energyMarkers[i].SetPending();
                }
                else
                {
                    _energyMarkers[i].SetAvailable();
                }
            }

            TextUtility.FillIntToStringBuilder(_costBuilderPh, CalculatePendingOperationsCost("physical"), 0, 2);
            medicineCounterPhysical.SetText(_costBuilderPh);
            
            TextUtility.FillIntToStringBuilder(_costBuilderCh, CalculatePendingOperationsCost("chemical"), 0, 2);
            medicineCounterChemical.SetText(_costBuilderCh);
            
            TextUtility.FillIntToStringBuilder(_costBuilderPs, CalculatePendingOperationsCost("psychological"), 0, 2);
            medicineCounterPsychiatric.SetText(_costBuilderPs);

            RefreshControlHelpers();
        }

        /// <summary>
        /// Without alsoPending this counts only unreserved energy, which is what CanOperate checks
        /// against.
        /// </summary>
        private int CountAvailableEnergy(bool alsoPending = false)
        {
            int available = 0;
            for (int i = 0; i < _energyMarkers.Count; i++)
            {
                if (_energyMarkers[i].IsAvailable || (alsoPending && _energyMarkers[i].IsPending))
                    available++;
            }
            return available;
        }
        
        /// <summary>
        /// Sums the energy cost of the first healable injury of every patient in the operate list.
        /// </summary>
        private int CalculatePendingOperationsEnergy()
        {
            int used = 0;
            foreach (HUDScrollElement element in toOperate.Elements)
            {
                int cost = (element as HUDAdmissionPatientScrollElement).Human.GetFirstHealableState().EnergyCost;
                used += cost;
            }
            return used;
        }

        /// <summary>
        /// Sums the medicine cost, as worked out with each patient's assigned doctor, of
        /// operate-list patients whose injury belongs to the given category.
        /// </summary>
        private int CalculatePendingOperationsCost(string type)
        {
            int used = 0;
            foreach (HUDScrollElement element in toOperate.Elements)
            {
                ActorHuman human = (element as HUDAdmissionPatientScrollElement).Human;
                if (Injuries[human.GetFirstHealableState().StateID].type != type) continue;
                ActorHuman doctor = MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(human);
                used += AIBehaviourOperate.CalculateCostToHeal(human, doctor);
            }
            return used;
        }

        /// <summary>
        /// A category is accepted when it matches this instance, or when the player lacks the ward
        /// room for it. For example, the physical instance also lists chemical patients while no
        /// "hospital_chemical_ward" room exists.
        /// </summary>
        private bool ShouldAcceptType(string type)
        {
            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
            if (type == "chemical")
            {
                if (this.type == WoundType.chemical) return true;
                return player.Actors.FindBuildingRoom("hospital_chemical_ward") == null;
            }
            if (type == "psychological")
            {
                if (this.type == WoundType.psychological) return true;
                return player.Actors.FindBuildingRoom("hospital_psychological_ward") == null;
            }
            if (this.type == WoundType.physical) return true;

            return player.Actors.FindBuildingRoom("hospital_surgical_ward") == null;
        }
        
        /// <summary>
        /// Checks medicine before energy, so the medicine error is shown when both are short. Stock
        /// minus what is already reserved must cover the cost. For example, stock 10, pending 6 and
        /// cost 5 gives 4 &lt; 5, which is refused.
        /// </summary>
        private bool CanOperate(ActorHuman actor, ActorHuman doctor, bool amputation, bool showError = false)
        {
            int cost = AIBehaviourOperate.CalculateCostToHeal(actor, doctor);
            ActorStateInjury injury = actor.GetFirstHealableState();
            int alreadyPendingUsage = CalculatePendingOperationsCost(Injuries[injury.StateID].type);
            string medicine = AIBehaviourOperate.GetMedicineForHealing(injury.StateID);

            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
            string error = null;
            if (player.Resources[medicine] - alreadyPendingUsage < cost)
            {
                error = NO_MEDICINE_ERROR;
            }
            else if (CountAvailableEnergy() < injury.EnergyCost)
            {
                error = NO_ENERGY_ERROR;
            }

            if (error == null) return true;
            
            if (showError)
            {
                errorText.SetText(Lang[error], true);
                // A timer of 2 starts the shake-and-fade sequence in Update. The layout is rebuilt
                // at once so the label is sized to the new text before it shows.
                _errorTimer = 2;
                LayoutRebuilder.ForceRebuildLayoutImmediate(errorTextParent.transform as RectTransform);
            }

            return false;
        }

        /// <summary>
        /// All lists and patient elements stop being interactable while a drag runs.
        /// OnDraggableDrop turns them back on.
        /// </summary>
        public override void OnDraggableStart(HUDDraggable draggable)
        {
            base.OnDraggableStart(draggable);
            
            denied.Selectable.interactable = false;
            toDecide.Selectable.interactable = false;
            toOperate.Selectable.interactable = false;
            foreach (HUDAdmissionPatientScrollElement element in _patientElements)
            {
                element.Selectable.interactable = false;
            }
        }

        /// <summary>
        /// While a patient from the operate list is dragged inside the widened operate area, its
        /// sibling position follows the pointer to preview where the drop will put it.
        /// </summary>
        public override void OnDraggableUpdate(HUDDraggable draggable)
        {
            base.OnDraggableUpdate(draggable);
            
            HUDAdmissionPatientScrollElement patientElement = draggable.ScrollElement as HUDAdmissionPatientScrollElement;
            if (patientElement == null) return;
            if (patientElement.ParentScrollView != toOperate) return;

            Vector2 mousePos = Mouse.current.position.ReadValue();
            if (!GetToOperateRect().Contains(mousePos)) return;

            var elementIndex = patientElement.transform.GetSiblingIndex();
            HUDAdmissionPatientScrollElement toInsert = FindOperationInsertDraggableElement(draggable);
            if (toInsert == null)
            {
                // With no patient below the pointer, the dragged element is moved to the end of
                // the list.
                if (elementIndex == patientElement.transform.childCount - 1) return;
                patientElement.transform.SetAsLastSibling();
                return;
            }

            var newIndex = toInsert.transform.GetSiblingIndex();
            // The sibling index is left alone when the element already sits directly above the
            // insert target.
            if (elementIndex == newIndex - 1) return;
            patientElement.transform.SetSiblingIndex(newIndex);
        }
        
        public override void OnDraggableDrop(HUDDraggable draggable)
        {
            base.OnDraggableDrop(draggable);
            
            denied.Selectable.interactable = true;
            toDecide.Selectable.interactable = true;
            toOperate.Selectable.interactable = true;
            foreach (HUDAdmissionPatientScrollElement element in _patientElements)
            {
                element.Selectable.interactable = true;
            }
            
            HUDAdmissionPatientScrollElement patientElement = draggable.ScrollElement as HUDAdmissionPatientScrollElement;

            Vector2 mousePos = Mouse.current.position.ReadValue();
            bool changeInAssignment = false;
            bool changeInPriority = false;
            // The amputate area is checked before the operate area. A drop outside all four areas
            // changes nothing, apart from making the elements interactable again.
            if (GetToAmputateRect().Contains(mousePos))
            {
                SetForAmputation(patientElement.Human);
                changeInAssignment = true;
                changeInPriority = true;
            }
            else if (GetToOperateRect().Contains(mousePos))
            {
                SetForOperation(patientElement.Human);
                changeInAssignment = true;
                changeInPriority = true;
            }
            else if (GetToDecideRect().Contains(mousePos))
            {
                SetForUndecided(patientElement.Human);
                changeInAssignment = true;
            }
            else if (GetDenyRect().Contains(mousePos))
            {
                SetForDenial(patientElement.Human);
                changeInAssignment = true;
            }

            // priority refresh
            if (changeInPriority)
            {
                // A drop into the operate list takes the insert target's priority plus 5, sorting
                // just above it. For example, it gets 975 when the target has 970 and the one
                // above has 980. With no patient below the pointer it takes 0, which sorts last.
                HUDAdmissionPatientScrollElement toInsert = FindOperationInsertDraggableElement(draggable);
                if (toInsert == null)
                {
                    SetPriority(patientElement.Human, 0);
                }
                else
                {
                    SetPriority(patientElement.Human, (int)toInsert.Human.GetParam("operation_priority") + 5);
                }
            }

            // refresh indications
            if (changeInAssignment)
            {
                RefreshElementPositions();
            }
        }
        
        /// <summary>
        /// The list's world rect is widened by 100 above and 100 below, so drops near its edges
        /// still count.
        /// </summary>
        private Rect GetToOperateRect()
        {
            Rect rect = (toOperate.transform as RectTransform).GetWorldRect();
            rect.y -= 100;
            rect.height += 200;
            return rect;
        }

        /// <summary>
        /// The amputation drop area is the same size as the operate area, shifted right by one
        /// width.
        /// </summary>
        private Rect GetToAmputateRect()
        {
            Rect rect = GetToOperateRect();
            rect.x += rect.width;
            return rect;
        }
        
        private Rect GetToDecideRect()
        {
            return (toDecide.transform as RectTransform).GetWorldRect();
        }
        
        private Rect GetDenyRect()
        {
            return (denied.transform as RectTransform).GetWorldRect();
        }

        /// <summary>
        /// Walks the patients in sorted, top-first order and returns the first other operate-list
        /// patient whose y is below the pointer. That patient is the one the dragged patient should
        /// go above. Returns null when none is below.
        /// </summary>
        private HUDAdmissionPatientScrollElement FindOperationInsertDraggableElement(HUDDraggable draggable)
        {
            Vector2 mousePos = Mouse.current.position.ReadValue();
            HUDAdmissionPatientScrollElement draggedPatient = draggable.ScrollElement as HUDAdmissionPatientScrollElement;
            HUDAdmissionPatientScrollElement toInsert = null;
            foreach (HUDAdmissionPatientScrollElement patientElement in _patientElements)
            {
                if (patientElement == draggedPatient) continue;
                if (patientElement.ParentScrollView != toOperate) continue;
                if (patientElement.transform.position.y >= mousePos.y) continue;
                toInsert = patientElement;
                break;
            }
            return toInsert;
        }

        /// <summary>
        /// Closing asks for confirmation only when at least one patient is denied or set for
        /// operation.
        /// </summary>
        protected override bool NeedsConfirmation()
        {
            return denied.ElementsCount > 0 || toOperate.ElementsCount > 0;
        }

        protected override void QueryConfirmation(Action confirmedHandle)
        {
            // The close handler only runs when the player confirms. A refusal leaves the view
            // open.
            confirmPopup.ShowPrompt(b => { if (b) confirmedHandle?.Invoke(); });
        }

        public void OnCallback(string marker)
        {
            
        }
        
        /// <summary>
        /// Compares by operation priority when either patient has one above 0, with higher values
        /// first unless ascending is set. Only when both are at 0 or below does it use the
        /// subclass's ShouldBeBefore.
        /// </summary>
        private abstract class ElementsComparerBase : IComparer<HUDAdmissionPatientScrollElement>
        {
            protected bool ascending;

            public ElementsComparerBase(bool ascending)
            {
                this.ascending = ascending;
            }
            
            public int Compare(HUDAdmissionPatientScrollElement x, HUDAdmissionPatientScrollElement y)
            {
                ActorHuman humanX = x.Human;
                ActorHuman humanY = y.Human;

                int pX = (int) humanX.GetParam("operation_priority");
                int pY = (int) humanY.GetParam("operation_priority");
                // If only one of the two has a priority, the other's 0 puts the prioritised
                // patient first in descending order.
                if (pX > 0 || pY > 0)
                {
                    if (pX == pY)
                        return 0;
                    // This reads as (pX > pY) != ascending. With ascending false, a higher
                    // priority returns -1 and so comes first.
                    if (pX > pY != ascending)
                        return -1;
                    return 1;
                }
                
                // When neither patient should come before the other, as with equal times, they
                // compare as equal.
                if (ShouldBeBefore(humanX, humanY) == ShouldBeBefore(humanY, humanX))
                    return 0;
                
                if (ShouldBeBefore(humanX, humanY) != ascending)
                    return -1;
                
                return 1;
            }

            protected abstract bool ShouldBeBefore(ActorHuman humanX, ActorHuman humanY);
        }
        
        private class ElementsComparer_TimeTillDeath : HUDAdmissionDecisionSubview.ElementsComparerBase
        {
            public ElementsComparer_TimeTillDeath(bool ascending) : base(ascending)
            {
            }

            /// <summary>
            /// The patient whose first healable injury is estimated to kill sooner comes first. The
            /// descending comparer puts the most urgent patient at the top.
            /// </summary>
            protected override bool ShouldBeBefore(ActorHuman humanX, ActorHuman humanY)
            {
                ActorStateInjury stateX = humanX.GetFirstHealableState();
                ActorStateInjury stateY = humanY.GetFirstHealableState();
                return stateX.EstimateTimeTillDeath() < stateY.EstimateTimeTillDeath();
            }
        }
    }
}
