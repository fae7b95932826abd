/*
 * Drives the shared heads-up panel for a selected building. It reacts to selection, repair and
 * upgrade events, and keeps a header that shows either a state label or per-room upgrade progress.
 * It also routes gamepad input to zoom, room navigation, upgrade screens, worker assignment and
 * the compendium. Initialize must run first to subscribe the long-lived handlers; OnActivate and
 * OnDeactivate then swap the selection subscriptions, so OnSelect is handled only while the panel
 * is inactive and OnDeselect only while it is active. Building is the state shared with the child
 * views and every state and progress method, and it is assigned before Activate is called. Update
 * accumulates time and runs RareUpdate about once a second to recompute the state and close the
 * panel when the building leaves view.
 */
using UnityEngine.Video;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public sealed class HUDBuildingCommonView : HUDView
    {
        /// <summary>
        /// Order matters: SetBuildingState and Refresh compare against Repairing, so the first
        /// three values show the upgrade progress panel and the last three show a text label looked
        /// up in buildingStates by the numeric value.
        /// </summary>
        private enum BuildingState
        {
            Upgrading,
            WaitingForEngineer,
            Repairing,
            Normal,
            Unbuilt,
            Damaged
        }


        /// <summary>
        /// One slot of the upgrade panel; slot i in upgrades is filled from whatever
        /// Building.GetRoomUpgradeByID returns for index i.
        /// </summary>
        [Serializable]
        public class UpgradePreview
        {
            [SerializeField]
            private GameObject progressParent;
            [SerializeField]
            private TMP_Text headerText;
            [SerializeField]
            private TMP_Text progressText;
            [SerializeField]
            private Slider progressSlider;
            [SerializeField]
            private Image upgradeIcon;

            private readonly StringBuilder progressBuilder = new StringBuilder("100%");


            /// <summary>
            /// Acts only on a real change, so the parent layout is rebuilt once per show rather
            /// than on every call, and the immediate rebuild repositions siblings in the same
            /// frame.
            /// </summary>
            public void ToggleON()
            {
                if (progressParent.activeSelf == false)
                {
                    progressParent.SetActive(true);

                    LayoutRebuilder.ForceRebuildLayoutImmediate(progressParent.transform.parent as RectTransform);
                }
            }

            public void ToggleOFF()
            {
                if (progressParent.activeSelf == true)
                {
                    progressParent.SetActive(false);

                    LayoutRebuilder.ForceRebuildLayoutImmediate(progressParent.transform.parent as RectTransform);
                }
            }

            public void SetPreview(string text)
            {
                headerText.SetText(text);
            }

            /// <summary>
            /// The same value feeds the slider directly, and the text is the truncated percentage,
            /// e.g. 0.456 becomes (int)45.6 = 45; the builder is refilled on each call.
            /// </summary>
            public void SetProgress(float progress)
            {
                Base.TextUtility.FillIntToStringBuilder(progressBuilder, (int)(progress * 100), 0, 2, false);

                progressText.SetText(progressBuilder);
                progressSlider.value = progress;
            }

            /// <summary>
            /// Underscores are replaced with hyphens before the lookup, so an id such as x_y is
            /// looked up as x-y.
            /// </summary>
            public void SetIcon(string text)
            {
                string iconPath = text.Replace("_", "-");

                upgradeIcon.sprite = IconContainer.FindUpgrade(iconPath);
            }
        }

        /// <summary>
        /// A button that RefreshButtons can hide when its tierRestict flag is set; btnNeighbour, if
        /// assigned, switches between longButton and shortButton to take up or give back the space.
        /// </summary>
        [Serializable]
        public struct SubviewButton
        {
            public Image button;
            public Image btnNeighbour;
            public bool tierRestict;
        }

        /// <summary>
        /// Seconds; in OnAction_Hold, a cancelled press shorter than this counts as a tap.
        /// </summary>
        private const float MinHoldTime = 0.2f;

        protected override bool ViewBlockSelection => false;
        protected override bool ViewBlocksZooming => false;
        public ActorBuilding Building { get; private set; }


        [SerializeField]
        private string buildingType;
        [SerializeField]
        private string compendiumKey;

        [Header("Header related")]
        [SerializeField]
        private TMP_Text headerText;

        /// <summary>
        /// Localization keys indexed by BuildingState value; only the indexes of Normal, Unbuilt
        /// and Damaged (3 to 5) are read, so the array needs at least six entries.
        /// </summary>
        [Space]
        [SerializeField]
        private string[] buildingStates;
        [SerializeField]
        private GameObject stateParent;
        [SerializeField]
        private GameObject upgradesParent;
        [SerializeField]
        private GameObject compendiumButton;
        [SerializeField]
        private TMP_Text stateText;

        [Space]
        [SerializeField]
        private UpgradePreview[] upgrades;


        // UI icon of small button
        [SerializeField]
        private Sprite shortButton;
        // UI icon of large button
        [SerializeField]
        private Sprite longButton;
        /// <summary>
        /// Player metadata key; when empty, nothing is tier-gated, otherwise a value of 0 hides
        /// restricted buttons and blocks assignment and tap forwarding.
        /// </summary>
        [SerializeField]
        private string tierRestict;
        [SerializeField]
        private List <SubviewButton> buttons;

        private BuildingState buildingState;

        /// <summary>
        /// Guards OnActivate and OnDeactivate so repeated calls do not subscribe or unsubscribe
        /// handlers twice.
        /// </summary>
        private bool eventsToggled = false;
        /// <summary>
        /// isHold marks that the current press already reached the hold action; isNavigation blocks
        /// further room steps until the stick input is cancelled; wasActive makes the first short
        /// tap after activation do nothing.
        /// </summary>
        private bool isHold;
        private bool isNavigation;
        /// <summary>
        /// Room that navigation is on, reset to 0 whenever the view becomes or stops being current.
        /// </summary>
        private int roomIndex;
        private float rareUpdateTimer;
        private bool wasActive;
        private PlayerHuman player;


        protected override void Update()
        {
            base.Update();

            // RareUpdate subtracts one instead of zeroing, which keeps the leftover time, e.g.
            // 1.03 s leaves 0.03 s, so the one-second cadence does not drift.
            rareUpdateTimer += Time.deltaTime;

            if(rareUpdateTimer < 1.0f)
            {
                return;
            }

            RareUpdate();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Covers both the handlers added in Initialize and those added by OnActivate, since
            // the object may be destroyed while active.
            Events.Player.Selection.OnSelect -= OnActorSelected;

            Events.Building.Repair.OnStart -= OnRepairStart;
            Events.Building.Repair.OnFinish -= OnRepairFinish;

            Events.Building.Upgrade.OnStart -= OnUpgradeStart;
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinish;

            Events.Player.Selection.OnDeselect -= OnActorDeselected;
            Events.UI.Other.OnCallSimpleBuildingView -= OnBuildingViewCalled;
            Events.UI.Other.OnTooltipsToggle -= OnTooltipsToggle;
            Base.Events.Generic.Cinematics.OnCinematicStarted -= OnCutsceneShow;
        }

        public override void Initialize()
        {
            base.Initialize();

            eventsToggled = false;

            // OnSelect is subscribed here so an inactive panel can open on selection; the repair
            // and upgrade handlers stay subscribed for the view's whole life and filter by
            // Building themselves.
            Events.Player.Selection.OnSelect += OnActorSelected;

            Events.Building.Repair.OnStart += OnRepairStart;
            Events.Building.Repair.OnFinish += OnRepairFinish;

            Events.Building.Upgrade.OnStart += OnUpgradeStart;
            Events.Building.Upgrade.OnFinish += OnUpgradeFinish;

            Events.UI.Other.OnCallSimpleBuildingView += OnBuildingViewCalled;
            Events.UI.Other.OnTooltipsToggle += OnTooltipsToggle;

            // Normal sits above Repairing, so a Refresh before any building is assigned skips
            // OnProgress, which reads Building.
            buildingState = BuildingState.Normal;
        }

        protected override void OnActivate()
        {
            if (eventsToggled == true)
            {
                return;
            }

            eventsToggled = true;

            // Refreshes the state and then the upgrade slots with headers, so the text and icons
            // match the building being shown.
            UpdateBuildingState();
            UpdatePendingUpgrades(true);

            // While active, OnSelect is dropped and OnDeselect is added, so selection events do
            // not retarget the open panel and a deselect closes it; OnDeactivate reverses this.
            Events.Player.Selection.OnDeselect += OnActorDeselected;
            Events.Player.Selection.OnSelect -= OnActorSelected;
            Events.Player.Input.OnIGM += OnCallIGM;
            Base.Events.Generic.Cinematics.OnCinematicStarted += OnCutsceneShow;
        }

        protected override void OnDeactivate()
        {
            if (eventsToggled == false)
            {
                return;
            }

            eventsToggled = false;

            Events.Player.Selection.OnSelect += OnActorSelected;
            Events.Player.Selection.OnDeselect -= OnActorDeselected;
            Events.Player.Input.OnIGM -= OnCallIGM;
            Base.Events.Generic.Cinematics.OnCinematicStarted -= OnCutsceneShow;
        }

        protected override void PostActivate()
        {
            if (player == null)
            {
                // Cached on first activation; RefreshButtons, GoToAssignment and OnAction_Hold
                // read its metadata and rely on this having run.
                player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            }

            //check buttons
            RefreshButtons();

            // Brings the compendium button in line with the current tooltip visibility when the
            // panel opens.
            OnTooltipsToggle(TooltipManager.AreTooltipsVisible);
        }

        protected override void PostDeactivate() { }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();

            // Raised with false while this panel is current and with true once it stops; the quest
            // side panel is switched off at the same moment.
            Base.Events.Generic.UI.OnToggleBuildingView.Invoke(false);
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOff.Invoke();

            LayoutRebuilder.ForceRebuildLayoutImmediate(headerText.rectTransform.parent as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(stateText.rectTransform.parent as RectTransform);

            roomIndex = 0;
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            Base.Events.Generic.UI.OnToggleBuildingView.Invoke(true);

            roomIndex = 0;
        }

        protected override void OnRefresh() { }

        private void OnCutsceneShow(VideoPlayer video)
        {
            Deactivate();
        }

        #region INPUT
        /// <summary>
        /// Steps between rooms with horizontal stick input while the current room is focused. The
        /// room first tries to move its own camera focus in that direction, and only when
        /// ChangeCameraFocus returns false does the index move, wrapping by RoomsCount: e.g. with 3
        /// rooms at index 0, going left gives (0 - 1 + 3) % 3 = 2. isNavigation allows one step per
        /// push; it is set after any accepted input and cleared only on cancel.
        /// </summary>
        public override void OnNavigate(InputAction.CallbackContext context)
        {
            base.OnNavigate(context);

            Vector2 input = context.ReadValue<Vector2>();

            if (context.canceled)
            {
                isNavigation = false;
            }

            // Inputs with a squared length under 0.05 (length about 0.22) are ignored as resting
            // stick noise.
            if (context.performed == false
                || input.sqrMagnitude < 0.05f
                || isNavigation == true
               )
            {
                return;
            }

            if (Building.GetRoom(roomIndex).IsFocused == false)
            {
                return;
            }

            bool changeCamera = false;
            bool isNext = false;
            bool isPrevious = false;

            // Input with x between -0.1 and 0.1 still sets isNavigation at the end but changes
            // nothing.
            if (input.x <= -0.1f)
            {
                changeCamera = Building.GetRoom(roomIndex).ChangeCameraFocus(false) == false;
                isPrevious = true;
            }
            else if (input.x >= 0.1f)
            {
                changeCamera = Building.GetRoom(roomIndex).ChangeCameraFocus(true) == false;
                isNext = true;
            }

            if (changeCamera == true)
            {
                int oldIndex = roomIndex;
                int newIndex = (oldIndex + (isNext ? 1 : 0) + (isPrevious ? -1 : 0) + Building.RoomsCount) % Building.RoomsCount;

                if (newIndex != oldIndex)
                {
                    roomIndex = newIndex;

                    Building.SelectRoom(roomIndex);
                }
            }

            isNavigation = true;
        }

        private void OnActorSelected(ISelectable selected)
        {
            ActorBuilding building = selected as ActorBuilding;

            if (building == null)
            {
                return;
            }

            // IsBuildingCompatible returns false, so only a building matching a non-empty
            // buildingType gets past these checks.
            if (string.IsNullOrEmpty(buildingType) || building.IsType(buildingType) == false)
            {
                if (IsBuildingCompatible(building) == false)
                {
                    return;
                }
            }

            Building = building;
            UpdateBuildingState();

            Activate();
        }

        private void OnCallIGM()
        {
            Deactivate();
        }

        private void OnActorDeselected(ISelectable selected)
        {
            ActorBuilding building = selected as ActorBuilding;

            if (building == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(buildingType) || building.IsType(buildingType) == false)
            {
                if (IsBuildingCompatible(building) == false)
                {
                    return;
                }
            }

            Deactivate();

        }

        /// <summary>
        /// Unlike selection, this path skips UpdateBuildingState; OnActivate refreshes the state
        /// when the panel was not already active.
        /// </summary>
        private void OnBuildingViewCalled(ActorBuilding building)
        {
            if (building.IsType(buildingType))
            {
                Building = building;
                Activate();
            }
        }

        private void OnTooltipsToggle(bool state)
        {
            if (compendiumButton == null)
            {
                return;
            }

            // Without a gamepad the compendium button is always shown; with one it follows the
            // tooltip visibility.
            if (Base.PlayerAgentBase.GamepadInUse == false)
            {
                compendiumButton.SetActive(true);
                return;
            }

            compendiumButton.SetActive(state);
        }

        private bool IsBuildingCompatible(ActorBuilding building)
        {
            return false;
        }


        /// <summary>
        /// A press that reaches the hold threshold (performed) toggles the building zoom. A short
        /// press cancelled before MinHoldTime is a tap: the first such tap only arms wasActive, and
        /// the next one forwards OnAction to the current subviews, provided tierRestict is empty or
        /// its metadata value is positive. Deactivate and the hold path both clear wasActive, so
        /// after either one the first tap is swallowed again.
        /// </summary>
        public override void OnAction_Hold(InputAction.CallbackContext context)
        {
            base.OnAction_Hold(context);

            if(context.started == true)
            {
                isHold = false;
            }

            if (context.performed == true)
            {
                SelectBuilding();
                isHold = true;
                wasActive = false;
                return;
            }

            if (context.canceled == true && isHold == false && context.duration < MinHoldTime)
            {
                if (wasActive == false)
                {
                    wasActive = true;
                    return;
                }

                isHold = false;

                if(string.IsNullOrEmpty(tierRestict) || player.Metadata[tierRestict] > 0)
                {
                    for (int i = 0; i < subViews.Length; i++)
                    {
                        HUDView view = subViews[i];

                        if (view.IsCurrent == true)
                        {
                            view.OnAction(context);
                        }
                    }
                }

                wasActive = false;
            }

        }

        public override void Deactivate()
        {
            base.Deactivate();
            wasActive = false;
        }

        /// <summary>
        /// Current subviews receive every phase first; the upgrades screen opens only on performed.
        /// </summary>
        public override void OnOtherInput1(InputAction.CallbackContext context)
        {
            base.OnOtherInput1(context);

            for (int i = 0; i < subViews.Length; i++)
            {
                HUDView view = subViews[i];

                if (view.IsCurrent == true)
                {
                    view.OnOtherInput1(context);
                }
            }

            if (context.performed == true)
            {
                GoToUpgrades();
            }
        }

        public override void OnOtherInput2(InputAction.CallbackContext context)
        {
            base.OnOtherInput2(context);
            // While tooltips are visible, this input opens the compendium instead of reaching the
            // subviews or the assignment screen.
            if (TooltipManager.AreTooltipsVisible == false)
            {
                for (int i = 0; i < subViews.Length; i++)
                {
                    HUDView view = subViews[i];

                    if (view.IsCurrent == true)
                    {
                        view.OnOtherInput2(context);
                    }
                }

                if (context.performed == true)
                {
                    GoToAssignment();
                }
            }
            else
            {
                OpenCompendium();
            }
        }

        /// <summary>
        /// Two building types open their own screens; every other type sets
        /// CUIUpgrades.TargetUpgrade before invoking, so it holds this building type when the
        /// shared upgrades screen is called.
        /// </summary>
        public void GoToUpgrades()
        {
            if(buildingType == "cemetery")
            {
                Events.UI.Other.OnCallCUI.Invoke("cui_cemetery");
                return;
            }
            else if (buildingType == "train_station")
            {
                Events.UI.Other.OnCallCUI.Invoke("cui_trainSchedule");
                return;
            }

            CUIUpgrades.TargetUpgrade = buildingType;
            Events.UI.Other.OnCallCUI.Invoke("cui_upgrades");
        }

        /// <summary>
        /// Blocked when the tier metadata is 0. Types mapped to a job open the workers screen with
        /// CUIWorkersAssignment.TargetJob set to that job. Ward, kitchen, train and warehouse types
        /// open their own screens and leave job null, and an unlisted type does nothing.
        /// </summary>
        public void GoToAssignment()
        {
            if (string.IsNullOrEmpty(tierRestict) == false)
            {
                if(player.Metadata[tierRestict] == 0)
                {
                    return;
                }
            }

            if (buildingType == "staff_lodging")
            {
                Events.UI.Other.OnCallCUI.Invoke("cui_workers_list");
                return;
            }

            string job = null;

            switch (buildingType)
            {
                case "rehab_tent":
                    job = "nurse_t1";
                    break;
                case "admission_tent":
                case "casualty_clearing_station":
                case "cemetery":
                    job = "medic_t1";
                    break;
                case "engineering_depot":
                case "pharmacy":
                    job = "engineer_t1";
                    break;
                case "scout_tent":
                    job = "scout_t1";
                    break;
                case "hospital_surgical_ward":
                case "hospital_chemical_ward":
                case "hospital_psychological_ward":
                    Events.UI.Other.OnCallCUI.Invoke("cui_patients");
                    break;
                case "field_kitchen":
                    Events.UI.Other.OnCallCUI.Invoke("cui_kitchen");
                    break;
                case "train_station":
                    Events.UI.Other.OnCallCUI.Invoke("cui_order");
                    return;
                case "warehouse":
                    Events.UI.Other.OnCallCUI.Invoke("cui_warehouse");
                    return;
            }

            if (string.IsNullOrEmpty(job) == false)
            {
                CUIWorkersAssignment.TargetJob = job;
                
                Events.UI.Other.OnCallCUI.Invoke("cui_workers");
            }

        }

        public void SelectBuilding()
        {
            Building.ToggleZoom();
        }
        #endregion

        #region CALLBACKS
        /// <summary>
        /// These handlers stay subscribed while the panel is inactive, so each one ignores events
        /// for buildings other than Building.
        /// </summary>
        private void OnRepairFinish(ActorBuilding building)
        {
            if (building != Building)
            {
                return;
            }

            SetBuildingState(BuildingState.Normal);
        }

        private void OnRepairStart(ActorBuilding building)
        {
            if(building != Building)
            {
                return;
            }

            // isStartOfState makes UpdatePendingUpgrades rewrite the slot headers and icons as
            // well as the progress.
            SetBuildingState(BuildingState.Repairing, true);
        }

        private void OnUpgradeStart(BuildingRoom room, string upgradeId)
        {
            if (room.Building != Building)
            {
                return;
            }

            SetBuildingState(BuildingState.WaitingForEngineer, true);
        }

        private void OnUpgradeFinish(BuildingRoom room, string upgradeId)
        {
            if(room.Building != Building)
            {
                return;
            }

            // Subviews and tier-gated buttons are refreshed after the state change.
            SetBuildingState(BuildingState.Normal);

            for (int i = 0; i < subViews.Length; i++)
            {
                subViews[i].Refresh();
            }
            RefreshButtons();
        }

        /// <summary>
        /// Only buttons flagged tierRestict change: a metadata value of 0 hides the button and
        /// gives its neighbour the long sprite, and any other value shows it and restores the short
        /// sprite.
        /// </summary>
        private void RefreshButtons()
        {
            if (string.IsNullOrEmpty(tierRestict) == true)
            {
                return;
            }

            foreach (var i in buttons)
            {
                if (i.tierRestict == true)
                {
                    if (player.Metadata[tierRestict] == 0)
                    {
                        i.button.gameObject.SetActive(false);
                        if (i.btnNeighbour)
                        {
                            i.btnNeighbour.sprite = longButton;
                        }
                    }
                    else
                    {
                        i.button.gameObject.SetActive(true);
                        if (i.btnNeighbour)
                        {
                            i.btnNeighbour.sprite = shortButton;
                        }
                    }
                }
            }
        }
        #endregion

        #region BUILDING STATE
        /// <summary>
        /// Slots with no upgrade for their index are hidden; progress is updated every time, but
        /// headers and icons are rewritten only when refreshHeader is set.
        /// </summary>
        private void UpdatePendingUpgrades(bool refreshHeader)
        {
            for (int i = 0; i < upgrades.Length; ++i)
            {
                BuildingRoom room;
                string upgradeId;
                if (Building.GetRoomUpgradeByID(i, out room, out upgradeId))
                {
                    upgrades[i].ToggleON();
                    upgrades[i].SetProgress(room.GetUpgradeProgressPercent(upgradeId));

                    if (refreshHeader)
                    {
                        upgrades[i].SetPreview(Base.GameData.Lang[upgradeId]);
                        upgrades[i].SetIcon(upgradeId);
                    }
                }
                else
                {
                    upgrades[i].ToggleOFF();
                }
            }
        }

        /// <summary>
        /// Priority: damage first, then the first room with construction in progress (Upgrading) or
        /// pending (WaitingForEngineer), then an unbuilt building, else Normal. Repairing is never
        /// chosen here; it comes only from OnRepairStart.
        /// </summary>
        private void UpdateBuildingState()
        {
            if(Building == null)
            {
                return;
            }

            if (Building.GetDamageState() == BuildingDamageState.Damaged)
            {
                SetBuildingState(BuildingState.Damaged);
                return;
            }

            // Rooms are checked in order and the first room with either flag decides, so a later
            // room in progress does not override an earlier pending one.
            for (int i = 0; i < Building.RoomsCount; i++)
            {
                BuildingRoom room = Building.GetRoom(i);

                if (room.AnyConstructionAlreadyInProgress)
                {
                    SetBuildingState(BuildingState.Upgrading);
                    return;
                }

                if (room.ConstructionPending)
                {
                    SetBuildingState(BuildingState.WaitingForEngineer);
                    return;
                }
            }

            if (Building.IsBuilt == false)
            {
                SetBuildingState(BuildingState.Unbuilt);
                return;
            }

            SetBuildingState(BuildingState.Normal);
        }

        /// <summary>
        /// States after Repairing show the localized label and hide every upgrade slot, while the
        /// first three show the upgrade panel and refresh its slots. Both paths end in Refresh,
        /// which fills in progress only for the first three.
        /// </summary>
        private void SetBuildingState(BuildingState state, bool isStartOfState = false)
        {
            buildingState = state;

            if (buildingState > BuildingState.Repairing)
            {
                stateParent.SetActive(true);
                upgradesParent.SetActive(false);

                foreach (UpgradePreview upgrade in upgrades)
                {
                    upgrade.ToggleOFF();
                }

                stateText.SetText(Base.GameData.Lang[buildingStates[(int)state]]);
            }
            else
            {
                stateParent.SetActive(false);
                upgradesParent.SetActive(true);

                UpdatePendingUpgrades(isStartOfState);

                // Rebuilding both parents lets the layout reflect the swapped active states
                // immediately.
                LayoutRebuilder.ForceRebuildLayoutImmediate(stateParent.transform.parent as RectTransform);
                LayoutRebuilder.ForceRebuildLayoutImmediate(upgradesParent.transform.parent as RectTransform);
            }
            Refresh();
        }
        #endregion BUILDING STATE

        #region PROGRESS


        public override void Refresh()
        {
            base.Refresh();
            if (buildingState <= BuildingState.Repairing)
            {
                OnProgress();
            }
        }

        /// <summary>
        /// Lighter than UpdatePendingUpgrades: it only moves progress for slots that have an
        /// upgrade and leaves visibility, headers and icons alone.
        /// </summary>
        private void OnProgress()
        {
            //PendingUpgrades
            for (int i = 0; i < upgrades.Length; ++i)
            {
                BuildingRoom room;
                string upgradeId;
                if (Building.GetRoomUpgradeByID(i, out room, out upgradeId))
                {
                    upgrades[i].SetProgress(room.GetUpgradeProgressPercent(upgradeId));
                }
            }
        }

        private void RareUpdate()
        {
            rareUpdateTimer--;

            UpdateBuildingState();
            UpdateBuildingVisible();
        }

        /// <summary>
        /// Closes the panel when no room has camera focus and the building is no longer visible.
        /// </summary>
        private void UpdateBuildingVisible()
        {
            //Special case when the camera is pointing on a edge of the building is canceled from the light deactivation
            for (int i = 0; i < Building.RoomsCount; i++)
            {
                if (Building.GetRoom(i).IsFocused == true)
                {
                    return;
                }
            }

            if (Building.IsVisible() == false)
            {
                Deactivate();
            }

        }

        #endregion PROGRESS
        public void OpenCompendium()
        {
            // compendiumKey picks the compendium entry; it is passed through unchanged.
            Events.UI.Other.OnCompendiumCall.Invoke(compendiumKey);
        }
    }
}
