/*
 * Implements one pooled, draggable slot card that shows a worker and, for medic teams, a partner.
 * The card's frame and state colours follow the worker's energy, and it shows resting time, shift
 * markers and taken or locked overlays. AssignWorker binds the actor and caches its worker side
 * data, which the shift display, tooltip and assignment calls read. The display is rebuilt by
 * RefreshShiftInfo on activation, on HUD refresh, on shift-change and state-added events for this
 * worker, and about once a second. Hover and scroll are forwarded to the parent holder, which is
 * found lazily on first hover.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Base;

namespace FieldHospital
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Estilos de nomenclatura", Justification = "<pendiente>")]
    public class CUIWorkersAssignmentWorker : HUDDraggable, ICustomTooltip, IAutoPoolable, IScrollHandler
    {
        private const string RESTING = "HUD_Admission_Resting";
        private CUIWorkersAssignmentHolder parentHolder;
        /// <summary>
        /// The actor on this card, or null for an empty slot. It is set only through AssignWorker.
        /// </summary>
        public ActorHuman Worker { private set; get; }
        /// <summary>
        /// Non-null only when the cached side data is a medic-team record. Plain workers and empty
        /// cards have no partner.
        /// </summary>
        public ActorHuman Partner
        {
            get
            {
                var dataAsMedicTeam = sideDataWorker as ActorSideDataMedicTeam;
                return (dataAsMedicTeam != null) ? dataAsMedicTeam.Partner : null;
            }
        }
        /// <summary>
        /// An empty card, or one showing the taken overlay, cannot be dragged.
        /// </summary>
        public override bool IsDraggable => Worker && !IsTaken;
        /// <summary>
        /// A card with no locked marker wired in counts as unlocked.
        /// </summary>
        public bool IsUnlocked => lockedMarker == null || lockedMarker.activeSelf==false;
        public bool IsTaken => takenMarker != null && takenMarker.activeSelf;
        public PoolableObject Poolable { get; private set; }

        /// <summary>
        /// Colour stops for the energy display. collapsedTextColor also tints the frame and
        /// portrait once the worker collapses.
        /// </summary>
        [SerializeField] private Color wellRestedFrameColor = Color.blue;
        [SerializeField] private Color neutralFrameColor = Color.gray;
        [SerializeField] private Color exhaustedResingFrameColor = Color.yellow;
        [SerializeField] private Color exhaustedFrameColor = Color.red;
        [SerializeField] private Color extremelyExhaustedFrameColor = Color.red;
        [SerializeField] private Color extremelyExhaustedImageColor = Color.gray;
        [SerializeField] private Color exhaustedTextColor = Color.yellow;
        [SerializeField] private Color collapsedTextColor = Color.red;


        [SerializeField] private GameObject imagesParent = null;
        [SerializeField] private Image actorImage = null;
        [SerializeField] private Image secondaryActorImage = null;
        [SerializeField] private TMP_Text actorName = null;
        [SerializeField] private TMP_Text secondaryActorName = null;
        [SerializeField] private GameObject lockedMarker = null;
        [SerializeField] private GameObject takenMarker = null;
        [SerializeField] private GameObject taskFrame = null;
        [SerializeField] private TMP_Text taskNameText = null;
        [SerializeField] private GameObject shiftTypeMarker = null;
        [SerializeField] private TMP_Text shiftTypeText = null;
        [SerializeField] private TMP_Text shiftTimeText = null;
        [SerializeField] private Image stateFrame = null;
        [SerializeField] private TMP_Text stateText = null;
        [SerializeField] private TMP_Text restingTime = null;
        [SerializeField] private Image workingMarker = null;
        [SerializeField] private Image energyUsageMarkerNormal = null;
        [SerializeField] private Image energyUsageMarkerHigh = null;
        [SerializeField] private Image energyUsageMarkerVeryHigh = null;
        [SerializeField] private GameObject energyMarkers = null;
        [SerializeField] private Image restingMarker = null;
        [SerializeField] private Image energyRegainMarkerNormal = null;
        [SerializeField] private Image energyRegainMarkerHigh = null;
        [SerializeField] private Image energyRegainMarkerVeryHigh = null;
        [SerializeField] private Image actorFrame = null;
        [SerializeField] private Image assigmentIcon = null;
        [SerializeField] private GameObject assigmentType = null;

        /// <summary>
        /// Fixed-width template whose hour digits are overwritten in place for each shift. Only
        /// positions 0–1 and 6–7 change, so the colon and dash separators stay.
        /// </summary>
        private StringBuilder shiftTextBuilder = new StringBuilder("00:00-00:00");

        /// <summary>
        /// Accumulates frame time so RefreshShiftInfo also runs about once per second without an
        /// event.
        /// </summary>
        float _rareUpdateTimer;
        /// <summary>
        /// Cached from AssignWorker and used by the shift, tooltip and assignment methods. It is
        /// null when the actor has no worker side data.
        /// </summary>
        ActorSideDataWorker sideDataWorker;

        #region Unity events
        /// <summary>
        /// Subscribing only while enabled keeps disabled pooled cards from reacting to actor
        /// events.
        /// </summary>
        protected void OnEnable()
        {
            Events.Actors.States.OnShiftChanged += OnShiftChanged;
            Events.Actors.States.OnStateAdded += OnActorStateAdded;
        }

        protected void OnDisable()
        {
            Events.Actors.States.OnShiftChanged -= OnShiftChanged;
            Events.Actors.States.OnStateAdded -= OnActorStateAdded;
        }
        #endregion

        #region Base HUD
        /// <inheritdoc/>
        public override void Activate()
        {
            base.Activate();
            RefreshShiftInfo();
        }

        /// <inheritdoc/>
        public override void Refresh()
        {
            base.Refresh();
            RefreshShiftInfo();
        }
        #endregion

        #region Worker
        /// <summary>
        /// The taken overlay is always cleared first, so a reused pooled card never keeps a
        /// previous task label. A null worker hides the portraits, names and shift marker.
        /// Otherwise the side data is cached before anything reads Partner or the assignment icon.
        /// </summary>
        public void AssignWorker(ActorHuman worker, bool includeAssigment = false, Sprite assignmentSprite = null)
        {
            Worker = worker;
            ToggleTakenMarker(false, true, "");
            if (worker==null)
            {
                imagesParent.SetActive(false);
                if (actorName) { actorName.SetText("",true); }
                if (secondaryActorName) { secondaryActorName.SetText("", true); }
                if(shiftTypeMarker != null)
                {
                    shiftTypeMarker.SetActive(false);
                }
            }
            else
            {
                sideDataWorker = Worker.GetSideData<ActorSideDataWorker>();
                if (assigmentType != null)
                {
                    // The assignment icon shows only when requested and side data exists. An
                    // explicit sprite wins; otherwise the icon is looked up by the worker's
                    // assigned building type.
                    assigmentType.SetActive(includeAssigment);
                    if (includeAssigment) 
                    {
                        if (!sideDataWorker)
                        {
                            assigmentType.SetActive(false);
                        }
                        else if (assignmentSprite == null)
                        {
                            assigmentIcon.sprite = ScriptableSingleton<IconContainer>.Instance.FindResourceIcon(sideDataWorker.AssignedBuildingType);
                        }
                        else
                        {
                            assigmentIcon.sprite = assignmentSprite;
                        }
                    }
                }
                imagesParent.SetActive(true);
                actorImage.sprite = worker.Face;
                if (actorName) { actorName.SetText(worker.ToStringShort(),true); }
                if (Partner != null)
                {
                    secondaryActorImage.sprite = Partner.Face;
                    if (secondaryActorName) { secondaryActorName.SetText(Partner.ToStringShort(), true); }
                }
                ToggleLockedMarker(false);
                gameObject.SetActive(true);
                RefreshShiftInfo();
            }
        }

        /// <summary>
        /// Does nothing for actors without worker side data. Otherwise it cycles the shift and
        /// redraws immediately.
        /// </summary>
        public void ToggleShift()
        {
            if (sideDataWorker == null)
            {
                return;
            }
            sideDataWorker.ToggleShift();
            RefreshShiftInfo();
        }

        /// <summary>
        /// Picks a colour and a state label from energy, resting time and shift data. The energy
        /// checks run from lowest threshold to highest, so the first threshold the worker is below
        /// decides the band.
        /// </summary>
        private void RefreshShiftInfo()
        {
            if (!Worker)
            {
                if (shiftTypeMarker != null)
                {
                    shiftTypeMarker.gameObject.SetActive(false);
                }

                if (stateFrame != null)
                {
                    stateFrame.transform.parent.gameObject.SetActive(false);
                }
                return;
            }

            bool hasCollapsed = Worker.HasState("completely_exhausted");
            // Resting covers three cases: collapse, the break-time resting state, or lodging in
            // staff_lodging while energy is below maximum.
            bool resting = hasCollapsed
                || Worker.HasState("breakTime_resting")
                || Worker.GetSideData<ActorSideDataWorker>() != null && Worker.GetSideData<ActorSideDataWorker>().AssignedBuildingType == "staff_lodging" && Worker.Energy < Worker.EnergyMax;

            actorImage.color = Color.white;
            if (secondaryActorImage != null)
            {
                secondaryActorImage.color = Color.white;
            }
            string text = "";
            // A collapsed worker gets the collapse colour on every element, and the partner
            // portrait gets the dimmed image colour.
            if (hasCollapsed)
            {
                actorFrame.color = collapsedTextColor;
                stateText.color = collapsedTextColor;
                stateFrame.color = collapsedTextColor;
                actorImage.color = collapsedTextColor;
                restingTime.color = collapsedTextColor;
                if (secondaryActorImage != null)
                {
                    secondaryActorImage.color = extremelyExhaustedImageColor;
                }
                text = "worker_energy_0";
            }
            else if (Worker.EnergyPercentage < GameData.Shifts.actor_close_to_collapse.energy_threshold_float)
            {
                actorFrame.color = collapsedTextColor;
                stateText.color = collapsedTextColor;
                stateFrame.color = collapsedTextColor;
                text = "worker_energy_1";
            }
            else if (Worker.EnergyPercentage < GameData.Shifts.actor_extremely_exhausted.energy_threshold_float)
            {
                actorFrame.color = extremelyExhaustedFrameColor;
                stateText.color = extremelyExhaustedFrameColor;
                stateFrame.color = extremelyExhaustedFrameColor;
                text = "worker_energy_2";
            }
            else if (Worker.EnergyPercentage < GameData.Shifts.actor_exhausted.energy_threshold_float)
            {
                // This maps energy inside the exhausted band to 0..1 toward extreme exhaustion.
                // With example thresholds 0.5 (exhausted) and 0.3 (extremely), energy 0.4 gives
                // (0.4-0.5)/(0.3-0.5) = 0.5, halfway between the two colours.
                float percentage = (Worker.EnergyPercentage - GameData.Shifts.actor_exhausted.energy_threshold_float) / (GameData.Shifts.actor_extremely_exhausted.energy_threshold_float - GameData.Shifts.actor_exhausted.energy_threshold_float);
                Color color = Color.Lerp(exhaustedFrameColor, extremelyExhaustedFrameColor, percentage);
                actorFrame.color = color;
                stateText.color = color;
                stateFrame.color = color;
                text = "worker_energy_3";
            }
            else
            {
                float percentage = (Worker.EnergyPercentage - GameData.Shifts.actor_exhausted.energy_threshold_float) / (1 - GameData.Shifts.actor_exhausted.energy_threshold_float);
                Color color = (percentage < 0.5f) ? Color.Lerp(exhaustedFrameColor, neutralFrameColor, percentage * 2) :
                    Color.Lerp(neutralFrameColor, wellRestedFrameColor, (percentage - 0.5f) * 2);
                actorFrame.color = color;
                stateText.color = color;
                stateFrame.color = color;
            }


            int time = AIBehaviourRestingPlaceLoop.GetRemainingRestTime(Worker);
            // While resting, the remaining rest time is shown in the state colour. The collapse
            // label is kept; any other label becomes the resting label.
            if (resting)
            {
                RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(restingTime, time, true, 1440);
                restingTime.color = stateText.color;
                if (text != "worker_energy_0")
                {
                    text = RESTING;
                }
            }
            else
            {
                restingTime.text = "";
            }

            // Rebuilds the layout of the state text's parent now, without waiting for the next
            // layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(stateText.rectTransform.parent as RectTransform);

            if (string.IsNullOrEmpty(text))
            {
                stateFrame.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                stateText.text = GameData.Lang[text];
                stateFrame.transform.parent.gameObject.SetActive(true);
            }

            // Cards without the shift widgets stop here, after the energy and state display is
            // done.
            if ((shiftTypeMarker == null) || (shiftTypeText == null) || (shiftTimeText == null))
            {
                return;
            }

            if (sideDataWorker == null)
            {
                energyMarkers.SetActive(false);
                shiftTypeMarker.SetActive(false);
                return;
            }

            
            // Exactly one of the working and resting markers shows. The energy marker tier follows
            // shift length: 24h is normal, 12h is high and 8h is very high.
            bool working = sideDataWorker.IsOnShift();

            workingMarker.gameObject.SetActive(working);
            restingMarker.gameObject.SetActive(!working);

            energyUsageMarkerNormal.gameObject.SetActive(working && sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift24H);
            energyUsageMarkerHigh.gameObject.SetActive(working && (sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift12H1 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift12H2));
            energyUsageMarkerVeryHigh.gameObject.SetActive(working && (sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H1 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H2 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H3));

            energyRegainMarkerNormal.gameObject.SetActive(!working && sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift24H);
            energyRegainMarkerHigh.gameObject.SetActive(!working && (sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift12H1 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift12H2));
            energyRegainMarkerVeryHigh.gameObject.SetActive(!working && (sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H1 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H2 || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift8H3));

            // No shift badge is shown for unassigned or 24-hour workers. For those types the
            // switch leaves start and end at 0 and keeps the old badge text.
            shiftTypeMarker.gameObject.SetActive(!(sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Unassigned || sideDataWorker.AssignedShiftType == ActorSideDataWorker.ActorShiftType.Shift24H));

            int start = 0, end = 0;
            // Night shifts end earlier than they start. For example, Shift8H3 writes 22 as the
            // start hour and 6 as the end hour, with no wrap handling needed because only the
            // digits are displayed.
            switch (sideDataWorker.AssignedShiftType)
            {
                case ActorSideDataWorker.ActorShiftType.Shift8H1:
                    start = 6;
                    end = 14;
                    shiftTypeText.text = "I";
                    break;
                case ActorSideDataWorker.ActorShiftType.Shift8H2:
                    start = 14;
                    end = 22;
                    shiftTypeText.text = "II";
                    break;

                case ActorSideDataWorker.ActorShiftType.Shift8H3:
                    start = 22;
                    end = 6;
                    shiftTypeText.text = "III";
                    break;

                case ActorSideDataWorker.ActorShiftType.Shift12H1:
                    start = 8;
                    end = 20;
                    shiftTypeText.text = "I";
                    break;
                case ActorSideDataWorker.ActorShiftType.Shift12H2:
                    start = 20;
                    end = 8;
                    shiftTypeText.text = "II";
                    break;
            }
            TextUtility.FillIntToStringBuilder(shiftTextBuilder, start, 0, 1, false, ' ');
            TextUtility.FillIntToStringBuilder(shiftTextBuilder, end, 6, 7, false, ' ');
            shiftTimeText.text = shiftTextBuilder.ToString();
        }

        #endregion

        #region Select Deselect Toggle functions

        /// <summary>
        /// Gamepad selection scrolls the holder to this card. This only happens once the holder is
        /// known, which is after the first hover.
        /// </summary>
        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
            ParentView.TryShowHelper("Action", this);
            if (PlayerAgentBase.GamepadInUse && parentHolder)
            {
                parentHolder.ScrollTo(this);
            }
        }

        public override void Deselect()
        {
            base.Deselect();
            ParentView.TryHideHelper(this);
        }

        public void ToggleLockedMarker(bool toggle)
        {
            if (lockedMarker)
            {
                lockedMarker.SetActive(toggle);
            }
        }

        /// <summary>
        /// Showing the overlay moves the taken marker, then ControlPos, to the end of the sibling
        /// list, so both draw over the card's other children. The task label is localized only when
        /// text is included and a key is given.
        /// </summary>
        public void ToggleTakenMarker(bool toggle, bool includeText = true, string information = "")
        {
            if (takenMarker)
            {
                takenMarker.SetActive(toggle);
                if (includeText && taskNameText)
                {
                    taskNameText.gameObject.SetActive(toggle);
                    taskFrame.SetActive(toggle);
                }

                if (toggle)
                {
                    if (includeText && !string.IsNullOrEmpty(information))
                    {
                        taskNameText.SetText(GameData.Lang[information], true);
                    }
                    takenMarker.transform.SetAsLastSibling();
                    ControlPos.transform.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Sets the assignment-changed parameter on the actor before moving the worker to the new
        /// building.
        /// </summary>
        public void ProcessAssignment(string building)
        {
            sideDataWorker.Actor.SetParamModifier("VO_AssignmentChanged", 1.1f);
            sideDataWorker.AssignBuilding(building, true);
        }

        /// <summary>
        /// The remove event fires with the old task when the task changes, or when task is null (a
        /// clear). The assign event fires for any non-null task. Re-assigning the same task
        /// therefore raises only the assign event. The side data is updated after both events.
        /// </summary>
        public void ProcessAssigmentTask(string task)
        {
            if (Worker == null)
            {
                return;
            }
            if (sideDataWorker.AssignedTaskType != task || task == null)
            {
                Events.Gameplay.Workers.OnWorkerRemoveFromTask?.Invoke(sideDataWorker.Worker, sideDataWorker.AssignedTaskType);
            }
            if (task != null)
            {
                Events.Gameplay.Workers.OnWorkerAssignedToTask?.Invoke(sideDataWorker.Worker, task);
            }

            sideDataWorker.AssignTask(task, false);
        }
        #endregion

        #region Events
        private void OnShiftChanged(Actor actor)
        {
            if (Worker == actor)
            {
                RefreshShiftInfo();
            }
        }

        private void OnActorStateAdded(string state, Actor actor)
        {
            if (actor != this.Worker)
            {
                return;
            }

            RefreshShiftInfo();
        }

        #endregion

        #region Updates
        /// <summary>
        /// Subtracting 1 instead of zeroing keeps the overshoot: a timer at 1.02 continues from
        /// 0.02, so the refresh rate does not drift with frame time.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            _rareUpdateTimer += Time.deltaTime;
            if (_rareUpdateTimer >= 1)
            {
                _rareUpdateTimer--;
                RareUpdate();
            }
        }

        private void RareUpdate()
        {
            if (!Worker) { return; }
            RefreshShiftInfo();
        }
        #endregion

        #region HUDDraggable
        /// <summary>
        /// The parent holder is resolved on first hover and cached. Select and OnScroll rely on
        /// that cache.
        /// </summary>
        protected override void OnHover()
        {
            base.OnHover();
            if (parentHolder == null)
            {
                parentHolder = GetComponentInParent<CUIWorkersAssignmentHolder>();
            }
            parentHolder.OnSlotHover();
        }

        protected override void OnDehover()
        {
            base.OnDehover();
            if (parentHolder == null)
            {
                parentHolder = GetComponentInParent<CUIWorkersAssignmentHolder>();
            }
            parentHolder.OnSlotDehover();
        }
        #endregion

        #region ICustomTooltip
        /// <summary>
        /// Medic teams show both very short names joined by "/ ". Single workers show their short
        /// name.
        /// </summary>
        public string GetTooltipTitle()
        {
            if (Worker == null) { return null; }
            if (Partner == null)
            {
                return Worker.ToStringShort();
            }
            else
            {
                return Worker.ToStringVeryShort() + "/ " + Partner.ToStringVeryShort();
            }
        }

        public string GetTooltipDescription()
        {
            if (Worker == null) { return null; }

            return Worker.PreferenceString;
        }

        /// <summary>
        /// Returns 0 in three cases: when the morale reward was already given, when no assignment
        /// change is recorded, or when the worker's preference is not met. Otherwise it returns the
        /// last change time plus the configured requirement times 60; a requirement of 30 adds
        /// 1800.
        /// </summary>
        public int GetTooltipTime()
        {
            if (Worker == null) { return 0; }

            int lastAssignmentChange = (int)Worker.GetParam("LastAssignmentChange");
            if ((int)Worker.GetParam("AssignmentMoraleAwarded") == 1 || lastAssignmentChange == 0 || !sideDataWorker.IsPreferenceMet())
            {
                return 0;
            }
            return lastAssignmentChange + GameData.Etc.preferences.morale_reward_time_required_int * 60;
        }
        #endregion

        #region Poolable
        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        #endregion

        /// <inheritdoc/>
        public void OnScroll(PointerEventData eventData)
        {
            if (!parentHolder || !parentHolder.Scroll) { return; }
            EventSystem.current.SetSelectedGameObject(parentHolder.Scroll.gameObject);
            parentHolder.Scroll.OnScroll(eventData);
        }
    }
}
