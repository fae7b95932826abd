/*
 * Runs a camp of soldiers owned by player agent 2: it spawns soldiers and guards when the owner is
 * assigned, walks soldiers into tents at night and back out by day, and rotates guards on a shift
 * timer. InitializeSoldierCamp subscribes to time-of-day and slot-enter events. Update then
 * handles save loading, queued guard moves, disposals and a once-per-unit tick that drives guard
 * shifts. In OnGuardEnter, a new guard reaching a post pushes the old one into _guardsQueued, and
 * a guard reaching a tent goes onto the disposal stack. Slot moves use a LeaveEnterHolder
 * behaviour when navmesh lies near both ends, otherwise a warp and direct entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Base;


using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using FMOD;

namespace FieldHospital
{
    public class ActorSideDataSoldierCamp : ActorSideData
    {
        [SerializeField]
        private HolderSlot[] soldierSlots;
        [SerializeField]
        private HolderSlot[] guardSlots;
        [SerializeField]
        private HolderSlot[] armedSoldiersSlots;
        [SerializeField]
        private HolderSlot[] tents;

        [SerializeField] 
        private float shiftLengthInHours;

        /// <summary>
        /// Compared with HolderSlot.SlotContents to tell guard posts, tents and commander places
        /// apart.
        /// </summary>
        private static string _slotContentsGuard = "guard";
        private static string _slotContentsTent = "tent";
        private static string _slotContentsCommander = "commander";

        private List<ActorHuman> _soldiers;
        private List<ActorHuman> _guards;
        private List<ActorHuman> _guardsQueued;
        /// <summary>
        /// Guards waiting to be killed; filled by DespawnGuard and emptied on each Update.
        /// </summary>
        private Stack<ActorHuman> _guardsToDipose;

        private float _shiftLengthInSeconds 
        {
            // Shift hours scaled by DayTimeController.TimeFlow into the units that RareUpdate
            // counts down.
            get { return shiftLengthInHours * DayTimeController.TimeFlow; }
        }
        private PlayerGameAgent _dummyPlayer
        {
            get { return PlayersManager.GetPlayerAgent<PlayerGameAgent>(2); }
        }

        private bool _isNight;
        
        private float _rareUpdateTimer;
        private float _changeGuardTimer;
        private static int _carryingGunHash = Animator.StringToHash("CarryingGun");

        public ActorBuilding SoldierCamp => actor as ActorBuilding;

        private void InitializeSoldierCamp()
        {
            _soldiers = new List<ActorHuman>();
            _guards = new List<ActorHuman>();
            _guardsQueued = new List<ActorHuman>();
            _guardsToDipose = new Stack<ActorHuman>();
            // During a save load nothing is spawned; Update collects the loaded dummies once
            // loading ends.
            if (!GameSave.LoadPending)
            {
                foreach (var slot in soldierSlots)
                {
                    _soldiers.Add(SpawnSoldier(slot));
                }
                foreach (var slot in guardSlots)
                {
                    var soldier = SpawnSoldier(slot);
                    // Guards get the running holder here; OnGuardEnter switches tracked guards to
                    // the standing holder when they enter a slot.
                    Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.runningHolder);
                    _guards.Add(soldier);
                }
                foreach (var slot in armedSoldiersSlots)
                {
                    // Armed slots are not filled here; only an actor already inside is equipped.
                    var soldier = slot.GetActorInside();
                    if(soldier)
                        Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.runningHolder);
                }
            }
            else
            {
                _waitingForLoadToEnd = true;
            }

            // The shift timer starts full, so the first rotation comes one shift after setup.
            _changeGuardTimer = _shiftLengthInSeconds;
            Events.Gameplay.Time.OnTimeOfDayChange += OnTimeOfDayChange;
            Events.ActorsHolder.Slot.OnEnter.Subscribe(actor.Holder, OnGuardEnter);
        }

        private ActorHuman SpawnSoldier(HolderSlot slot)
        {
            // Commander slots get a commander; every other slot gets a regular soldier.
            var jobId = slot.SlotContents == _slotContentsCommander ? GameData.Units.commander_t1.id_no_tier : GameData.Units.soldier_t1.id_no_tier;
            var soldier = _dummyPlayer.Actors.CreateRandomActor(jobId,false);
            // Update uses this flag to find camp soldiers again after a save load.
            soldier.SetParamModifier("SoldierCampDummy", 1);
            soldier.BlockVisualAids = true;
            // The warp goes through the nav agent; with the agent disabled, the transform is set
            // directly.
            if (((NavAgentNative)soldier.Movement).NavAgent.enabled)
                soldier.Warp(slot.transform.position);
            else
                soldier.transform.position = slot.transform.position;
            
            slot.Holder.ActorEnter(soldier, slot, false);
            return soldier;
        }

        #region NIGHT/DAY
        public void OnTimeOfDayChange()
        {
            // _isNight makes each transition run once per change of day state.
            if (DayTimeController.IsDay && _isNight)
            {
                SendSoldiersFromTents();
                return;
            }

            if (!DayTimeController.IsDay && !_isNight)
            {
                SendSoldiersToTents();
            }
        }

        private void SendSoldiersToTents()
        {
            for (int i = 0; i < _soldiers.Count; i++)
            {
                // Commanders take only commander tents and soldiers only non-commander ones; a
                // soldier with no free, reservable tent stays where it is.
                var slot = FindClosestTent(_soldiers[i].transform.position, _soldiers[i].IsJob(GameData.Units.commander_t1.id_no_tier));
                if (slot == null)
                    continue;

                // The soldier leaves the camp holder before being sent, so it is out of its
                // soldier slot whether it walks or is warped.
                actor.Holder.ActorLeave(_soldiers[i]);

                // IsPathAvailable only checks that both ends lie near walkable navmesh, not that
                // they are connected.
                if (IsPathAvailable(_soldiers[i].transform.position, slot.Door.transform.position))
                {
                    _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, _soldiers[i], null, slot.Holder.Building, slot);
                }
                else
                {
                    _soldiers[i].Warp(_soldiers[i].transform.position);
                    actor.Holder.ActorEnter(_soldiers[i], slot, false);
                }
            }

            _isNight = true;
        }

        private void SendSoldiersFromTents()
        {
            for (int i = 0; i < _soldiers.Count; i++)
            {
                var slot = FindClosestSoldierSlot(_soldiers[i].transform.position, _soldiers[i].IsJob(GameData.Units.commander_t1.id_no_tier));
                if (slot == null)
                    continue;

                // The walk starts from the door of the slot the soldier occupies now, found
                // through its containing actor's holder.
                var actorHolder = _soldiers[i].ActorContaining.Holder;
                var actorSlot = actorHolder.GetActorsSlot(_soldiers[i]);
                if (IsPathAvailable(actorSlot.Door.transform.position, slot.transform.position))
                {
                    _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, _soldiers[i], null, slot.Holder.Building, slot);
                }
                else
                {
                    actor.Holder.ActorLeave(_soldiers[i]);
                    _soldiers[i].Warp(_soldiers[i].transform.position);
                    actor.Holder.ActorEnter(_soldiers[i], slot, false); //I know I shouldn't be calling it manually. Or even accessing directly, but is it really better to scrap this anti-stuck-soldier thing?
                }
            }

            _isNight = false;
        }
        #endregion

        #region GUARDS
        private bool _waitingForLoadToEnd;
        private void Update()
        {
            if (GameSave.LoadPending)
            {
                return;
            }
            if (_waitingForLoadToEnd)
            {
                _waitingForLoadToEnd = false;
                // Every player 2 actor flagged SoldierCampDummy goes into _soldiers, guards
                // included.
                foreach (var actor in _dummyPlayer.Actors.GetAllActors())
                {
                    if(actor.GetParam("SoldierCampDummy") > 0f)
                        _soldiers.Add(actor as ActorHuman);
                }
            }

            if (_guardsQueued.Count > 0)
            {
                // Walking backwards lets RemoveAt leave the unvisited indices intact.
                for (int i = _guardsQueued.Count - 1; i >= 0; i--)
                {
                    HandleOtherGuardInSlot(_guardsQueued[i]);
                    _guardsQueued.RemoveAt(i);
                }
            }

            while(_guardsToDipose.Count > 0)
            {
                // Kills happen here, outside the slot-enter callback that queued them.
                _guardsToDipose.Pop().KillActor();
            }
            
            _rareUpdateTimer += DayTimeController.TimeFlowDeltaTime;
            if (_rareUpdateTimer < 1.0f)
                return;

            // Passes the whole elapsed units and keeps the fraction. Example: a timer of 2.3 calls
            // RareUpdate(2) and leaves 0.3.
            RareUpdate((int)_rareUpdateTimer);

            while(_rareUpdateTimer >= 1.0f)
            {
                _rareUpdateTimer--;
            }
        }

        private void RareUpdate(float count)
        {
            // Example: with 0.5 left and a count of 2, the timer reaches -1.5, the guards change,
            // and it resets to a full shift, dropping the overshoot.
            _changeGuardTimer -= count;

            if (_changeGuardTimer > 0f)
                return;

            ChangeGuards();
            _changeGuardTimer = _shiftLengthInSeconds;
        }

        /// <summary>
        /// For every guard post, a fresh soldier is spawned in the free non-commander tent nearest
        /// that post and sent to it. Its arrival fires OnGuardEnter, which moves the current
        /// occupant out.
        /// </summary>
        private void ChangeGuards()
        {
            for (int i = 0; i < guardSlots.Length; i++)
            {
                var tent = FindClosestTent(guardSlots[i].transform.position);
                if (tent == null)
                    continue;

                var soldier = SpawnSoldier(tent);
                Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.runningHolder);
                _guards.Add(soldier);


                if (IsPathAvailable(tent.Door.transform.position, guardSlots[i].transform.position))
                {
                    _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldier, null, guardSlots[i].Holder.Building, guardSlots[i]);
                }
                else
                {
                    soldier.Warp(guardSlots[i].transform.position);
                    actor.Holder.ActorEnter(soldier, guardSlots[i], false);
                }
            }
        }

        /// <summary>
        /// Armed-soldier slots only re-equip the running holder. Otherwise only actors in _guards
        /// are handled: they drop their behaviour and take the standing holder, then a post entry
        /// displaces a different occupant and a tent entry despawns the guard.
        /// </summary>
        public void OnGuardEnter(ActorHolder holder, ActorHuman guard)
        {
            var slot = holder.GetActorsSlot(guard);

            for (int i = 0; i < armedSoldiersSlots.Length; ++i)
            {
                if (armedSoldiersSlots[i] == slot)
                {
                    Events.Actors.Equipment.OnWeaponEquip.Invoke(guard, ActorSideDataWeapon.runningHolder);
                    return;
                }
            }

            if (!_guards.Contains(guard))
                return;

            guard.ClearBehaviour();
            Events.Actors.Equipment.OnWeaponEquip.Invoke(guard, ActorSideDataWeapon.standingHolder);

            if (slot.SlotContents == _slotContentsGuard)
            {
                // Reads who the slot holds after this entry; if that is the newcomer or nobody,
                // there is nothing to displace.
                var occupatingGuard = slot.GetActorInside();
                if (occupatingGuard == null || occupatingGuard == guard)
                    return;
                
                slot.Holder.ActorLeave(occupatingGuard, slot);

                // The displaced guard is handled on the next Update rather than inside this
                // callback.
                _guardsQueued.Add(occupatingGuard);
            }
            else if(slot.SlotContents == _slotContentsTent)
            {
                DespawnGuard(guard);
            }
        }

        private void HandleOtherGuardInSlot(ActorHuman otherGuard)
        {
            var slot = FindClosestTent(otherGuard.transform.position);
            // A guard with no free tent, or with no navmesh near either end, is despawned instead
            // of walked.
            if (slot == null || !IsPathAvailable(otherGuard.transform.position, slot.Door.transform.position))
            {
                DespawnGuard(otherGuard);
                return;
            }
            Events.Actors.Equipment.OnWeaponEquip.Invoke(otherGuard, ActorSideDataWeapon.runningHolder);
            _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, otherGuard, null, slot.Holder.Building, slot);
        }

        private void DespawnGuard(ActorHuman guard)
        {
            _guards.Remove(guard);
            _guardsToDipose.Push(guard);
        }
        #endregion

        private HolderSlot FindClosestTent(Vector3 pos, bool isCommander = false)
        {
            return FindClosestSlot(ref tents, pos, isCommander);
        }

        private HolderSlot FindClosestSoldierSlot(Vector3 pos, bool isCommander = false)
        {
            return FindClosestSlot(ref soldierSlots, pos, isCommander);
        }

        /// <summary>
        /// Skips occupied or unreservable slots and slots of the wrong commander kind, then returns
        /// the nearest by straight distance, the first one on ties, or null.
        /// </summary>
        private HolderSlot FindClosestSlot(ref HolderSlot[] slots, Vector3 pos, bool isCommander)
        {
            HolderSlot slot = null;
            float minDistance = float.MaxValue;
            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i].IsFree)
                    continue;

                if (!slots[i].CanReserve())
                    continue;

                if (isCommander && slots[i].SlotContents != _slotContentsCommander)
                    continue;

                if (!isCommander && slots[i].SlotContents == _slotContentsCommander)
                    continue;

                var distance = Vector3.Distance(pos, slots[i].transform.position);
                if (distance < minDistance)
                {
                    slot = slots[i];
                    minDistance = distance;
                }
            }

            return slot;
        }

        private bool IsPathAvailable(Vector3 start, Vector3 end)
        {
            NavMeshHit hit;
            // Each point must have walkable navmesh within 1 unit; no path between them is
            // computed.
            if (!NavMesh.SamplePosition(start, out hit, 1.0f, FieldHospital.Actor.WALKABLE_NAV_MESH))
                return false;

            if (!NavMesh.SamplePosition(end, out hit, 1.0f, FieldHospital.Actor.WALKABLE_NAV_MESH))
                return false;

            return true;
        }

        public override void OnActorOwnerAssigned()
        {
            InitializeSoldierCamp();
        }

        /// <summary>
        /// Unsubscribes the two handlers that InitializeSoldierCamp added.
        /// </summary>
        private void OnDestroy()
        {
            Events.Gameplay.Time.OnTimeOfDayChange -= OnTimeOfDayChange;
            Events.ActorsHolder.Slot.OnEnter.Unsubscribe(actor.Holder, OnGuardEnter);
        }
    }
}
