/*
 * Tracks this player's humans that have the "disability" state and the refugee camp buildings it
 * owns, and keeps the two matched up. State events add or remove people from the list, resize camp
 * tiers at once and queue a refresh. Tick switches campers between visible daytime slots and
 * hidden nighttime slots whenever the hour crosses the civilian sleep or wake hour, and on a
 * queued refresh moves idle disabled people outside camps into a camp slot. Both lists come from
 * the object pool and go back in Dispose, which also detaches the event handlers.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class DisabledActorsManager
    {
        private const string BuildingTypeA = "refugee_camp_A";
        private const string BuildingTypeB = "refugee_camp_B";

        /// <summary>
        /// Camps whose BuildingID is refugee_camp_A or refugee_camp_B, added when this player takes
        /// ownership; there is no duplicate check.
        /// </summary>
        private readonly List<ActorBuilding> camps;
        /// <summary>
        /// Disabled humans of this player; Remove drops only one entry, so a human added twice
        /// stays listed once.
        /// </summary>
        private readonly List<ActorHuman> cripples;
        private readonly PlayerGameAgent player;
        /// <summary>
        /// True while the hour is between wake and sleep; ProcessSleepingCripples flips it at each
        /// crossing.
        /// </summary>
        private bool isDayTime;
        /// <summary>
        /// Set by events, then consumed and cleared by Tick.
        /// </summary>
        private bool queueRefresh;
        /// <summary>
        /// Both zero means the hours have not yet been copied from the civilian manager.
        /// </summary>
        private float sleepHour;
        private float wakeHour;

        public DisabledActorsManager(PlayerGameAgent player)
        {
            this.player = player;
            cripples = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            camps = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

            Events.Actors.States.OnStateAdded += OnActorStateAdded;
            Events.Actors.States.OnStateRemoved += OnActorStateRemoved;
            Events.ActorsHolder.Slot.OnEnter += OnActorEnterHolder;
            Events.Actors.States.OnOwnerChange += OnActorOwnerChange;
            Events.Actors.States.OnBecomeIdle += OnActorIdle;
        }

        /// <summary>
        /// Live view of the tracked list, not a copy.
        /// </summary>
        public IEnumerable<ActorHuman> Container => cripples;

        private void OnActorOwnerChange(Actor actor)
        {
            if (actor.Owner != player.Index)
                return;

            // Only active buildings with at least one room pass; any such building queues a
            // refresh, camp or not.
            if (!(actor is ActorBuilding building) || building.RoomsCount <= 0 || !building.isActiveAndEnabled) return;
            var buildingId = building.GetRoom().BuildingID;
            if (buildingId == BuildingTypeA || buildingId == BuildingTypeB)
            {
                camps.Add(building);
            }

            queueRefresh = true;
        }

        public void Dispose()
        {
            ObjectPool.ReturnToGenericPool(cripples);
            ObjectPool.ReturnToGenericPool(camps);

            Events.Actors.States.OnStateAdded -= OnActorStateAdded;
            Events.Actors.States.OnStateRemoved -= OnActorStateRemoved;
            Events.ActorsHolder.Slot.OnEnter -= OnActorEnterHolder;
            Events.Actors.States.OnOwnerChange -= OnActorOwnerChange;
            Events.Actors.States.OnBecomeIdle -= OnActorIdle;
        }

        private void OnActorEnterHolder(ActorHolder holder, ActorHuman human)
        {
            var slot = holder.GetActorsSlot(human);
            if (!slot)
                return;

            // Entering a black-hole slot hides the human and stops tracking it.
            if (slot.IsBlackHole)
            {
                human.gameObject.SetActive(false);
                cripples.Remove(human);
            }
        }

        private void OnActorStateAdded(string state, Actor actor)
        {
            if (state != "disability") return;
            OnActorStateChanged(state, actor, true);
        }

        private void OnActorStateRemoved(string state, Actor actor)
        {
            if (state != "disability") return;
            OnActorStateChanged(state, actor, false);
        }

        /// <summary>
        /// Filters by owner and type, updates the list, recomputes camp tiers and queues a refresh.
        /// </summary>
        private void OnActorStateChanged(string state, Actor actor, bool shouldAdd)
        {
            if (actor.Owner != player.Index) 
                return;

            if (!(actor is ActorHuman human)) 
                return;

            if (shouldAdd)
            {
                cripples.Add(human);
            }
            else
            {
                cripples.Remove(human);
            }

            UpdateCamps();
            queueRefresh = true;
        }

        private void OnActorIdle(Actor actor)
        {
            if (actor.Owner != player.Index) 
                return;

            if (!(actor is ActorHuman human)) 
                return;

            if (!human.HasState("disability"))
                return;

            queueRefresh = true;
        }

        /// <summary>
        /// Sizes camps to the number of disabled: each camp takes tier 2 if more people remain than
        /// tier 1 holds, tier 1 if more than tier 0 holds, else 0, then subtracts that tier's
        /// capacity. Example: capacities 4 and 8, tier 2 holding 12, 10 people and two camps: the
        /// first gets tier 2 and leaves -2, so the second is set to -1 if built. With no disabled
        /// at all, every built camp is set to -1.
        /// </summary>
        private void UpdateCamps()
        {
            var count = cripples.Count;
            if (count <= 0)
            {
                foreach (var camp in camps)
                {
                    if (camp.IsBuilt) camp.GetRoom().SetUpgradeTier(-1);
                }

                return;
            }

            if (camps.Count < 1) return;

            // Thresholds read from camps[0] are applied to every camp.
            var tier0Count = camps[0].GetRoom().GetFiniteVisibleCountOfJobCapacityForTier("", tier: 0);
            var tier1Count = camps[0].GetRoom().GetFiniteVisibleCountOfJobCapacityForTier("", tier: 1);
            var temp = count;

            foreach (var camp in camps)
            {
                if (temp <= 0)
                {
                    if (camp.IsBuilt) camp.GetRoom().SetUpgradeTier(-1);
                    continue;
                }

                var tier = 0;
                if (temp > tier1Count)
                    tier = 2;
                else if (temp > tier0Count)
                    tier = 1;

                camp.GetRoom().SetUpgradeTier(tier);
                temp -= camp.GetRoom().GetFiniteVisibleCountOfJobCapacityForTier("", tier: tier);
            }
        }

        /// <summary>
        /// The sleep and wake check runs on every call; idle routing only when a refresh is queued.
        /// </summary>
        public void Tick()
        {
            ProcessSleepingCripples();
            if (queueRefresh)
            {
                ProcessIdleCripples();
                queueRefresh = false;
            }
        }

        private void ProcessSleepingCripples()
        {
            var time = DayTimeController.Time_0_24;
            // On the first call, or while both hours are still zero, whole-hour sleep and wake
            // values are copied from the human player's civilian manager and the day flag is set
            // without moving anyone.
            if (sleepHour == 0f && wakeHour == 0f)
            {
                var humanPlayer = player as PlayerHuman;
                sleepHour = humanPlayer.Civilians.SleepHour;
                wakeHour = humanPlayer.Civilians.WakeHour;
                isDayTime = time > wakeHour && time < sleepHour;
                return;
            }

            // Returns while the flag still matches the hour. Example: wake 6, sleep 22, flag day:
            // at 22.5 time < sleep fails, so the flag flips to night.
            if (isDayTime && time > wakeHour && time < sleepHour ||
                !isDayTime && (time < wakeHour || time > sleepHour))
                return;

            isDayTime = !isDayTime;
            foreach (var actor in cripples)
            {
                if (!(actor.ActorContaining is ActorBuilding building) ||
                    !building.IsType(BuildingTypeA) && !building.IsType(BuildingTypeB))
                    continue;

                // Every slot of the camp is unreserved before searching, so earlier reservations
                // do not block the new slot.
                var unreservedSlots = ObjectPool.GetFromGenericPool<List<HolderSlot>>();
                building.Holder.GetSlots(ref unreservedSlots);
                foreach (var slot in unreservedSlots)
                    slot.UnreserveAll();
                ObjectPool.ReturnToGenericPool(unreservedSlots);

                // Day uses an empty visible slot and night a hidden finite one, with a hidden
                // infinite Worker slot as fallback; with none, the person stays where it is.
                var slotToGo = FindSlot(actor, building);
                if(slotToGo == null)
                    slotToGo = building.Holder.FindHiddenInfiniteSlot(actor, SlotType.Worker);
                if (slotToGo == null)
                {
                    continue;
                }
                player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, building, slotToGo);
            }
        }

        private HolderSlot FindSlot(ActorHuman actor, ActorBuilding building)
        {
            if (!building.IsBuilt) return null;
            return !isDayTime
                ? building.Holder.FindHiddenFiniteSlot(actor, SlotType.Worker)
                : building.Holder.FindEmptyVisibleSlot(actor, SlotType.Worker);
        }

        private HolderSlot FindSlotInCamps(ActorHuman actor)
        {
            HolderSlot foundSlot = null;
            // With no break, the last camp whose slot agrees with day or night wins; the fallback
            // takes the first camp offering a hidden infinite slot.
            foreach (var camp in camps)
            {
                var slot = FindSlot(actor, camp);
                if (slot == null) continue;
                var visible = !slot.ActorNeverVisible;
                if (visible && isDayTime || !visible && !isDayTime)
                {
                    foundSlot = slot;
                }
            }

            if (foundSlot == null)
            {
                foreach (var camp in camps)
                {
                    foundSlot = camp.Holder.FindHiddenInfiniteSlot(actor, SlotType.Worker);
                    if (foundSlot)
                        break;
                }
            }

            return foundSlot;
        }

        /// <summary>
        /// Skipped while a save load is pending; only idle people without "rehab" that are not
        /// already in a camp are sent, and the target building is taken from the slot's own holder.
        /// </summary>
        private void ProcessIdleCripples()
        {
            if (GameSave.LoadPending) return;
            
            for (int i = 0; i < cripples.Count; i++)
            {
                if (cripples[i].IsIdle && !cripples[i].HasState("rehab"))
                {
                    if (cripples[i].ActorContaining is ActorBuilding building
                        && (building.IsType(BuildingTypeA) || building.IsType(BuildingTypeB)))
                        continue;

                    var slot = FindSlotInCamps(cripples[i]);
                    if (slot)
                    {
                        var behaviourBuilding = slot.Holder.Building;
                        player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, cripples[i], null, behaviourBuilding, slot);
                    }
                }
            }
        }
    }
}
