/*
 * Drives a building HUD icon whose counter shows how many wounded the player has in trenches, as
 * reported by CountWoundedsInTrenches. Initialize subscribes to camera-bounds and upgrade-finish
 * events, then applies the current bounds at once. DisposeInner removes both handlers.
 * UpdatePosition, bounds changes, holder changes and tier-0 upgrades all feed the private
 * RefreshCounter(bool). The counter shows a number only while the icon is off screen and the
 * camera is not in the inTrenches mode. The base RefreshCounter is overridden empty so that it
 * cannot overwrite this value.
 */
using System;

using UnityEngine;

namespace FieldHospital
{
    public class HUDIconInstanceBuildingADS : HUDIconInstanceBuilding
    {
        [SerializeField]
        private GameObject iconObj;
        [SerializeField]
        private HUDIconInstance.CounterInstance counter;
        private PlayerHuman player;
        /// <summary>
        /// Holds the isOutOfScreen value seen on the last UpdatePosition, so the icon and counter
        /// are touched only when that value flips.
        /// </summary>
        private bool isOutOfView;
        private bool inTrenches;
        /// <summary>
        /// Stays false until Initialize has subscribed and applied the camera bounds, so
        /// UpdatePosition calls before then change nothing.
        /// </summary>
        private bool initialized;
        protected override bool AllowToOffScreen => true;
        protected override bool EnableCounterColors => false;
        protected override int MaxCount => -1;

        #region Init Deinit

        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            Base.Events.Generic.Camera.OnCameraBoundsChange += RefreshByCameraBounds;
            Events.Building.Upgrade.OnFinish += OnUpgradeFinish;
            initialized = true;
            // Without this call the icon would keep its prefab state until the first bounds-change
            // event.
            RefreshByCameraBounds(Base.RTSCamera.GetCurrentlyUsedBounds());
        }
        protected override void DisposeInner()
        {
            base.DisposeInner();
            Base.Events.Generic.Camera.OnCameraBoundsChange -= RefreshByCameraBounds;
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinish;
        }
        #endregion
        #region Events
        public override void UpdatePosition(bool allowLerpScale = true)
        {
            base.UpdatePosition(allowLerpScale);
            if(!initialized)
            {
                return;
            }
            // In inTrenches mode RefreshByCameraBounds already hid the icon and zeroed the
            // counter, and screen flips must not undo that.
            if(inTrenches)
            {
                return;
            }
            // Example: when the icon leaves the screen, iconObj hides and the counter gets the
            // wounded count; when it returns, iconObj shows and the counter drops to 0.
            if(isOutOfView != isOutOfScreen)
            {
                isOutOfView = isOutOfScreen;
                iconObj.SetActive(!isOutOfScreen);
                if(isOutOfView)
                {
                    RefreshCounter(true);
                }
                else
                {
                    counter.SetCount(0);
                }
            }
        }
        #endregion
        #region Refresh
        private void RefreshByCameraBounds(int index)
        {
            // Bounds index 1 switches on the inTrenches mode; every other index switches it off.
            if(index == 1)
            {
                iconObj.SetActive(false);
                inTrenches = true;
                counter.SetCount(0);
            }
            else
            {
                iconObj.SetActive(!isOutOfScreen);
                inTrenches = false;
                // Always passes true, so the counter gets the count here even if the icon is
                // currently on screen.
                RefreshCounter(true);
            }
        }
        private void RefreshCounter(bool refreshCounter = true)
        {
            // With no players there is no agent 0 to ask, so the counter keeps its previous value.
            if(Base.PlayersManager.PlayersCount <= 0)
            {
                return;
            }
            if(player == null)
            {
                player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            }
            // The counter text is updated on every call, but the counter number is set only when
            // refreshCounter is true, so the text can stay current while the number stays 0.
            int wounded = player.Actors.CountWoundedsInTrenches(true);
            SetCounterText(wounded);
            if(refreshCounter)
            {
                counter.SetCount(wounded);
            }
        }
        public override void OnHolderChange(ActorHolder holder, ActorHuman human)
        {
            base.OnHolderChange(holder, human);
            // Only a soldier with negative states in a trench-type building or a
            // casualty_clearing_station can change the wounded count, so all other holder changes
            // are ignored.
            if(human.IsJob("soldier") && human.HasNegativeStates() && holder.Building != null)
            {
                if(holder.Building.TypeNoTier.Contains("trench") || holder.Building.IsType("casualty_clearing_station"))
                {
                    RefreshCounter(isOutOfScreen && !inTrenches);
                }
            }
        }
        private void OnUpgradeFinish(BuildingRoom room, string upgradeKey)
        {
            // The event fires for upgrades on any building, so only this icon's own building is
            // handled.
            if(room.Building == null || Building != room.Building)
            {
                return;
            }
            if(BuildingRoom.IsTierUpgrade(upgradeKey, out int tier))
            {
                if(tier == 0)
                {
                    if(inTrenches)
                    {
                        iconObj.SetActive(false);
                        counter.SetCount(0);
                    }
                    else
                    {
                        RefreshCounter(isOutOfScreen && !inTrenches);
                    }
                }
            }
        }
        /// <summary>
        /// Kept empty so base counter logic cannot overwrite the wounded count set by
        /// RefreshCounter(bool).
        /// </summary>
        protected override void RefreshCounter()
        {
            // Full blocked
        }
        #endregion
    }
}
