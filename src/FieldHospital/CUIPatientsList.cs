/*
 * Builds the field-hospital patient list: it collects wounded actors that have a negative state or
 * are in rehab, sorts them by urgency and shows one pooled row per patient, plus a detail panel
 * for the selected row. Selecting a row sets `_selectedElement`. From then on, `Update` drives
 * that row's progress bar, refills the details whenever its state changes, and eases the
 * information scrollbar under gamepad scrolling. `EvaluateStateType` maps a patient to a
 * `PatientCategory` from where it is held or carried. Both the detail panel and `WoundedComparer`
 * use that category. An emergency-measures subview can be opened over the list, and while it is
 * open it captures input and navigation.
 */
using Base;
using Base.Core;
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIPatientsList : HUDView
    {
        /// <summary>
        /// Rate factor for the gamepad-driven easing of `informationScrollbar` in `Update`, not for
        /// `actorProgress`; at 60 fps each frame covers about 8/60 ≈ 0.13 of the remaining
        /// distance.
        /// </summary>
        const float PROGRESS_ADVANCE_SPEED = 8;

        /// <summary>
        /// Pool key passed to `ObjectPool.GetFromPool` for every patient row created in
        /// `RefreshContents`.
        /// </summary>
        [SerializeField]
        private string patientElementPool;
        [SerializeField]
        private HUDScrollView scrollView;
        [SerializeField]
        private TMP_Text recordsCount;
        [SerializeField]
        private TMP_Text actorName;
        [SerializeField]
        private Image actorFace;
        [SerializeField]
        private Image actorFrame;
        [SerializeField]
        private TMP_Text actorJob;
        [SerializeField]
        private TMP_Text actorAdditionalInfo;
        [SerializeField]
        private TMP_Text actorState;
        [SerializeField]
        private Slider actorProgress;
        [SerializeField]
        private TMP_Text progressTime;
        [SerializeField]
        private TMP_Text description_1;
        [SerializeField]
        private GameObject emergencyDispatchButton;
        [SerializeField]
        private HUDEmergencyMeasureView emergencyView;
        [SerializeField]
        private DataMarker energyMarks;
        [SerializeField]
        private DataMarker chanceMarks;
        [SerializeField]
        private Scrollbar informationScrollbar;
        [SerializeField]
        private RectTransform recordsCounterRect;


        /// <summary>
        /// Row whose patient fills the detail panel. It is reset to null on every
        /// `RefreshContents`, so `Update` does no detail work until a row is selected again.
        /// </summary>
        private CUIPatientScrollElement _selectedElement;

        private WoundedComparer _woundedComparer = new WoundedComparer();

        /// <summary>
        /// Assigned in `RefreshContents`; `OnActivate` and `EmergencyMeasureAvailable` read its
        /// metadata, so a refresh must have run before either is used.
        /// </summary>
        private PlayerHuman player;
        /// <summary>
        /// `currentScrollValue` is the target that `informationScrollbar` eases toward; `scrollDir`
        /// holds the last vertical `Scroll2` input and is reset to 0 when that input is released.
        /// </summary>
        private float currentScrollValue, scrollDir;

        protected override bool ShouldActivateDefaultSubview => false;

        /// <summary>
        /// Emergency measures count as available only when this metadata entry is exactly 1; it
        /// gates both the emergency view and its dispatch button.
        /// </summary>
        private bool EmergencyMeasureAvailable => player.Metadata["RHB_U9"] == 1;

        /// <summary>
        /// Reused buffer for the record count, refilled in place on each refresh instead of
        /// building a new string.
        /// </summary>
        private StringBuilder _builder = new StringBuilder("909", 3);

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Resets the detail panel to its empty, nothing-selected look. `RefreshContents` then
        /// assigns `player`, which the dispatch-button line at the end needs.
        /// </summary>
        protected override void OnActivate()
        {
            actorName.SetText("", true);
            actorFace.sprite = null;
            actorFace.gameObject.SetActive(false);
            actorFrame.gameObject.SetActive(false);
            actorJob.SetText("", true);
            actorAdditionalInfo.SetText("", true);

            actorState.SetText("", true);

            description_1.gameObject.SetActive(false);

            energyMarks.container.SetActive(false);
            chanceMarks.container.SetActive(false);

            recordsCount.SetText("0", true);
            actorProgress.gameObject.SetActive(false);
            progressTime.gameObject.SetActive(false);


            RefreshContents();

            emergencyDispatchButton.SetActive(player.Metadata["RHB_U9"] == 1);
        }
        protected override void PostActivate()
        {
            base.PostActivate();

            // Subscribed after activation and removed in `PostDeactivate`, so emergency events
            // only close the view while the list is shown.
            Events.Gameplay.Emergency.OnEmergencyMeasures += OnEmergencyMeasure;
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();

            Events.Gameplay.Emergency.OnEmergencyMeasures -= OnEmergencyMeasure;
        }

        /// <summary>
        /// Rebuilds every row from scratch: clears the scroll view, drops the selection, gathers
        /// wounded actors into a pooled list, sorts them, adds a row for each qualifying one, then
        /// updates navigation and the counter.
        /// </summary>
        public void RefreshContents()
        {
            scrollView.ClearContents(true);

            _selectedElement = null;

            // Temporary list taken from the generic pool and handed back at the end of the method
            // once the rows are built.
            var allActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            player.Actors.GetAllActorsWithJob(IDs.NAME_WOUNDED, ref allActors);
            // Ascending sort, so the lowest `WoundedComparer` priority comes first, which puts
            // pending emergency operations at the top.
            allActors.Sort(_woundedComparer);

            var counter = 0;
            foreach (var item in allActors)
            {
                // Only patients with a negative state or a `rehab` state get a row, and only they
                // are counted in `recordsCount`.
                if (item.HasNegativeStates() || item.HasState("rehab"))
                {
                    CUIPatientScrollElement element = ObjectPool.GetFromPool(patientElementPool).GetComponent<CUIPatientScrollElement>();
                    element.AssignActor(item);
                    scrollView.AddElement(element);
                    element.InitializeHUDParent(this);

                    counter++;
                }
            }

            // Navigation links are rebuilt once, after all rows exist, so gamepad movement follows
            // the sorted order.
            scrollView.RefreshNavigation();

            TextUtility.FillIntToStringBuilder(_builder, counter);
            recordsCount.SetText(_builder);
            // Forces the layout to rebuild immediately, so the counter's rect resizes to the new
            // digit count in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(recordsCounterRect);
            ObjectPool.ReturnToGenericPool(allActors);
        }

        /// <summary>
        /// Releases the rows and closes the emergency view if it is open, so it does not stay up
        /// when the list is shown again.
        /// </summary>
        protected override void OnDeactivate() 
        {
            scrollView.ClearContents(true);

            if (emergencyView.isActiveAndEnabled)
            {
                emergencyView.Deactivate();
            }
        }

        protected override void OnRefresh() 
        {
            RefreshContents();
        }

        protected override void Update()
        {
            base.Update();

            // All per-frame work depends on a selected row; with no selection the detail panel
            // stays as `OnActivate` left it.
            if (_selectedElement)
            {
                _selectedElement.ProcessProgressBar(actorProgress, progressTime);
                // When the patient's state changes, the whole detail panel is refilled so the
                // state text and markers match it.
                if (_selectedElement.StateChanged)
                {
                    FillElementData();
                }

                if (PlayerAgentBase.GamepadInUse)
                {
                    // Under gamepad, `CheckInformationScroll` moves the target from `scrollDir`.
                    // The bar then eases toward it using unscaled time, so it keeps moving when
                    // game time is slowed or paused.
                    PatientInspect.CheckInformationScroll(ref currentScrollValue, scrollDir, informationScrollbar);

                    if (currentScrollValue != informationScrollbar.value)
                    {
                        informationScrollbar.value = Mathf.Lerp(informationScrollbar.value, currentScrollValue, CUIPatientsList.PROGRESS_ADVANCE_SPEED * Time.unscaledDeltaTime);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selection marker from the previous row to the new one and fills the detail
        /// panel for it.
        /// </summary>
        public void OnSelectListElement(CUIPatientScrollElement element)
        {
            if (_selectedElement != null)
            {
                _selectedElement.ToggleSelectionMarker(false);
            }

            _selectedElement = element;
            _selectedElement.ToggleSelectionMarker(true);
            FillElementData();
        }

        /// <summary>
        /// Copies the selected patient's name, face, job, extra info and state into the detail
        /// panel. Its `PatientCategory` decides whether the diagnosis and the energy and chance
        /// markers are shown.
        /// </summary>
        private void FillElementData()
        {
            actorName.SetText(_selectedElement.Human.ToStringShort(), true);
            actorFace.sprite = _selectedElement.Human.Face;
            // Face and frame are hidden on activation; they are turned on the first time a patient
            // is shown.
            if (!actorFace.gameObject.activeSelf)
            {
                actorFace.gameObject.SetActive(true);
                actorFrame.gameObject.SetActive(true);
            }
            
            // Enemy soldiers show the captive label instead of their translated job name.
            var strJob = GameData.Lang[_selectedElement.Human.JobNoTier];
            if (_selectedElement.Human.JobNoTier == "enemy_soldier")
            {
                strJob = GameData.Lang["Stamp_Captive"];
            }
            actorJob.SetText(strJob, true);
            actorAdditionalInfo.SetText(_selectedElement.Human.AdditionalInfo, true);

            actorState.SetText(GameData.Lang[_selectedElement.GetStateLocKey()], true);
            var eval = EvaluateStateType(_selectedElement.Human);
            // Before admission the injury is shown as unknown in a muted colour. In admission the
            // first healable state's status, energy cost and success chance are shown. For every
            // other category the three elements are hidden.
            if (eval == PatientCategory.MovingToAdmission || eval == PatientCategory.Outside)
            {
                description_1.gameObject.SetActive(true);
                energyMarks.container.SetActive(false);
                chanceMarks.container.SetActive(false);

                description_1.SetText(GameData.Lang["injury_state_unknown"], true);
                description_1.color = new Color(0.4f, 0.4f, 0.6f);
            }
            else if (eval == PatientCategory.Admission)
            {
                description_1.gameObject.SetActive(true);
                energyMarks.container.SetActive(true);
                chanceMarks.container.SetActive(true);


                var state = _selectedElement.Human.GetFirstHealableState();

                state.GetStatusData(out string statusKey, out var statusColor);

                description_1.SetText(GameData.Lang[statusKey], true);
                description_1.color = statusColor;

                // `SetData` lights every mark up to the given index, so subtracting 1 lights
                // exactly `EnergyCost` marks; for example, a cost of 3 lights indices 0 to 2.
                energyMarks.SetData(state.EnergyCost - 1);

                state.GetSuccessChanceRaw(out var coefficient, out var factor);
                // Inverts the raw factor after clamping it to 0–5; for example, a factor of 2
                // gives 3, lighting marks 0 to 3, and a factor of 5 or more gives 0, lighting only
                // the first.
                chanceMarks.SetData(5 - Mathf.Clamp(factor, 0, 5));
            }
            else
            {
                description_1.gameObject.SetActive(false);
                energyMarks.container.SetActive(false);
                chanceMarks.container.SetActive(false);
            }

			// Both the bar and its easing target are reset, so `Update` does not pull the bar back
			// to the previous patient's scroll position.
			informationScrollbar.value = 1;
			currentScrollValue = 1;
		}

        /// <summary>
        /// Clicking a patient only has an effect when its current operation is waiting on an
        /// emergency decision; in that case the prompt is raised.
        /// </summary>
        public void OnPatientClicked(ActorHuman patient)
        {
            var op = patient.GetCurrentBehaviour<AIBehaviourOperate>(false);
            if (op != null && op.EmergencyPending)
            {
                op.InvokeEmergencyPrompt();
            }
        }

        /// <summary>
        /// `Scroll2` updates `scrollDir` on both perform and cancel before anything else. Every
        /// phase other than performed is then swallowed by returning true. Performed input goes to
        /// the emergency view while it is open. Otherwise `OtherInput1` opens that view, and
        /// anything else falls to the base view.
        /// </summary>
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (context.performed && type == INPT_Scroll2)
            {
                scrollDir = context.ReadValue<Vector2>().y;
            }

            if (context.canceled && type == INPT_Scroll2)
            {
                scrollDir = 0;
            }

            if (!context.performed)
            {
                return true;
            }

            if (emergencyView.isActiveAndEnabled)
			{
				// `Cancel` closes the emergency view only before the player has been warned; after
				// that, `Cancel` is forwarded to the view like any other input.
				if (type == INPT_Cancel && !emergencyView.PlayerWarned)
				{
					CloseEmergencyView();
				}
				else
				{
					emergencyView.TryInvokeInput(type, context);
				}
			}
            else if (type == INPT_OtherInput1)
            {
                OpenEmergencyView();
            }
            else
            {
                return base.TryInvokeInput(type, context);
            }

            return true;
        }

        /// <summary>
        /// While the emergency view is open, navigation never reaches the list. It goes to the view
        /// until `PlayerWarned` is set and is then dropped.
        /// </summary>
        public override void OnNavigate(InputAction.CallbackContext context)
        {
            if (!context.performed)
            {
                return;
            }

            if (emergencyView.isActiveAndEnabled)
            {
                if (!emergencyView.PlayerWarned)
                {
                    emergencyView.OnNavigate(context);
                }
                return;
            }

            base.OnNavigate(context);
        }

        /// <summary>
        /// Checks are ordered by precedence: a pending emergency outranks location. Next, the
        /// building holding the patient decides admission/ready, rehab, operation or outside. A
        /// carrying human's destination decides the moving categories. Anything else is outside.
        /// </summary>
        public static PatientCategory EvaluateStateType(ActorHuman wounded)
        {
            var operationBehaviour = wounded.GetCurrentBehaviour<AIBehaviourOperate>(false);
            if (operationBehaviour != null && operationBehaviour.EmergencyPending)
            {
                return PatientCategory.OperationEvent;
            }

            var container = wounded.ActorContaining;
            var building = container as ActorBuilding;
            if (building)
            {
                if (building.IsType("admission_tent"))
                {
                    // Inside the admission tent, a positive `ready_for_operation` parameter
                    // distinguishes ready patients from those still being admitted.
                    return wounded.GetParam("ready_for_operation") > 0 ? PatientCategory.ReadyForOperation : PatientCategory.Admission;
                }
                else if (building.IsType("rehab_tent"))
                {
                    return PatientCategory.Rehab;
                }
                else if (building.IsType("hospital_surgical_ward"))
                {
                    return PatientCategory.Operation;
                }   
                else
                {
                    return PatientCategory.Outside;
                }
            }

            var human = container as ActorHuman;
            if (human)
            {
                // A rehab destination is checked before the readiness flag, so a ready patient
                // carried to rehab counts as `MovingToRehab`. A ready patient carried anywhere
                // else counts as `MovingToOperation`, even when the destination is the admission
                // tent.
                var carry = human.GetCurrentBehaviour<AIBehaviourCarry>(true);
                if (carry.CarryDestination && carry.CarryDestination.IsType("rehab_tent"))
                {
                    return PatientCategory.MovingToRehab;
                }
                else if (wounded.GetParam("ready_for_operation") > 0)
                {
                    return PatientCategory.MovingToOperation;
                }
                else if (carry.CarryDestination && carry.CarryDestination.IsType("admission_tent"))
                {
                    return PatientCategory.MovingToAdmission;
                }
                else
                {
                    return PatientCategory.Outside;
                }
            }

            return PatientCategory.Outside;
        }

        /// <summary>
        /// Does nothing unless emergency measures are available; otherwise it shows the view and
        /// hides the dispatch button behind it.
        /// </summary>
        public void OpenEmergencyView()
        {
            if (!EmergencyMeasureAvailable)
            {
                return;
            }

            emergencyView.Activate();
            emergencyDispatchButton.gameObject.SetActive(false);
		}

        /// <summary>
        /// Refuses to close once the player has been warned. Otherwise it hides the view and shows
        /// the dispatch button again if measures are still available.
        /// </summary>
        public void CloseEmergencyView()
        {
            if (emergencyView.PlayerWarned)
            {
                return;
            }

            emergencyView.Deactivate();
            emergencyDispatchButton.gameObject.SetActive(EmergencyMeasureAvailable);
        }

        /// <summary>
        /// Any emergency measure event closes the view through `CloseEmergencyView`, so the
        /// `PlayerWarned` guard still applies.
        /// </summary>
        private void OnEmergencyMeasure(PlayerActorsContainer.EmergencyType type)
        {
            CloseEmergencyView();
        }

        /// <summary>
        /// A row of mark images inside a toggleable container, used for the energy-cost and
        /// success-chance displays.
        /// </summary>
        [Serializable]
        public struct DataMarker
        {
            static readonly Color ACTIVE_COLOR = new Color(0.868f, 0.693f, 0.479f);
            static readonly Color INACTIVE_COLOR = new Color(0.415f, 0.355f, 0.284f);

            public GameObject container;
            [SerializeField]
            private Image[] marks;

            /// <summary>
            /// Colours marks with index ≤ `mark` as active and the rest as inactive; -1 leaves all
            /// inactive, and any value at or above the last index lights every mark.
            /// </summary>
            public void SetData(int mark)
            {
                for (int i = 0; i < marks.Length; i++)
                {
                    marks[i].color = i <= mark ? ACTIVE_COLOR : INACTIVE_COLOR;
                }
            }
        }

        /// <summary>
        /// Each category is a distinct power of two.
        /// </summary>
        public enum PatientCategory
        {
            Outside = 1 << 0,
            MovingToAdmission = 1 << 1,
            Admission = 1 << 2,
            ReadyForOperation = 1 << 3,
            MovingToOperation = 1 << 4,
            Operation = 1 << 5,
            OperationEvent = 1 << 6,
            MovingToRehab = 1 << 7,
            Rehab = 1 << 8,
        }

        /// <summary>
        /// Orders wounded actors by an integer priority where smaller sorts first. Each comparison
        /// recomputes both priorities, including the category lookup.
        /// </summary>
        private class WoundedComparer : IComparer<ActorHuman>
        {
            public int Compare(ActorHuman x, ActorHuman y)
            {
                var xPriority = CalculateSortingPriority(x);
                var yPriority = CalculateSortingPriority(y);

                return xPriority > yPriority ? 1 : xPriority < yPriority ? -1 : 0;
            }

            /// <summary>
            /// Priority is a category base plus a non-positive offset. For example, an admission
            /// patient with 480 minutes left gets 5000 − 2400 = 2600, and one in operation at 50%
            /// gets 2200 − 500 = 1700, so the operation is listed above the admission patient.
            /// </summary>
            private int CalculateSortingPriority(ActorHuman wounded)
            {
                var state = wounded.GetFirstHealableState();
                var category = CUIPatientsList.EvaluateStateType(wounded);

                var totalPriority = category switch
                {
                    PatientCategory.Outside => 8000,
                    PatientCategory.MovingToAdmission => 7000,
                    PatientCategory.Admission => 5000,
                    PatientCategory.ReadyForOperation => 6000,
                    PatientCategory.MovingToOperation => 4000,
                    PatientCategory.Operation => 2200,
                    PatientCategory.OperationEvent => 0,
                    PatientCategory.MovingToRehab => 10000,
                    PatientCategory.Rehab => 9000,
                    _ => 10000,
                };

                var timeOffset = 0;

                var op = wounded.GetCurrentBehaviour<AIBehaviourOperate>(false);
                var rehab = wounded.GetState("rehab");
                if (op != null)
                {
                    // Operation progress pulls the patient up by up to 1000. A pending emergency
                    // subtracts another 10000, so such patients sort ahead of every other
                    // category.
                    var progress = (int)(op.PercentProgress * -1000);
                    if (op.EmergencyPending)
                    {
                        progress -= 10000;
                    }
                    timeOffset = progress;
                }
                else if (rehab != null)
				{
                    // Rehab patients rise as their rehab time completes; for example, 30% done
                    // gives −300, so 9000 becomes 8700.
                    var rehabProgress = (int)(rehab.State.TimePercentage * -1000);
                    timeOffset = rehabProgress;
                }
                else
                {
                    if (state != null)
                    {
                        var timeLeft = state.EstimateTimeTillDeath();
                        // Time left is clamped to 0–2880, so the offset ranges from 0 (2880 or
                        // more left) down to −2880 (none left), moving the patients closest to
                        // death higher.
                        timeLeft = Mathf.Clamp(timeLeft, 0, 2880);
                        timeOffset = - (2880 - timeLeft); //Position it based on the time left
                    }
                }

                return totalPriority + timeOffset;
            }
        }
	}
}
