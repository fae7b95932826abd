/*
 * Drives a HUD screen of upgrade trees split into category subviews, each holding the upgrade
 * buttons of a few buildings, plus a floating description panel for the selected button. A
 * selection comes from a mouse click (OnUpgradeSelect), from gamepad navigation (OnNavigate, which
 * picks the nearest button in the pushed direction) or from the static TargetUpgrade building ID,
 * which is used when the screen or a subview opens. Each selection runs RefreshDescription, which
 * builds bonus text from the GameData Upgrades and Buildings tables, lists pooled cost markers,
 * shows progress and keeps the panel inside the upgrade area. The buy button and the hold shortcut
 * pass the selected upgrade to a worker-assignment screen through an event, and while that screen
 * is open, navigation and input are forwarded to it. Handlers are attached in OnActivate and
 * PostActivate and removed on deactivation and destruction; progress events update the fill,
 * slider and time text only for the selected upgrade.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Base.GameData;
using Debug = UnityEngine.Debug;

namespace FieldHospital {
    /// <summary>
    /// Upgrade root view controller.
    /// </summary>
    public class CUIUpgrades : HUDView {
        /// <summary>
        /// Hex color string placed inside TextMeshPro rich-text color tags around every highlighted
        /// number and ward name in the bonus text that RefreshDescription builds.
        /// </summary>
        [SerializeField] private string color = "#FFCB45";
        /// <summary>
        /// Name of the ObjectPool pool that supplies cost markers in RefreshDescription; the
        /// markers are parented under costPlace and returned to the pool on the next refresh.
        /// </summary>
        [SerializeField] private string resourceMarkerPool;
        [SerializeField] private GameObject costPlace;

        /// <summary>
        /// Each entry pairs a subview with its category tab and the building IDs it covers. The
        /// list order is the order CycleSubtrees steps through, and relatedBuildings[0] serves as a
        /// fallback target, so each list needs at least one ID.
        /// </summary>
        [SerializeField] private List<UpgradeView> upgradeViews;

        [SerializeField] private TMP_Text upgradeName;
        [SerializeField] private Image upgradeIcon;
        [SerializeField] private Base.TextFormattable upgradeBonuses;

        [SerializeField] [Header("Editor config")]
        private string[] buildingIDs;

        [SerializeField] private float tierRadius;

        [SerializeField] private CUIUpgradeButton buttonPrefab;
        [SerializeField] private CUIDivUpgradeButton divButtonPrefab;
        [SerializeField] private CUIUpgradeButton buttonPrefabTier;
        [SerializeField] private CUIUpgradeConnection connectionPrefab;
        [SerializeField] private Image upgradeFill;
        [SerializeField] private Image upgradeViewIcon;
        [SerializeField] private Image upgradeViewIconDiv1;
        [SerializeField] private Image upgradeViewIconDiv2;
        [SerializeField] private Image shadowBackground;

        [SerializeField] private GameObject buyUpgradeButton;
        [SerializeField] private HUDButton buyUpgradeButtonButton;
        /// <summary>
        /// Cost markers currently shown for the selected upgrade. Their canAfford flags also decide
        /// whether the buy button is interactable and whether the hold shortcut may start a
        /// purchase.
        /// </summary>
        private readonly List<HUDResourceCostElement> _costElements = new List<HUDResourceCostElement>();

        [SerializeField] private GameObject descriptionField;
        [SerializeField] private GameObject descriptionSeparator;

        [SerializeField] private RectTransform upgradeField;
        [SerializeField] private Slider upgradeSlider;
        [SerializeField] private TMP_Text timeText;
        [SerializeField] private TMP_Text upgradeTimeText;
        [SerializeField] private GameObject upgradeTimeParent;

        [SerializeField] private Color availableColor;
        [SerializeField] private Color unavailableColor;
        [SerializeField] private Color unavailableButtonColor;
        [SerializeField] private Image buyButtonImage;
        [SerializeField] private TMP_Text buyButtonText;

        [SerializeField] private Image gamepadImageButton;
        [SerializeField] private HUDDummyControlHelper gamepadButton;

        [SerializeField] private CUIWorkersAssignmentEngineering assigmentView;

        /// <summary>
        /// Reaches the worker-assignment screen through the engineering view's parent chain; the
        /// cast yields null if that parent is of another type.
        /// </summary>
        private CUIWorkersAssignment WorkersAssignment => assigmentView.Parent.SubParent as CUIWorkersAssignment;

        /// <summary>
        /// Upgrade button whose description is open, or null when no description is shown. Methods
        /// below unmark the previous button with SetChoosen(false) before replacing it and mark the
        /// new one with SetChoosen(true).
        /// </summary>
        private CUIUpgradeButton lastSelected;
        /// <summary>
        /// Filled once in Initialize with every CUIUpgradeButton under this view, inactive ones
        /// included. Navigation, lookups and selection all search this array.
        /// </summary>
        private CUIUpgradeButton[] _allUpgrades;

        // Sticky selectable behavior
        private float _inputDelay;
        /// <summary>
        /// Despite its name, this holds a building ID: it is compared with
        /// UpgradeView.relatedBuildings entries and assigned from an upgrade's related_buildings.
        /// Because it is static, it survives closing the screen and decides which subview and
        /// building get focus on the next open.
        /// </summary>
        public static string TargetUpgrade = null;

        /// <summary>
        /// Once SelectBuildingButton sets this, DefaultControl returns this button instead of the
        /// base default, so focus restored by the HUD lands on the chosen upgrade.
        /// </summary>
        private HUDControllableElement defaultButtonToShow = null;
        protected override HUDControllableElement DefaultControl => defaultButtonToShow != null ? defaultButtonToShow : base.DefaultControl;

        private const float ScrollSpeed = .2f;

        /// <summary>
        /// Five-character buffer preset to "99:59". RefreshSliderText overwrites its digit
        /// positions in place and passes the builder straight to TMP_Text.SetText.
        /// </summary>
        private StringBuilder _builder = new StringBuilder("99:59", 5);
        /// <summary>
        /// Raycaster of the enclosing canvas, which Update uses to test which UI elements lie under
        /// the mouse.
        /// </summary>
        private GraphicRaycaster _graphicRaycater;
        /// <summary>
        /// Latch for directional navigation: it is set on the first performed move and cleared only
        /// when the action is canceled, so holding a direction moves one step.
        /// </summary>
        private bool lastNavigate = false;

        /// <summary>
        /// Initializes the <see cref="CUIUpgrades"/> class.
        /// </summary>
        public override void Initialize() {
            base.Initialize();
            // Passing true includes inactive children, so buttons in currently hidden subviews are
            // found too; each button then receives a reference back to this controller.
            _allUpgrades = GetComponentsInChildren<CUIUpgradeButton>(true);
            foreach (CUIUpgradeButton c in _allUpgrades) {
                c.Initialize(this);
            }

            _graphicRaycater = GetComponentInParent<GraphicRaycaster>();
        }

        /// <summary>
        /// An action to take when activating the object.
        /// </summary>
        protected override void OnActivate() {
            // These four subscriptions are paired with UnsubscribeEvents, which runs on
            // deactivation and destruction; OnButtonUpdate is subscribed separately in
            // PostActivate.
            Events.UI.Other.OnTaskViewClose += OnAssigmentViewClose;
            Events.UI.Other.OnCallTaskEngineerView += OnAssigmentViewOpen;
            Events.UI.Other.OnCompendiumShow += TurnOnActionBlocker;
            Events.UI.Other.OnCompendiumClose += TurnOffActionBlocker;
        }

        /// <summary>
        /// Activates the building view based on id
        /// </summary>
        public override void ActivateSubView(int index, bool force = false) {
            base.ActivateSubView(index, force);

            // Change selected building
            foreach (UpgradeView u in upgradeViews) {
                // Only the entry whose view is the newly activated subview gets its tab lit; every
                // other category tab is switched off further down.
                if (u.view == subViews[index]) {
                    // Seeds a target for a fresh session with the first building of this view, so
                    // the gamepad branch has something to select.
                    if (TargetUpgrade == null) {
                        TargetUpgrade = u.relatedBuildings[0];
                    }
                    u.categoryButton.SetActivityVisuals(true);
                    // With a gamepad, a button is always picked and described so that focus
                    // exists. With a mouse, the description and buy button are hidden until the
                    // player clicks something.
                    if (PlayerAgentBase.GamepadInUse) {
                        SelectBuildingButton(TargetUpgrade, u);
                        continue;
                    }

                    descriptionField.SetActive(false);
                    ToggleBuyUpgradeButton(false);
                    if (lastSelected) lastSelected.SetChoosen(false);
                    lastSelected = null;
                    continue;
                }

                u.categoryButton.SetActivityVisuals(false);
            }
        }

        /// <summary>
        /// Unsubscribes from all the events.
        /// </summary>
        private void UnsubscribeEvents() {
            // Removes every handler added by OnActivate and PostActivate, including the progress
            // handler.
            Events.Building.Upgrade.OnButtonUpdate -= UpdateFillUpgrade;
            Events.UI.Other.OnTaskViewClose -= OnAssigmentViewClose;
            Events.UI.Other.OnCallTaskEngineerView -= OnAssigmentViewOpen;
            Events.UI.Other.OnCompendiumShow -= TurnOnActionBlocker;
            Events.UI.Other.OnCompendiumClose -= TurnOffActionBlocker;
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            UnsubscribeEvents();
        }

        protected override void OnDeactivate() {
            UnsubscribeEvents();
            // Deactivate workers upgrade screen (in case of opening with shortcut)
            if (WorkersAssignment.isActiveAndEnabled) WorkersAssignment.Deactivate();
            if (lastSelected) lastSelected.SetChoosen(false);

            lastSelected = null;
        }

        /// <summary>
        /// An action to take after activating the node.
        /// </summary>
        protected override void PostActivate() {
            base.PostActivate();
            Events.Building.Upgrade.OnButtonUpdate += UpdateFillUpgrade;
            // Order matters: OnButtonUpdate is attached first, then the subview holding
            // TargetUpgrade is opened, and finally any dim backdrop left by the worker-assignment
            // view is cleared.
            RefreshButtonSelection();
            OnAssigmentViewClose();
        }

        private void RefreshButtonSelection() {
            // Finds the subview whose relatedBuildings contains TargetUpgrade and activates it; if
            // no view lists that ID, nothing is activated.
            foreach (UpgradeView u in upgradeViews) {
                foreach (string bd in u.relatedBuildings) {
                    if (bd != TargetUpgrade) continue;
                    for (int i = 0; i < subViews.Length; i++) {
                        if (subViews[i] != u.view) continue;
                        ActivateSubView(i);
                        if (PlayerAgentBase.GamepadInUse) {
                            SelectBuildingButton(TargetUpgrade, u);
                            break;
                        }

                        descriptionField.SetActive(false);
                        ToggleBuyUpgradeButton(false);
                        if (lastSelected) lastSelected.SetChoosen(false);
                        lastSelected = null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="CUIUpgrades"/> on refresh event.
        /// </summary>
        protected override void OnRefresh() {
            if (lastSelected) {
                RefreshDescription(lastSelected);
            }
        }

        protected override void Update() {
            base.Update();

            // Hover tracking only applies to mouse play; with a gamepad in use, or with no mouse
            // device, the selection is left alone.
            if (PlayerAgentBase.GamepadInUse || Mouse.current == null) {
                return;
            }

            if (lastSelected == null) {
                return;
            }

            // Builds a pointer event at the current mouse position every frame and raycasts it
            // through this canvas; the result list comes from a generic pool and is returned at
            // the end.
            var pointerData = new PointerEventData(EventSystem.current);
            pointerData.position = Mouse.current.position.ReadValue();
            List<RaycastResult> raycastResults = ObjectPool.GetFromGenericPool<List<RaycastResult>>();
            _graphicRaycater.Raycast(pointerData, raycastResults);
            // The selection stays open while any hit object lies inside either the description
            // panel or the upgrade tree area; the first such hit ends the scan.
            bool needsToClose = true;
            foreach (var result in raycastResults){
                GameObject uiObj = result.gameObject;
                if (uiObj.transform.IsAmongChildrenOf(descriptionField.transform)){
                    needsToClose = false;
                    break;
                }

                if (uiObj.transform.IsAmongChildrenOf(upgradeField)){
                    needsToClose = false;
                    break;
                }
            }

            // The pointer is over neither area: the button is unmarked, the description hidden,
            // and both the subview's and the EventSystem's selection are cleared so no highlight
            // remains.
            if (needsToClose)
            {
                lastSelected.SetChoosen(false);
                descriptionField.SetActive(false);
                lastSelected = null;
                ActiveSubview.Select(null, false);
                EventSystem.current.SetSelectedGameObject(null);
            }

            ObjectPool.ReturnToGenericPool(raycastResults);
        }

        #region Actions panel

        /// <summary>
        /// Prepares the worker upgrade screen for upgrading building.
        /// </summary>
        /// <param name="upgradeButton">Building that should be upgraded.</param>
        public void PrepareToUpgradeWindow(CUIUpgradeButton upgradeButton) {
            // The building is looked up from the button's RoomID. The event carries the upgrade
            // key, that building's ID and the button's remaining time to the worker-assignment
            // screen; OnAssigmentViewOpen reacts to the same event here.
            BuildingRoom building = FindBuildingRoom(upgradeButton.RoomID);
            Events.UI.Other.OnCallTaskEngineerView.Invoke(upgradeButton.UpgradeKey, building.BuildingID,
                upgradeButton.GetRemainingTime());
        }

        /// <summary>
        /// Reaction to open the workers view.
        /// </summary>
        /// <param name="upgradeKey">Upgrade key.</param>
        /// <param name="buildingId">Id building being upgraded.</param>
        /// <param name="time">Remaining time.</param>
        private void OnAssigmentViewOpen(string upgradeKey, string buildingId, int time) {
            // Only the dim backdrop is turned on here; the event arguments are used by the
            // worker-assignment screen itself.
            shadowBackground.enabled = true;
        }

        /// <summary>
        /// Reaction to close the worker view.
        /// </summary>
        private void OnAssigmentViewClose() {
            shadowBackground.enabled = false;
        }


        private void TurnOnActionBlocker(HUDCompendiumEntry compendium, bool stackable) {
            // Opening a compendium entry hides the description and deselects the button but keeps
            // lastSelected, so TurnOffActionBlocker can bring the selection back.
            CancelUpgradeSelection();
        }

        private void TurnOffActionBlocker(List<HUDCompendiumEntry> compendiums) {
            RestoreLastSelectedButton();
            // If nothing was selected before the compendium opened, a gamepad player would have no
            // focus, so the target building is selected again.
            if (PlayerAgentBase.GamepadInUse && lastSelected == null) {
                RefreshButtonSelection();
            }
        }

        #endregion

        /// <summary>
        /// True while the worker-assignment screen is open; the navigation and input handlers
        /// forward to that screen in this case.
        /// </summary>
        public bool PlayerAssigningWorker => WorkersAssignment.gameObject.activeSelf;

        public void CancelAssigningWorker() {
            WorkersAssignment.Deactivate();
            shadowBackground.enabled = false;

            if (lastSelected == null) return;

            // After the assignment screen closes, the upgrade may have started, so visibility,
            // progress and time are read again for the selected button.
            RefreshSliderVisibility();
            if (lastSelected) {
                upgradeSlider.value = lastSelected.GetUpgradeProgressPercent();
                RefreshSliderText();
            }
        }

        private void RefreshSliderVisibility() {
            if (lastSelected == null && lastSelected == null) return;

            bool isUpgrading = lastSelected.IsUpgrading();
            if (upgradeSlider.gameObject.activeSelf != isUpgrading) {
                upgradeSlider.gameObject.SetActive(isUpgrading);
            }

            // A Metadata value of 1 is treated as unlocked elsewhere in this class; any other
            // value counts as locked, meaning not yet bought.
            bool isLocked = ((PlayerHuman) PlayersManager.GetPlayerAgent(0)).Metadata[lastSelected.UpgradeKey] != 1;

            (bool divUpgrading, bool enoughResources) = (lastSelected.IsDivUpgrading(),
                DebugConsole.GetCheat("leavemealoan") > 0 || _costElements.All(c => c.canAfford));

            // Show buy upgrade button and cost place
            bool buyState = isLocked && !isUpgrading && lastSelected.AvailableToBuy && !divUpgrading;
            // The buy button and cost list appear only for a locked upgrade that is not upgrading,
            // not part of a running divided upgrade, and marked AvailableToBuy. Each one is
            // toggled only when its current state differs.
            if (buyUpgradeButton.gameObject.activeSelf != buyState) {
                ToggleBuyUpgradeButton(buyState);
            }

            if (costPlace.gameObject.activeSelf != buyState) {
                costPlace.SetActive(buyState);
            }

            bool timeState = isLocked && !isUpgrading && !divUpgrading;
            if (upgradeTimeParent.activeSelf != timeState) {
                upgradeTimeParent.SetActive(buyState);
            }

            // Interactivity is separate from visibility. A shown button is disabled when the
            // upgrade is Blocked or any cost marker cannot be afforded, unless the debug cheat
            // queried through DebugConsole.GetCheat is positive; for example, one unaffordable
            // marker among three greys the button out.
            bool canBuy = true;
            if (lastSelected != null) {
                canBuy = !lastSelected.Blocked && enoughResources;
            }

            buyUpgradeButtonButton.Interactable = canBuy;
            RefreshAvailabilityOfButton(!canBuy);
        }

        private void RefreshSliderText() {
            if (lastSelected == null) return;
            // Splits the remaining seconds into minutes and seconds; for example, 125 s gives min
            // 2 and totalSec 5. Minutes are written into characters 0–1 and seconds into
            // characters 3–4 with '0' as fill, so the colon at index 2 stays in place.
            int totalSec = lastSelected.GetRemainingTime();
            int min = totalSec / 60;
            totalSec = totalSec % 60;
            _builder.FillIntToStringBuilder(min, 0, 1, false);
            _builder.FillIntToStringBuilder(totalSec, 3, 4, false, '0');

            // The same buffer is pushed to both the slider label and the time label under the buy
            // button.
            timeText.SetText(_builder);
            upgradeTimeText.SetText(_builder);
        }

        private void SelectBuildingButton(string upgradeBuilding, UpgradeView viewToShow) {
            PlayerHuman player = (PlayerHuman) PlayersManager.GetPlayerAgent(0);
            CUIUpgradeButton viewButton = null;
            // The previous button is unmarked first, so the early return below still leaves no
            // stale highlight on screen.
            if (lastSelected) lastSelected.SetChoosen(false);
            // When the target building belongs to another view, an upgrade already running in this
            // view is preferred. Otherwise the best button of the view's first building is used,
            // falling back to any button with that room ID.
            if (!viewToShow.relatedBuildings.Contains(upgradeBuilding)) {
                viewButton = GetEarliestButtonFromView(viewToShow);
                if (viewButton == null) {
                    viewButton = GetUpgradeButtonByBuilding(viewToShow.relatedBuildings[0], true);
                }
            }
            else {
                BuildingRoom building = player.Actors.FindBuildingRoom(upgradeBuilding);
                if (building == null) {
                    return;
                }

                // A building with construction pending has an active upgrade, and that upgrade's
                // button is picked so the gamepad lands on the running upgrade.
                if (building.ConstructionPending) {
                    foreach (CUIUpgradeButton upgradeButton in _allUpgrades) {
                        if (building.IsCurrentlyUpgrading(upgradeButton.UpgradeKey)) {
                            viewButton = upgradeButton;
                            break;
                        }
                    }
                }
            }

            if (viewButton == null) {
                viewButton = GetUpgradeButtonByBuilding(upgradeBuilding);
            }

            // defaultButtonToShow is set before ForceSelect because DefaultControl reads it.
            // lastSelected is set before RefreshDescription so that the progress section describes
            // this button.
            if (viewButton != null) {
                defaultButtonToShow = viewButton.Button;
                DefaultControl.ForceSelect();
                lastSelected = viewButton;
                RefreshDescription(viewButton);
                viewButton.SetChoosen(true);
            }
        }

        /// <summary>
        /// Returns the button a player most likely wants next for a building: the next tier up or
        /// the first unbought available upgrade, and otherwise the building's first button.
        /// </summary>
        private CUIUpgradeButton GetUpgradeButtonByBuilding(string upgradeBuilding, bool getEvenFirstButton = false) {
            CUIUpgradeButton selected = null;
            PlayerHuman player = (PlayerHuman) PlayersManager.GetPlayerAgent(0);
            BuildingRoom building = player.Actors.FindBuildingRoom(upgradeBuilding);

            // For a building the player does not have, getEvenFirstButton returns the first button
            // whose RoomID equals the given string; without that flag, the result is null.
            if (building == null) {
                if (getEvenFirstButton) {
                    foreach (CUIUpgradeButton btn in _allUpgrades) {
                        if (btn.RoomID == upgradeBuilding) return btn;
                    }
                }
                else {
                    return null;
                }
            }

            // Get all upgrade button from that building
            List<CUIUpgradeButton> buttons = ObjectPool.GetFromGenericPool<List<CUIUpgradeButton>>();
            // Buttons are kept in _allUpgrades order, which is their child order in the hierarchy,
            // so "first" below means first in that order.
            foreach (CUIUpgradeButton btn in _allUpgrades) {
                if (btn.RoomID == building.BuildingID) {
                    buttons.Add(btn);
                }
            }

            foreach (CUIUpgradeButton btn in buttons) {
                // Example: a building at UpgradeTier 1 with tier buttons for levels 1, 2 and 3, in
                // that order, picks level 2, the first level above the current tier.
                if (BuildingRoom.IsTierUpgrade(btn.UpgradeKey, out int tierLvl)) {
                    // Check next tier
                    if (building.UpgradeTier < tierLvl) {
                        selected = btn;
                        break;
                    }
                }
                else {
                    // Check next available button
                    if (player.Metadata[btn.UpgradeKey] == 0 && btn.AvailableToBuy) {
                        selected = btn;
                        break;
                    }
                }
            }

            // Could not find
            if (selected == null && buttons.Count > 0) {
                // When nothing qualifies, for instance because everything is bought, the
                // building's first button is shown instead.
                selected = buttons[0];
            }

            ObjectPool.ReturnToGenericPool(buttons);
            return selected;
        }

        /// <summary>
        /// Among the view's buildings with construction pending, picks the currently upgrading
        /// button with the lowest CurrentFill; returns null when nothing in the view is upgrading.
        /// </summary>
        private CUIUpgradeButton GetEarliestButtonFromView(UpgradeView viewToShow) {
            PlayerHuman player = (PlayerHuman) PlayersManager.GetPlayerAgent(0);
            CUIUpgradeButton selected = null;
            List<BuildingRoom> rooms = ObjectPool.GetFromGenericPool<List<BuildingRoom>>();
            foreach (string building in viewToShow.relatedBuildings) {
                // FindBuildingRoom can return null for rooms the player lacks; those entries stay
                // in the list and are skipped below.
                rooms.Add(player.Actors.FindBuildingRoom(building));
            }

            foreach (BuildingRoom room in rooms) {
                if (room == null) {
                    continue;
                }

                if (room.ConstructionPending) {
                    // Scans every button, not only the view's. For example, two running upgrades
                    // at fill 0.6 and 0.2 yield the one at 0.2.
                    foreach (CUIUpgradeButton upgradeButton in _allUpgrades) {
                        if (room.IsCurrentlyUpgrading(upgradeButton.UpgradeKey)) {
                            if (selected != null) {
                                if (upgradeButton.CurrentFill < selected.CurrentFill) {
                                    selected = upgradeButton;
                                }
                            }
                            else {
                                selected = upgradeButton;
                            }
                        }
                    }
                }
            }

            ObjectPool.ReturnToGenericPool(rooms);
            return selected;
        }

        public BuildingRoom FindBuildingRoom(string roomID) {
            // Unlike the other lookups in this class, this one passes true as the second argument
            // to FindBuildingRoom and casts the agent to PlayerGameAgent.
            return ((PlayerGameAgent) PlayersManager.GetPlayerAgent(0)).Actors.FindBuildingRoom(roomID,true);
        }

        private void UpdateFillUpgrade(float value, string upgradeName) {
            // Progress events arrive for every upgrade; only the selected one updates the fill
            // image, slider, button states and time text.
            if (lastSelected == null || lastSelected.UpgradeKey != upgradeName) {
                return;
            }

            upgradeFill.fillAmount = value;
            upgradeSlider.value = value;
            RefreshSliderVisibility();
            RefreshSliderText();
        }

        #region BuyUpgrade

        public void PrepareUpgrade() {
            // PrepareUpgrade does nothing without a selection or for a Blocked upgrade; otherwise
            // it opens the worker-assignment screen.
            if (lastSelected == null || lastSelected.Blocked) {
                return;
            }
            
            if (lastSelected != null) PrepareToUpgradeWindow(lastSelected);
        }

        #endregion

        public void CancelUpgradeSelection() {
            // Called when a compendium opens. Connection lines are hidden and the button is
            // deselected, but lastSelected and its chosen mark remain.
            if (lastSelected) {
                lastSelected.SwitchConnections(false);
                descriptionField.SetActive(false);
                lastSelected.Button.Deselect();
            }
        }

        public void RestoreLastSelectedButton() {
            if (lastSelected) {
                // Counterpart of CancelUpgradeSelection: focus is forced back only if it was lost,
                // and the connection lines and description reappear. With no selection, the
                // description stays hidden.
                if (!lastSelected.Button.IsSelected) lastSelected.Button.ForceSelect();
                lastSelected.SwitchConnections(true);
                descriptionField.SetActive(true);
                return;
            }

            descriptionField.SetActive(false);
        }

        public void CheckConnectionsOfUpgrade(CUIUpgradeButton upgrade) {
            // Hides the connection lines of the previous selection when a different button is
            // about to show its own.
            if (lastSelected && lastSelected != upgrade) {
                lastSelected.SwitchConnections(false);
            }
        }

        public void RefreshDescription(CUIUpgradeButton upgrade) {
            // Rebuilds the whole panel for the given button in this order: icon, name, bonus text,
            // costs, progress and screen position. The layout rebuild at the end needs all content
            // set first.
            descriptionField.SetActive(true);

            // Divided buttons show their art in the left or right half-frame, and the single icon
            // and the other half are hidden. Plain buttons use the single icon only.
            if (upgrade.Divided) {
                if (upgrade.IsLeft) {
                    upgradeViewIconDiv1.sprite = upgrade.MainArt.sprite;
                    upgradeViewIconDiv1.transform.parent.gameObject.SetActive(true);
                    upgradeViewIconDiv2.transform.parent.gameObject.SetActive(false);
                    upgradeViewIcon.gameObject.SetActive(false);
                }
                else {
                    upgradeViewIconDiv2.sprite = upgrade.MainArt.sprite;
                    upgradeViewIconDiv2.transform.parent.gameObject.SetActive(true);
                    upgradeViewIconDiv1.transform.parent.gameObject.SetActive(false);
                    upgradeViewIcon.gameObject.SetActive(false);
                }
            }
            else {
                upgradeViewIconDiv1.transform.parent.gameObject.SetActive(false);
                upgradeViewIconDiv2.transform.parent.gameObject.SetActive(false);
                upgradeViewIcon.gameObject.SetActive(true);
                upgradeViewIcon.sprite = upgrade.MainArt.sprite;
            }

            // Markers from the previous selection go back to the pool before new ones are created
            // further down.
            foreach (HUDResourceCostElement element in _costElements) {
                ObjectPool.ReturnToPool(element);
            }

            _costElements.Clear();

            upgradeName.text = upgrade.LocalisedName;

            Sprite icon = IconContainer.FindIcon(upgrade.UpgradeKey);
            if (icon && upgradeIcon != null) {
                upgradeIcon.sprite = icon;
            }

            string bonusesText = "";

            // Find bonuses
            if (BuildingRoom.IsTierUpgrade(upgrade.UpgradeKey, out int tierLvl)) {
                string ward = Base.GameData.Lang[GetRoomNameLockit(upgrade.RoomID)];
                string textToConcat = "• " + Base.GameData.Lang[upgrade.UpgradeKey + "_bonus"];
                if (textToConcat.Contains("%b")) {
                    textToConcat = textToConcat.Replace("%b", "<color=" + color + ">" + ward + "</color>");
                }

                bonusesText += textToConcat;
                // Example: tierLvl 1 for related building "X" reads row "X_t2" and compares it
                // with "X_t1". With tierLvl 0, prevTierId stays empty and counts are shown as they
                // are.
                string tierId = $"{Upgrades[upgrade.UpgradeKey].related_buildings}_t{tierLvl + 1}";
                string prevTierId = tierLvl > 0
                    ? $"{Upgrades[upgrade.UpgradeKey].related_buildings}_t{tierLvl}"
                    : "";

                string[] types = Buildings[tierId].slot_type_cell;
                string[] count = Buildings[tierId].slot_count_cell;

                for (int i = 0; i < types.Length; i++) {
                    string type = types[i];
                    string value = count[i];
                    // Zero counts and working slots are skipped. For buildings other than
                    // staff_lodging, slot names are switched to their work-slot keys before
                    // localization.
                    if (value == "0" || type == "working_slots") continue;

                    if (Upgrades[upgrade.UpgradeKey].related_buildings != "staff_lodging") {
                        ChangeValueNameToStaff(type, ref type);
                    }

                    type = "• " + Base.GameData.Lang[type];
                    if (!string.IsNullOrEmpty(prevTierId)) {
                        int before;
                        int.TryParse(Buildings[prevTierId].slot_count_cell[i], out before);
                        int.TryParse(value, out int current);
                        // Only the increase is shown: 2 slots before and 5 now shows 3. No
                        // increase, or an unparsable current count, skips the row.
                        int add = current - before;
                        if (add <= 0) continue;
                        value = add.ToString();
                    }

                    // Rows whose localized text has no %v placeholder are dropped. Otherwise the
                    // number and any ward name are colored, and the row is appended on a new line.
                    if (type.Contains("%v")) {
                        value = "<color=" + color + ">" + value + "</color>";
                        type = type.Replace("%v", value);
                        if (type.Contains("%b")) {
                            string wardName = "<color=" + color + ">" +
                                              Base.GameData.Lang[GetRoomNameLockit(upgrade.RoomID)] + "</color>";
                            type = type.Replace("%b", wardName);
                        }
                        if (bonusesText.Length > 0) bonusesText += "\n";
                        bonusesText += type;
                    }
                }
            }

            // Collects every upgrade whose param is "tier", then keeps only level-1 tier upgrades
            // of the buildings this upgrade relates to. Their related_buildings become the
            // buildings each effect line is reported for.
            List<KeyValuePair<string, string>> searches = ObjectPool.GetFromGenericPool<List<KeyValuePair<string, string>>>();
            List<string> matches = ObjectPool.GetFromGenericPool<List<string>>();
            searches.Add(new KeyValuePair<string, string>("param", "tier"));
            // Find all tier upgrades
            Upgrades.GetAllMatches(searches, ref matches);

            List<string> onlyRelatedBuildings = ObjectPool.GetFromGenericPool<List<string>>();
            onlyRelatedBuildings.AddRange(Upgrades[upgrade.UpgradeKey].related_buildings_cell);

            for (int m = matches.Count - 1; m >= 0; m--) {
                // Exclude upgrades other than level 1
                if (Upgrades[matches[m]].value_int != 1) {
                    matches.RemoveAt(m);
                    continue;
                }

                if (!onlyRelatedBuildings.Contains(Upgrades[matches[m]].related_buildings)) {
                    matches.RemoveAt(m);
                }
            }

            // When all three of these keys remain, they are replaced by a single entry, so the
            // effect lines are written once for that entry instead of three times.
            if (matches.Contains("RWH_U1") && matches.Contains("GWH_U1") && matches.Contains("BWH_U1")) {
                matches.Remove("RWH_U1");
                matches.Remove("GWH_U1");
                matches.Remove("BWH_U1");
                matches.Add("ADM_U0");
            }

            // Effects are paired by index between the param and value cells. Extra entries in the
            // longer array are ignored, and the tier parameter was already handled above.
            string[] upgParams = Upgrades[upgrade.UpgradeKey].param_cell;
            string[] upgValues = Upgrades[upgrade.UpgradeKey].value_cell;

            for (int k = 0; k < upgParams.Length && k < upgValues.Length; k++) {
                if (upgParams[k] == "tier") continue;
                foreach (string m in matches) {
                    string key = upgParams[k];
                    string value = upgValues[k];

                    // Production-station effects are reported only for the building that owns
                    // them; for example, red_med_production_slots appears for pharmacy and is
                    // skipped for every other matched building.
                    if (!CheckProductionSlotEffect(key, Upgrades[m].related_buildings)) continue;

                    if (Upgrades[m].related_buildings != "staff_lodging") {
                        ChangeValueNameToStaff(key, ref key);
                    }

                    bool hasComma = value.Contains(",");

                    // Values that parse as numbers become a bullet plus a localized effect;
                    // non-numeric values are treated further down as a localization key of their
                    // own.
                    if (double.TryParse(value, NumberStyles.Any, FloatParseInfo, out double result)) {
                        // Plain numbers are shown as they are and a zero is skipped; if the
                        // localized text has no %v, the number is appended after it.
                        if (!hasComma) {
                            if (result == 0f) continue;
                            string resStr = result.ToString();
                            key = "• " + Base.GameData.Lang[key];
                            if (key.Contains("%v")) key = key.Replace("%v", "<color=" + color + ">" + resStr + "</color>");
                            else {
                                key += " " + resStr;
                            }

                            if (key.Contains("%b"))
                                key = key.Replace("%b", "<color=" + color + ">" +
                                                        Base.GameData.Lang[GetRoomNameLockit(m)] + "</color>");
                        }
                        else {
                            // Values containing a comma are handled as multipliers: 1.5 uses the
                            // "_up" text with 50, 0.5 uses the "_down" text with 50, and exactly 1
                            // or 0 is skipped.
                            bool plus = result > 1;
                            if (result == 0f) continue;
                            result -= 1f;
                            if (result == 0f) continue;
                            if (result < 0) result *= -1f;
                            string resStr = (result * 100).ToString();
                            string txt = Base.GameData.Lang[key + (plus ? "_up" : "_down")];
                            key = "• " + txt;

                            if (key.Contains("%v")) key = key.Replace("%v", "<color=" + color + ">" + resStr + "</color>");
                            else {
                                key += " " + resStr;
                            }

                            if (key.Contains("%b"))
                                key = key.Replace("%b", "<color=" + color + ">" +
                                                        Base.GameData.Lang[GetRoomNameLockit(m)] + "</color>");
                        }

                        if (bonusesText.Length > 0) bonusesText += "\n";
                        bonusesText += key;
                    }
                    else {
                        // The text is added only if the bonus text does not already contain it,
                        // which stops several matched buildings from repeating the same line.
                        if (string.IsNullOrEmpty(value)) continue;
                        key = Base.GameData.Lang[value];
                        if (key.Contains("%b"))
                            key = key.Replace("%b", "<color=" + color + ">" +
                                                    Base.GameData.Lang[GetRoomNameLockit(m)] + "</color>");
                        if (bonusesText.Length > 0) bonusesText += "\n";
                        if (bonusesText.Contains(key)) continue;
                        bonusesText += "• " + key;
                    }
                }
            }

            // Upgrades marked "Blocked" in FSM.TempData get the story-lock notice as their first
            // line.
            if (FSM.TempData.GetString(upgrade.UpgradeKey) == "Blocked") {
                bonusesText = Base.GameData.Lang["HUD_Upgrade_StoryLocked"] + "\n" + bonusesText;
            }

            upgradeBonuses.SetText(bonusesText);

            // Creates cost
            bool unlocked = (((PlayerHuman) PlayersManager.GetPlayerAgent(0)).Metadata[upgrade.UpgradeKey] == 1);

            // Costs are listed only while the upgrade is not unlocked (Metadata not 1). Zero
            // entries are skipped, and amounts are truncated to int for display.
            if (!unlocked) {
                foreach (KeyValuePair<string, double> res in PlayerResourcesContainer.DecodeResourceCosts(Upgrades[upgrade.UpgradeKey]
                    .build_cost_cell)) {
                    if (res.Value == 0) continue;
                    // Each marker is reparented under costPlace at unit scale and kept in
                    // _costElements, so the affordability checks and the next refresh can reach
                    // it.
                    HUDResourceCostElement el = ObjectPool.GetFromPool(resourceMarkerPool).GetComponent<HUDResourceCostElement>();
                    el.SetResource(res.Key, (int) res.Value);
                    el.transform.SetParent(costPlace.transform);
                    el.transform.localScale = Vector3.one;
                    _costElements.Add(el);
                }
            }

            upgradeFill.fillAmount = upgrade.CurrentFill;
            // Runs only when a selection exists; callers that pass a new button assign
            // lastSelected first, so these values match the described button.
            if (lastSelected) {
                upgradeSlider.value = lastSelected.GetUpgradeProgressPercent();
                RefreshSliderVisibility();
                RefreshSliderText();
            }

            // Position the field

            Rect upWindow = upgradeField.GetWorldRect();


            // The panel starts at the button's position. The forced layout rebuilds make the world
            // rects read next reflect the new text and costs.
            descriptionField.transform.position = upgrade.transform.position;
            LayoutRebuilder.ForceRebuildLayoutImmediate(upgradeField.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(upgradeBonuses.transform.parent as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(upgradeName.transform.parent as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(costPlace.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(descriptionField.transform as RectTransform);

            // First clamp it to the right
            var rTransform = descriptionField.transform as RectTransform;
            if (rTransform != null) {
                Vector2 pivot = new Vector2(0, 1);

                Rect descView = rTransform.GetWorldRect();
                // If the panel spills past the right edge of the upgrade area, it moves left by
                // its own width. If its bottom falls more than 50 units below the area's bottom,
                // it moves up by its height.
                if (descView.xMax >= upWindow.xMax) {
                    descriptionField.transform.position += new Vector3(-descView.size.x, 0, 0);
                    pivot.x = 1;
                }

                if (descView.yMin <= (upWindow.yMin - 50)) {
                    descriptionField.transform.position += new Vector3(0, descView.size.y, 0);
                    pivot.y = 0;
                }

                // The icon frame is anchored to the corner that matches the flips, for example (1,
                // 0) after both moves, so it stays at the corner nearest the button.
                var iconRT = upgradeViewIcon.transform.parent as RectTransform;
                if (iconRT != null) {
                    iconRT.anchorMin = pivot;
                    iconRT.anchorMax = pivot;
                    iconRT.anchoredPosition = Vector2.zero;
                }
            }

            ObjectPool.ReturnToGenericPool(searches);
            ObjectPool.ReturnToGenericPool(matches);
            ObjectPool.ReturnToGenericPool(onlyRelatedBuildings);
        }

        /// <summary>
        /// Gets the name of the room to show in upgrades
        /// </summary>
        /// <param name="roomID">Id of the room</param>
        /// <returns>Formatted lockit name to show</returns>
        private string GetRoomNameLockit(string roomID) {
            // The three ward IDs map straight to title keys. Other IDs are looked up in Buildings
            // by id_no_tier, and if that fails, the room ID itself is returned and later used as a
            // localization key.
            string lockit = roomID switch {
                "hospital_surgical_ward" => "T_ward_red_title",
                "hospital_chemical_ward" => "T_ward_green_title",
                "hospital_psychological_ward" => "T_ward_blue_title",
                _ => null
            };

            if (!string.IsNullOrEmpty(lockit)) {
                return lockit;
            }

            string bid = Buildings.GetMatch("id_no_tier", roomID);
            if (!string.IsNullOrEmpty(bid)) {
                return Buildings[bid].building_name_lockit;
            }

            return roomID;
        }

        /// <summary>
        /// Only these five slot names are renamed; any other name leaves changedName untouched,
        /// which the callers rely on because they pass the same variable as both arguments.
        /// </summary>
        private void ChangeValueNameToStaff(string mainValueName, ref string changedName) {
            switch (mainValueName) {
                case "nurse_slots": {
                    changedName = "nurse_work_slots";
                    break;
                }
                case "doctor_red_slots": {
                    changedName = "doctor_red_work_slots";
                    break;
                }
                case "doctor_green_slots": {
                    changedName = "doctor_green_work_slots";
                    break;
                }
                case "doctor_blue_slots": {
                    changedName = "doctor_blue_work_slots";
                    break;
                }
                case "medic_slots": {
                    changedName = "medic_work_slots";
                    break;
                }
            }
        }

        private bool CheckProductionSlotEffect(string effect, string building) {
            // Effects not listed here apply to every building and return true.
            switch (effect) {
                case "production_stations_alcohol":
                    return building == "engineering_depot";
                case "production_stations_food":
                    return building == "engineering_depot";
                case "red_med_production_slots":
                    return building == "pharmacy";
                case "green_med_production_slots":
                    return building == "pharmacy";
                case "blue_med_production_slots":
                    return building == "pharmacy";
                default:
                    return true;
            }
        }

        public void OnUpgradeSelect(CUIUpgradeButton upgrade) {
            // Switching to a different button unmarks the old one and hides its panel before the
            // new description opens.
            if (lastSelected != null && lastSelected != upgrade) {
                lastSelected.SetChoosen(false);
                descriptionField.SetActive(false);
            }

            lastSelected = upgrade;
            RefreshDescription(upgrade);
            lastSelected.SetChoosen(true);
        }

        public override void OnNavigate(InputAction.CallbackContext context) {
            base.OnNavigate(context);

            // Releasing the direction resets the latch, so the next press can move again.
            if (context.canceled) {
                lastNavigate = false;
                return;
            }

            if (context.performed == false) return;

            // While the worker-assignment screen is open, it takes the navigation instead.
            if (PlayerAssigningWorker) {
                WorkersAssignment.OnNavigate(context);
                return;
            }

            // Navigation is ignored until unscaled time reaches _inputDelay.
            if (Time.unscaledTime < _inputDelay) {
                return;
            }

            // Read value
            Vector2 pos = context.ReadValue<Vector2>();
            // Small stick deflections are ignored; the rest is snapped per axis to -1, 0 or 1, so
            // (0.7, 0.05) becomes (1, 0).
            if (pos.sqrMagnitude < 0.1f) {
                return;
            }

            pos.x = pos.x < -0.1f ? -1 : pos.x > 0.1f ? 1 : 0;
            pos.y = pos.y < -0.1f ? -1 : pos.y > 0.1f ? 1 : 0;

            if (lastNavigate) {
                return;
            }

            lastNavigate = true;

            // The search starts from the button the active subview has focused, or from the first
            // button when none matches.
            CUIUpgradeButton current = GetCurrentUpgradeButton();

            float dp = 0f, mx = 0f;
            CUIUpgradeButton neighbour = null;
            foreach (CUIUpgradeButton u in _allUpgrades) {
                if (u == current) {
                    continue;
                }

                if (!u.gameObject.activeInHierarchy) {
                    continue;
                }

                // Candidates are compared by direction, as the dot product of the input with the
                // normalized offset, which must be at least ScrollSpeed (0.2), and by squared
                // distance.
                Vector3 dif = u.transform.position - current.transform.position;
                Vector3 difn = dif.normalized;
                float newDP = Vector3.Dot(pos, difn);

                // Not the proper direction
                if (newDP < ScrollSpeed) {
                    continue;
                }

                float newMx = dif.sqrMagnitude;
                // A candidate wins if it is the first one, or at least half as aligned and more
                // than 3 squared units closer, or better aligned and less than twice as far.
                // Example with input (1,0): A at (100,0) gives dp 1 and mx 10000; B at (50,50)
                // gives dp 0.71 > 0.5 and 5000 < 9997, so B replaces A. Results depend on scan
                // order.
                if (neighbour == null || (newDP > dp / 2f && mx - 3f > newMx) || (newDP > dp && mx * 2f > newMx)) {
                    neighbour = u;
                    dp = newDP;
                    mx = newMx;
                }
            }

            if (neighbour) {
                neighbour.Button.ForceSelect();
                OnUpgradeSelect(neighbour);
            }
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context) {
            // While workers are being assigned, actions go to that screen. Otherwise a performed
            // action activates the selected button and is consumed even when nothing is selected.
            if (PlayerAssigningWorker) return WorkersAssignment.TryInvokeOnAction(context);

            if (context.performed) {
                if (lastSelected != null) lastSelected.OnSelect();
                return true;
            }

            return base.TryInvokeOnAction(context);
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context) {
            if (PlayerAssigningWorker) return WorkersAssignment.TryInvokeInput(type, context);
            // Buy upgrade shortcut
            if (type == INPT_Action_Hold) {
                // Hold-to-buy checks the same conditions as the buy button apart from the lock
                // state, then goes through PrepareUpgrade, which also refuses Blocked upgrades.
                // The input is consumed whether or not a purchase starts.
                bool enoughResources = DebugConsole.GetCheat("leavemealoan") > 0 ||
                                       _costElements.All(c => c.canAfford);
                if (context.performed && lastSelected != null && enoughResources &&
                    lastSelected.AvailableToBuy && !lastSelected.IsUpgrading() && !lastSelected.IsDivUpgrading()) {
                    PrepareUpgrade();
                }

                return true;
            }

            // Cancel description 
            if (type == INPT_Cancel && context.performed && descriptionField.activeSelf) {
                descriptionField.SetActive(false);
                return true;
            }

            // Change view selection to the right
            if (type == INPT_Switch2Right) {
                if (context.performed) {
                    CycleSubtrees(1);
                }

                return true;
            }

            // Change view selection to the left
            if (type == INPT_Switch2Left) {
                if (context.performed) {
                    CycleSubtrees(-1);
                }

                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        private void CycleSubtrees(int direction) {
            // Example with three views: moving right from view 2 wraps to 0, and moving left from
            // 0 wraps to 2. A TargetUpgrade found in no view counts as view 0.
            int id = GetViewId(TargetUpgrade);
            id += direction;
            if (id > upgradeViews.Count - 1) {
                id = 0;
            }

            if (id < 0) {
                id = upgradeViews.Count - 1;
            }

            // The new target prefers an upgrade already running in that view, then the next button
            // of its first building. TargetUpgrade is set before ActivateSubView because that
            // method reads it.
            CUIUpgradeButton viewButton = GetEarliestButtonFromView(upgradeViews[id]);
            if (viewButton == null) {
                viewButton = GetUpgradeButtonByBuilding(upgradeViews[id].relatedBuildings[0]);
            }

            TargetUpgrade = viewButton != null
                ? Upgrades[viewButton.UpgradeKey].related_buildings
                : upgradeViews[id].relatedBuildings[0];
            ActivateSubView(id);
        }

        private int GetViewId(string relatedBuilding) {
            for (int i = 0; i < upgradeViews.Count; i++) {
                if (upgradeViews[i].relatedBuildings.Contains(relatedBuilding)) {
                    return i;
                }
            }

            return 0;
        }

        #region Selection

        private CUIUpgradeButton GetCurrentUpgradeButton() {
            HUDControllableElement sel = subViews[_activeSubView].GetCurrentControl();
            foreach (CUIUpgradeButton u in _allUpgrades) {
                if (u.Button == sel) {
                    return u;
                }
            }

            // This fallback requires at least one upgrade button under this view.
            return _allUpgrades[0];
        }

        /// <summary>
        /// Returns the first button whose UpgradeKey equals the given name, or null.
        /// </summary>
        private CUIUpgradeButton FindUpgradeButton(string name) {
            foreach (CUIUpgradeButton u in _allUpgrades) {
                if (u.UpgradeKey == name) {
                    return u;
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Toggles the buy upgrade button display state.
        /// </summary>
        /// <param name="state"><c>true</c> to enable, <c>false</c> to disable.</param>
        private void ToggleBuyUpgradeButton(bool state) {
            // The separator line is shown and hidden together with the buy button.
            buyUpgradeButton.SetActive(state);
            descriptionSeparator.SetActive(state);
        }

        private void RefreshAvailabilityOfButton(bool isBlocked = false) {
            // A blocked button also disables the gamepad prompt helper. Its images use
            // unavailableButtonColor, while the label uses unavailableColor.
            gamepadButton.enabled = !isBlocked;
            buyButtonImage.color = isBlocked ? unavailableButtonColor : availableColor;
            buyButtonText.color = isBlocked ? unavailableColor : availableColor;
            gamepadImageButton.color = isBlocked ? unavailableButtonColor : availableColor;
        }

        #region HelperClasses

        /// <summary>
        /// Serializable so the views can be set up in the Inspector.
        /// </summary>
        [Serializable]
        public struct UpgradeView {
            public CUIUpgradeView view;
            public HUDButton categoryButton;
            public List<string> relatedBuildings;
        }

        #endregion
    }
}
