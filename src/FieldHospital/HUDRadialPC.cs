/*
 * Keeps the non-gamepad side menu in step with the radial options: a main menu button,
 * camera-state buttons and region-jump buttons. Each button is shown or hidden by its own
 * ShouldBeActive. The whole side menu is hidden when no button is active or a gamepad is in use.
 * Game events trigger RefreshButtons directly, except shortcut presses, which only set a flag that
 * Update consumes on the next frame. Visibility requests by name are routed first to the main menu
 * and then to these buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Base;
using TMPro;


namespace FieldHospital {
    public class HUDRadialPC : MonoSingleton<HUDRadialPC>, IHUDInitializable {

        [SerializeField] private GameObject sideMenu;
        [SerializeField] private GameObject background;
        [SerializeField] private HUDSideMenuMain mainMenu;
        /// <summary>
        /// Only the first three entries receive a context ("AdmissionInterior", "RehabInterior",
        /// "GlobalMap", in that order). InitializeButtons stops at whichever list is shorter.
        /// </summary>
        [SerializeField] private List<HUDRadialInstanceCameraState> instances;
        /// <summary>
        /// Each region button gets its list index as its integer context. ChangeInstanceVisibility
        /// finds it again by parsing the element name as that number.
        /// </summary>
        [SerializeField] private List<HUDRadialInstanceCameraJump> instanceRegions;
        [SerializeField] private GameObject blocker;

        /// <summary>
        /// Set by OnRadialShortcut and cleared by Update, so any number of shortcuts in one frame
        /// cause a single refresh on the next frame.
        /// </summary>
        private bool _queuedRefreshButtons;

        public bool DontInitialize
            => false;

        /// <summary>
        /// Requires at least one active button among the main menu, camera-state and region
        /// buttons, and no gamepad in use.
        /// </summary>
        private bool SideMenuShouldBeActive
            => CountActiveButtons() > 0 && !PlayerAgentBase.GamepadInUse;

        /// <summary>
        /// Every subscription here has a matching removal in OnDestroy; add and remove new handlers
        /// in pairs.
        /// </summary>
        public override void Awake() {
            base.Awake();
            Base.Events.Generic.OnControllerStateChange += this.ToggleSideMenu;
            Events.UI.Radials.OnRadialElementHidden += this.ChangeVisibilityOfRadialElement;
            Events.Player.State.OnLevelInitialized += this.InitRefresh;
            Events.Building.Upgrade.OnFinish += this.OnBuildingUpgraded;
            Events.UI.Other.OnUIToggle += this.OnUIToggle;
            Base.Events.Generic.SaveState.OnLoad += this.OnLoad;
            Events.UI.Radials.OnRadialShortcut += OnRadialShortcut;
        }

        public override void OnDestroy() {
            base.OnDestroy();
            Base.Events.Generic.OnControllerStateChange -= this.ToggleSideMenu;
            Events.UI.Radials.OnRadialElementHidden -= this.ChangeVisibilityOfRadialElement;
            Events.Player.State.OnLevelInitialized -= this.InitRefresh;
            Events.Building.Upgrade.OnFinish -= this.OnBuildingUpgraded;
            Events.UI.Other.OnUIToggle -= this.OnUIToggle;
            Base.Events.Generic.SaveState.OnLoad -= this.OnLoad;
            Events.UI.Radials.OnRadialShortcut -= OnRadialShortcut;
        }

        /// <summary>
        /// Clears the flag before refreshing, so a shortcut raised during the refresh queues
        /// another one instead of being lost.
        /// </summary>
        private void Update() {
            if (!_queuedRefreshButtons)
                return;
            _queuedRefreshButtons = false;
            this.RefreshButtons();
        }

        /// <summary>
        /// Gives every button its context before any refresh reads ShouldBeActive, and starts with
        /// the background hidden.
        /// </summary>
        public void Initialize() {
            this.InitializeButtons();
            ToggleBackground(false);
        }

        private void OnUIToggle(string name, bool state) {
            // While the building common view or a CommonUI view is current, the blocker stays off
            // whatever the toggle state. Otherwise it mirrors the toggled UI's state.
            if (HUDView.Current is HUDBuildingCommonView or CommonUI) {
                blocker.SetActive(false);
            } else {
                blocker.SetActive(state);
            }
        }

        private void OnRadialShortcut(string a) {
            _queuedRefreshButtons = true;
        }

        private void ToggleSideMenu() {
            this.sideMenu.SetActive(this.SideMenuShouldBeActive);
            // The side menu's own visibility is updated even during a pending load; only the
            // per-button refresh is skipped, and the load handler refreshes afterwards.
            if (GameSave.LoadPending)
                return;
            RefreshButtons();
        }

        public void ToggleBackground(bool on) {
            this.background.SetActive(on);
        }

        private void InitializeButtons() {
            mainMenu.Initialize("Arrow_1");
            var list = ObjectPool.GetFromGenericPool<List<string>>();
            list.Add("AdmissionInterior");
            list.Add("RehabInterior");
            list.Add("GlobalMap");
            for (int i = 0; i < list.Count; i++) {
                if (i >= instances.Count)
                    break;
                this.instances[i].Initialize(list[i]);
            }
            for (int i = 0; i < instanceRegions.Count; i++) {
                instanceRegions[i].Initialize(i);
            }
            ObjectPool.ReturnToGenericPool(list);
        }

        /// <summary>
        /// The side menu is forced off first and then re-evaluated by ToggleSideMenu, which also
        /// refreshes the buttons again when no load is pending.
        /// </summary>
        private void InitRefresh() {
            mainMenu.RefreshInstances();
            RefreshButtons();
            sideMenu.SetActive(false);
            ToggleSideMenu();
        }

        private void OnBuildingUpgraded(BuildingRoom room, string upgrade) {
            if (GameSave.LoadPending)
                return;
            RefreshButtons();
        }

        private void OnLoad() {
            RefreshButtons();
        }

        /// <summary>
        /// Uses the same ShouldBeActive checks as RefreshButtons, so the side menu shows exactly
        /// when RefreshButtons would activate at least one button.
        /// </summary>
        private int CountActiveButtons() {
            var cnt = 0;
            if (mainMenu.ShouldBeActive) {
                cnt++;
            }
            foreach (var btn in this.instances) {
                if (btn.ShouldBeActive)
                    cnt++;
            }
            foreach (var btn in this.instanceRegions) {
                if (btn.ShouldBeActive)
                    cnt++;
            }
            return cnt;
        }

        public void RefreshButtons() {
            mainMenu.gameObject.SetActive(mainMenu.ShouldBeActive);
            var cnt = 0;
            foreach (var btn in this.instances) {
                if (btn.ShouldBeActive) {
                    cnt++;
                    btn.gameObject.SetActive(true);
                } else {
                    btn.gameObject.SetActive(false);
                }
            }
            foreach (var btn in this.instanceRegions) {
                if (btn.ShouldBeActive) {
                    cnt++;
                    btn.gameObject.SetActive(true);
                } else {
                    btn.gameObject.SetActive(false);
                }
            }
            sideMenu.SetActive(SideMenuShouldBeActive);
        }

        private void ChangeVisibilityOfRadialElement(string element, bool hide) {
            // The main menu gets the first chance to claim the element; the local search runs only
            // when it reports no match. The refresh runs either way.
            if (!mainMenu.ChangeInstanceVisibility(element, hide))
                ChangeInstanceVisibility(element, hide);
            RefreshButtons();
        }

        /// <summary>
        /// Camera-state names may carry a sub-context after '/'. For example,
        /// "cui_trains/cui_order" must match Context "cui_trains", and for a CUI instance also
        /// SubContext "cui_order". If no string instance matches, the name is parsed as an integer
        /// against the region indices, so "1" targets the second region. Returns true only when an
        /// instance was changed.
        /// </summary>
        public bool ChangeInstanceVisibility(string name, bool hide){
            HUDRadialInstance target = null;
            foreach (var item in this.instances) {
                if (item is HUDRadialInstance<string> context) {
                    string[] names = name.Split('/');
                    if (context.Context == names[0]) {
                        if (names.Length > 1) {
                            if (context is HUDRadialInstanceCUI cui) {
                                if (cui.SubContext != names[1])
                                    continue;
                            }
                        }
                        target = item;
                        break;
                    }
                }
            }
            if (target == null) {
                foreach (var item in this.instanceRegions) {
                    if (item is HUDRadialInstance<int> context) {
                        if (int.TryParse(name, NumberStyles.Any, GameData.FloatParseInfo, out int res) && context.Context == res) {
                            target = item;
                            break;
                        }
                    }
                }
            }
            if (target != null) {
                target.IsHidden = hide;
                RefreshButtons();
                return true;
            }
            return false;
        }
    }
}
