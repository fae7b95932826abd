/*
 * Trench counter icon with two modes chosen once in Initialize. A point icon is one whose building
 * type without tier contains "trench". It counts the soldiers in its own holder, and only while
 * the camera-bounds inTrenches mode is on. The other mode counts the player's actors with negative
 * states inside any building whose type contains "trench", and only while that mode is off and the
 * icon is on screen. Slot enter and leave events for non-healthy actors in this building's holder
 * trigger a recount; camera-bounds changes switch modes and zero or recount the counter.
 */
using System.Collections.Generic;

using Base;

using UnityEngine;

namespace FieldHospital
{
    public class HUDIconInstanceTrenches : HUDIconInstance
    {
        private bool isPointIcon;
        private bool inTrenches;
        private bool isOutOfView;
        /// <summary>
        /// A point icon is active only in inTrenches mode; the other kind only outside it.
        /// </summary>
        public virtual bool ShouldBeActive => isPointIcon ? inTrenches : !inTrenches;
        public override bool RestrictIcon => false;
        protected override bool AllowToOffScreen => true;
        protected ActorBuilding Building => Parent as ActorBuilding;

        #region Init Deinit

        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            // Starts at zero until the first slot or camera event supplies a count.
            SetCounter(0, 0);
            Events.ActorsHolder.Slot.OnEnter += OnActorEnterSlot;
            Events.ActorsHolder.Slot.OnLeave += OnActorLeaveSlot;
            Base.Events.Generic.Camera.OnCameraBoundsChange += OnCameraBoundsChange;
            isPointIcon = Building.TypeNoTier.Contains("trench");
        }

        protected override void DisposeInner()
        {
            base.DisposeInner();
            Events.ActorsHolder.Slot.OnEnter -= OnActorEnterSlot;
            Events.ActorsHolder.Slot.OnLeave -= OnActorLeaveSlot;
            Base.Events.Generic.Camera.OnCameraBoundsChange -= OnCameraBoundsChange;
        }
        #endregion
        #region Events

        public override void UpdatePosition(bool allowLerpScale = true)
        {
            base.UpdatePosition(allowLerpScale);
            // Point icons ignore screen flips; only camera-bounds changes and slot events update
            // them.
            if(isPointIcon)
            {
                return;
            }
            // Only flips matter: leaving the screen zeroes the count, and returning recounts it.
            if(isOutOfView != isOutOfScreen)
            {
                isOutOfView = isOutOfScreen;
                if(isOutOfView)
                {
                    SetCounter(0, 0);
                }
                else
                {
                    RefreshCounter();
                }
            }
        }
        public void OnActorEnterSlot(ActorHolder holder, ActorHuman actor)
        {
            // Healthy actors, and slots in other buildings' holders, cannot change this icon's
            // count.
            if(actor.IsHealthy() || holder != Building.Holder)
            {
                return;
            }
            RefreshCounter();
        }
        public void OnActorLeaveSlot(ActorHolder holder, ActorHuman actor)
        {
            if(holder != Building.Holder || actor.IsHealthy())
            {
                return;
            }
            RefreshCounter();
        }
        private void RefreshCounter()
        {
            // A point icon counts only in inTrenches mode and the other kind only outside it;
            // otherwise the current value is kept.
            if(isPointIcon ? !inTrenches : inTrenches)
            {
                return;
            }
            if(isPointIcon)
            {
                int count = Building.Holder.CountActorsInside("soldier", SlotType.Any, false, "", 0f, true, "", "");
                SetCounter(0, count);
            }
            else
            {
                List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                player.Actors.GetAllActorsWithJob("", ref actors);
                int count = 0;
                foreach(ActorHuman actor in actors)
                {
                    if(!actor.HasNegativeStates())
                    {
                        continue;
                    }
                    // Matches on Type, tier included; any building whose type contains "trench"
                    // counts.
                    if(actor.ActorContaining is ActorBuilding building && building.Type.Contains("trench"))
                    {
                        count += 1;
                    }
                }
                SetCounter(0, count);
                // Returned after counting; the pooled list must not be kept.
                ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
            }
        }
        private void OnCameraBoundsChange(int index)
        {
            // Bounds index 1 turns on inTrenches mode: point icons recount and the others zero.
            if(index == 1)
            {
                inTrenches = true;
                if(isPointIcon)
                {
                    RefreshCounter();
                }
                else
                {
                    SetCounter(0, 0);
                }
            }
            else
            {
                inTrenches = false;
                if(isPointIcon)
                {
                    SetCounter(0, 0);
                }
                else if(isOutOfScreen)
                {
                    SetCounter(0, 0);
                }
                else
                {
                    RefreshCounter();
                }
            }
        }
        #endregion
    }
}
