/*
 * Keeps a player's civilians moving between houses and meeting spots. Buildings that come under
 * the player and carry CivilianPathSpot side data are sorted into two lists, which the spawn
 * coroutine and the idle routine draw from at random when a slot is free. Actor events (idle, made
 * civilian, state changes) feed ProcessIdleActor, which gives each civilian a timed wait and, when
 * awake and not panicking, a spline walk to another spot. During scene loading those actors are
 * queued and handled later by Tick. Schedule values are read from player Metadata keys written by
 * InitializeMeetingData and InitializeSleepingData, and Dispose detaches the event handlers.
 */
using System.Collections;
using System.Collections.Generic;
using Base;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    public class CivilianActorsManager
    {
        /// <summary>
        /// Neutral leaves civilians to their routine; Panic sets speed 2 and has Tick send them
        /// from meeting spots into buildings; Plague sets speed back to 1 and gets no extra
        /// handling here.
        /// </summary>
        public enum State
        {
            Neutral, Panic, Plague
        }
        
        private readonly PlayerGameAgent _player;
        /// <summary>
        /// Scratch lists reused by the random-pick helpers so each call does not allocate; every
        /// helper leaves them empty when it returns.
        /// </summary>
        private readonly List<CivilianSplinesHolder.PathWithStartAndEnd> _splineWorkBuffor;
        private readonly List<ActorBuilding> _workBuffor;
        /// <summary>
        /// Buildings of this player whose CivilianPathSpot category is building, filled by
        /// OnActorOwnerChange; there is no duplicate check, so a building reported twice is picked
        /// twice as often.
        /// </summary>
        private readonly List<ActorBuilding> houses;
        /// <summary>
        /// Same as houses, for the meetingSpot category.
        /// </summary>
        private readonly List<ActorBuilding> meetingSpots;
        private List<string> _civilianJobs;
        private Dictionary<string, int> _jobsWeights;
        /// <summary>
        /// Sum of the _jobsWeights values; while it is zero, GetRandomJob picks uniformly from
        /// _civilianJobs instead.
        /// </summary>
        private int _totalWeights;
        /// <summary>
        /// Whole hours of the day, stored by InitializeSleepingData after converting from HHMM
        /// form.
        /// </summary>
        public int SleepHour => _player.Metadata["civilianSleepHour"];
        public int WakeHour => _player.Metadata["civilianWakeHour"];
        /// <summary>
        /// Meeting wait bounds are in minutes and MeetingChance is a percent, all stored by
        /// InitializeMeetingData.
        /// </summary>
        private int MeetingTimeMax => _player.Metadata["civilianMeetingTimeMax"];
        private int MeetingTimeMin => _player.Metadata["civilianMeetingTimeMin"];
        private int MeetingChance => _player.Metadata["civilianMeetingChance"];
        public bool AlreadyInitialized { get; private set; }
        
        /// <summary>
        /// Civilians that went idle while a scene was loading, when ProcessIdleActor does nothing;
        /// Tick processes and clears them once loading ends.
        /// </summary>
        private readonly List<ActorHuman> _toRefreshAfterLoad = new List<ActorHuman>();

        public CivilianActorsManager(PlayerGameAgent player, List<string> jobs=null)
        {
            _player = player;
            // A null or empty list falls back to the two default tier-one civilian jobs.
            if (jobs != null && jobs.Count > 0)
            {
                _civilianJobs = new List<string>(jobs);
            }
            else
            {
                _civilianJobs = new List<string>();
                _civilianJobs.Add("civilian_female_t1");
                _civilianJobs.Add("civilian_male_t1");
            }
            ActorsStatus = State.Neutral;
            
            // These handlers stay attached until Dispose; OnBecomeIdle and OnMadeCivilian both go
            // through the same TryRefreshActor filter.
            Events.Actors.States.OnBecomeIdle += TryRefreshActor;
            Events.Actors.States.OnOwnerChange += OnActorOwnerChange;
            Events.Actors.States.OnSpawn += OnActorSpawned;
            Events.Actors.States.OnStateAdded += OnStateAdded;
            Events.Actors.States.OnStateRemoved += OnStateRemoved;
            Events.Actors.States.OnDeath += OnActorDeath;
            Events.Actors.States.OnMadeCivilian += TryRefreshActor;
            
            houses = new List<ActorBuilding>(100);
            meetingSpots = new List<ActorBuilding>(100);
            _workBuffor = new List<ActorBuilding>(100);
            _splineWorkBuffor = new List<CivilianSplinesHolder.PathWithStartAndEnd>(100);
        }

        public State ActorsStatus { get; set; }
        
        public void Dispose()
        {
            Events.Actors.States.OnBecomeIdle -= TryRefreshActor;
            Events.Actors.States.OnOwnerChange -= OnActorOwnerChange;
            Events.Actors.States.OnSpawn -= OnActorSpawned;
            Events.Actors.States.OnStateAdded -= OnStateAdded;
            Events.Actors.States.OnStateRemoved -= OnStateRemoved;
            Events.Actors.States.OnDeath -= OnActorDeath;
            Events.Actors.States.OnMadeCivilian -= TryRefreshActor;
        }

        /// <summary>
        /// Copies the weights and sums them; for example {a:3, b:2} gives _totalWeights 5.
        /// </summary>
        public void SetJobSpawnWeights(Dictionary<string, int> weights)
        {
            _jobsWeights = new Dictionary<string, int>(weights);
            _totalWeights = 0;
            
            foreach (var weight in _jobsWeights)
            {
                _totalWeights += weight.Value;
            }
        }

        private void OnActorOwnerChange(Actor actor)
        {
            // Only buildings now owned by this player and marked with CivilianPathSpot side data
            // are registered; categories other than building and meetingSpot are ignored.
            if (actor.Owner != _player.Index) return;
            var side = actor.GetSideData<CivilianPathSpot>();
            if (side == null) return;
            var building = actor as ActorBuilding;
            if (building == null) return;
            if (side.PlaceCategory == CivilianPathSpot.Category.building)
            {
                houses.Add(building);
            }
            else if (side.PlaceCategory == CivilianPathSpot.Category.meetingSpot)
            {
                meetingSpots.Add(building);
            }
        }
        
        /// <summary>
        /// Filters events down to living, healthy, civilian humans of this player before giving
        /// them a new routine.
        /// </summary>
        private void TryRefreshActor(Actor actor)
        {
            if (PlayersManager.PlayersCount == 0) return;
            if (actor.Owner != _player.Index) return;
            if (actor.Health <= 0) return;
            if (!(actor is ActorHuman human)) return;
            if (human.UnhealthyOrInRehab) return;
            if (!human.ConsideredCivilian) return;

            ProcessIdleActor(human);
            // ProcessIdleActor returns at once while a scene loads, so an actor with no behaviours
            // and not inside any holder is remembered here, once only thanks to Contains, and
            // handled by Tick later.
            if (SceneLoader.IsLoadingScene)
            {
                bool shouldRefresh = actor.BehaviourStackCount == 0 && human.ActorContaining == null;
                if (shouldRefresh && !_toRefreshAfterLoad.Contains(human))
                {
                    _toRefreshAfterLoad.Add(human);
                }
            }
        }
        
        private void OnActorSpawned(Actor actor)
        {
        }
        
        private void OnActorDeath(Actor actor, bool dispose)
        {
        }
        
        /// <summary>
        /// Re-routes a civilian-job human as soon as it gains the "recovered" state; the owner and
        /// health filters of TryRefreshActor are not applied, though ProcessIdleActor still
        /// requires IsHealthy.
        /// </summary>
        private void OnStateAdded(string state, Actor actor)
        {
            if (!(actor is ActorHuman human)
                || !human.IsJob("civilian")
                || state != "recovered")
            {
                return;
            }
            ProcessIdleActor(human);
        }
        
        private void OnStateRemoved(string state, Actor actor)
        {
            // Skipped while a save load is pending, so state removals reported during loading do
            // not start new routines.
            if (!GameSave.LoadPending)
            {
                TryRefreshActor(actor);
            }
        }

        /// <summary>
        /// houseSpawnChance and spawnIdleChance are percents in 0..100. Needs at least one house or
        /// meeting spot and a positive count, otherwise it logs and AlreadyInitialized stays false;
        /// the count goes into Metadata and spawning runs as a coroutine on the player.
        /// </summary>
        public void InitializeCivilians(int count, float houseSpawnChance, float spawnIdleChance)
        {
            if (houses.Count == 0 && meetingSpots.Count == 0)
            {
                Debug.LogError("No houses or meeting spots found!");
                return;
            }

            if (count <= 0)
            {
                Debug.LogError("Initialization of civilians has 0 or negative civilians count!");
                return;
            }
            
            _player.Metadata["civiliansInitialized"] = count;
            AlreadyInitialized = true;
            _player.StartCoroutine(SpawnCiviliansDelayed(count, houseSpawnChance, spawnIdleChance));
        }

        private IEnumerator SpawnCiviliansDelayed(int count, float houseSpawnChance, float spawnIdleChance)
        {
            // Waits one frame before the first civilian is spawned.
            yield return null;
            
            for (int i = 0; i < count; i++)
            {
                var job = GetRandomJob();
                ActorHuman human = _player.Actors.CreateRandomActor(job);
                human.ForceWalking = true;
                ActorBuilding spot;
                // A roll under houseSpawnChance starts the civilian in a house, falling back to a
                // meeting spot; otherwise the order is reversed. With 30, about 30% start in a
                // house.
                if (Random.Range(0f, 100f) < houseSpawnChance)
                {
                    spot = GetFreeSlotHouse();
                    if (spot == null)
                    {
                        spot = GetFreeSlotMeetingSpot();
                        if (spot == null)
                        {
                            Debug.LogError("Not enough houses or meeting spots!");
                            // When neither list has a free slot, spawning stops here; civilians
                            // placed earlier in the loop stay.
                            yield break;
                        }
                    }
                }
                else
                {
                    spot = GetFreeSlotMeetingSpot();
                    if (spot == null)
                    {
                        spot = GetFreeSlotHouse();
                        if (spot == null)
                        {
                            Debug.LogError("Not enough houses, camps or meeting spots!");
                            yield break;
                        }
                    }
                }

                spot.Holder.ActorEnter(human, SlotType.Idle);
                // With chance spawnIdleChance the new civilian gets a full routine at once;
                // otherwise it only waits MeetingTimeMin to MeetingTimeMax minutes, the upper
                // bound excluded by the integer Random.Range.
                if (Random.Range(0f, 100f) < spawnIdleChance)
                {
                    ProcessIdleActor(human);
                }
                else
                {
                    var behaviour = _player.Orders.CreateBehaviour(BehaviourType.WaitForTime, human) as AIBehaviourWaitForTime;
                    behaviour.WaitTimeInMinutes = Random.Range(MeetingTimeMin, MeetingTimeMax);
                }
            }
        }

        private string GetRandomJob()
        {
            if (_totalWeights == 0)
            {
                return _civilianJobs[Random.Range(0, _civilianJobs.Count)];
            }

            // The integer Random.Range gives 0 to _totalWeights - 1, and the first entry in
            // dictionary enumeration order that drives the remainder to zero or below is returned.
            // With {a:3, b:2}, rolls 0 to 3 end at a (3 - 3 = 0), while roll 4 goes 4 - 3 = 1,
            // then 1 - 2 = -1 and returns b.
            int randomWeight = Random.Range(0, _totalWeights);
                
            foreach (var weight in _jobsWeights)
            {
                randomWeight -= weight.Value;

                if (randomWeight <= 0)
                {
                    return weight.Key;
                }
            }

            // Reached only when the subtractions never bring the remainder to zero.
            return "civilian_male_t1";
        }

        public void InitializeMeetingData(int chance, int minTime, int maxTime)
        {
            _player.Metadata["civilianMeetingChance"] = chance;
            _player.Metadata["civilianMeetingTimeMin"] = minTime;
            _player.Metadata["civilianMeetingTimeMax"] = maxTime;
        }
        
        /// <summary>
        /// Inputs are HHMM integers: 2230 gives 22 + 30/60 = 22.5, cast to 22, so the minutes are
        /// dropped.
        /// </summary>
        public void InitializeSleepingData(int sleepHour, int wakeHour)
        {
            _player.Metadata["civilianSleepHour"] = (int) (sleepHour / 100 + sleepHour % 100 / 60f);
            _player.Metadata["civilianWakeHour"] = (int) (wakeHour / 100 + wakeHour % 100 / 60f);
        }
        
        /// <summary>
        /// Gives an idle civilian a WaitForTime behaviour and, depending on the hour, sends it to
        /// sleep in a building or walks it along a spline; it does nothing during scene loading,
        /// with no players, without a DayTimeController, or for an unhealthy human.
        /// </summary>
        private void ProcessIdleActor(ActorHuman human)
        {
            if (SceneLoader.IsLoadingScene) return;
            if (PlayersManager.PlayersCount == 0) return;
            if (DayTimeController.Instance == null) return;
            if (!human.IsHealthy()) return;
            
            if (human.ActorContaining != null)
            {
                // A civilian still inside an admission tent or a surgical or chemical ward is sent
                // toward a non-building spot by TryMoveTo(false) and gets no wait behaviour.
                if (human.ActorContaining is ActorBuilding admissionBuildingToGo)
                {
                    if (admissionBuildingToGo.IsType("admission_tent") || 
                        admissionBuildingToGo.IsType("hospital_surgical_ward") ||
                        admissionBuildingToGo.IsType("hospital_chemical_ward"))
                    {
                        TryMoveTo(false, human);
                        return;
                    }
                }
            }
            
            var behaviour = _player.Orders.CreateBehaviour(BehaviourType.WaitForTime, human) as AIBehaviourWaitForTime;
            float time = DayTimeController.Time_0_24;
            
            int sleepHour = SleepHour;
            int wakeHour = WakeHour;
            
            int meetingTimeMax = MeetingTimeMax;
            int meetingTimeMin = MeetingTimeMin;
            int meetingChancePercent = MeetingChance;

            int setTime;
            // Near bedtime the wait is cut so it ends by sleepHour. Example: sleep 22, time 21.5,
            // min 20, max 60 gives 1290 + 60 > 1320, so the wait is 20 to 29 minutes; if min
            // exceeds the minutes left, Max keeps the range at min and Random.Range returns min.
            if (time * 60 + meetingTimeMax > sleepHour * 60)
            {
                if (time > sleepHour)
                {
                    setTime = 0;
                }
                else
                {
                    setTime = Random.Range(meetingTimeMin, Mathf.Max(meetingTimeMin, (int) ((sleepHour - time) * 60)));
                }
            }
            else
            {
                setTime = Random.Range(meetingTimeMin, meetingTimeMax);
            }

            // MeetingChance is a percent; a passing roll makes the first TryMoveTo look for a
            // target whose IsBuilding is true.
            bool isMeeting = Random.Range(0f, 100f) < meetingChancePercent;

            bool sleep;
            // The sleep window is past sleepHour or before wakeHour, and the wait lasts until wake
            // time. With wake 6, time 23 gives 7 to 8 hours (420 to 480 minutes) and time 3 gives
            // 3 + 2..4 hours (300 to 420 minutes); exactly sleepHour counts as awake.
            if (time > sleepHour || time < wakeHour)
            {
                float value = time > sleepHour ? 24f - time + wakeHour + Random.Range(0f, 1f) : wakeHour - time + Random.Range(2f, 4f);
                setTime = (int) (value * 60);
                behaviour.WaitTimeInMinutes = setTime;
                sleep = true;
            }
            else
            {
                sleep = false;
            }

            if (!sleep)
            {
                behaviour.WaitTimeInMinutes = setTime;
                // In Panic the civilian only waits here, and Tick moves it; otherwise the kind
                // chosen by the roll is tried first, then the other kind.
                if (ActorsStatus != State.Panic)
                {
                    if (!TryMoveTo(isMeeting, human))
                    {
                        TryMoveTo(!isMeeting, human);
                    }
                }
            }
            else
            {
                // A sleeper outside any holder, or in one whose first slot is outside, is moved
                // toward a building; one already indoors stays put.
                if (human.ActorContaining == null || human.ActorContaining.Holder.GetSlot(0).IsOutside)
                { 
                    TryMoveTo(true, human);
                }
            }
        }
        
        private void TryHideInRandomHouse(ActorHuman human)
        {
            // Acts only on a civilian at a spot whose CivilianPathSpot is not a building; its
            // current behaviour is cleared so the move takes over.
            if (!(human.ActorContaining is ActorBuilding currentSpot)) return;
            var side = currentSpot.GetSideData<CivilianPathSpot>();
            if (side == null || side.IsBuilding) return;
            
            human.ClearAndDisposeBehaviour();
            TryMoveTo(true, human);
        }

        /// <summary>
        /// Returns false only when a building was wanted, none is reachable, and the human is
        /// inside something, so callers can try the other kind; otherwise it falls back to
        /// MoveToFromAnyPlace and reports true even if that finds no place.
        /// </summary>
        private bool TryMoveTo(bool house, ActorHuman human)
        {
            var currentSpot = human.ActorContaining as ActorBuilding;
            var path = FindFreeSplineToSpot(house, currentSpot);
            if (path == null)
            {
                if (!house || human.ActorContaining == null)
                {
                    MoveToFromAnyPlace(human);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // A path may list the current spot at either end, so the walk targets whichever end is
            // not the current spot.
            if (currentSpot == path.startPoint)
            {
                _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolderSplines, human, null, path.endPoint, path.spline);
            }
            else
            {
                _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolderSplines, human, null, path.startPoint, path.spline);
            }

            return true;
        }

        private void GoToAdmission(ActorHuman human)
        {
            var currentSpot = human.ActorContaining as ActorBuilding;
            if (currentSpot != null)
            {
                if (currentSpot.Holder.HasDoors)
                {
                    // Before leaving, the human is warped to the entry point of the closest door
                    // of its current building, when that building has doors.
                    human.Warp(currentSpot.Holder.GetClosestDoor(human.transform.position, true).EntryPoint);
                }
            }
            var staffBuilding = _player.Actors.FindBuilding(GameData.Buildings.admission_tent_t1.id_no_tier);
            _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, staffBuilding, staffBuilding.GetRoom(0, false));
        }

        private bool GoToMemorial(ActorHuman human)
        {
            var currentSpot = human.ActorContaining as ActorBuilding;
            if (currentSpot != null)
            {
                if (currentSpot.Holder.HasDoors)
                {
                    human.Warp(currentSpot.Holder.GetClosestDoor(human.transform.position, true).EntryPoint);
                }
            }
            var building = _player.Actors.FindBuilding(GameData.Buildings.cemetery_t1.id_no_tier);
            // Returns false when the cemetery exists but has no Special slot the human can enter.
            if (building != null && !building.Holder.CanActorEnter(human, SlotType.Special)) return false; 
            _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, building, building.GetRoom(0, false).FindSlotForActor(human, SlotType.Special));
            return true;
        }

        private void GoToStaffLodging(ActorHuman human)
        {
            var currentSpot = human.ActorContaining as ActorBuilding;
            if (currentSpot != null)
            {
                if (currentSpot.Holder.HasDoors)
                {
                    human.Warp(currentSpot.Holder.GetClosestDoor(human.transform.position, true).EntryPoint);
                }
            }
            var staffBuilding = _player.Actors.FindDefaultStaffBuilding();
            _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, staffBuilding);
        }
        
        /// <summary>
        /// Prefers a free meeting spot over a house and orders a direct LeaveEnterHolder into an
        /// Idle slot of room 0, without using spline paths; logs when both lists are full.
        /// </summary>
        public void MoveToFromAnyPlace(ActorHuman actor)
        {
            ActorBuilding place = GetFreeSlotMeetingSpot();
            if (place == null)
                place = GetFreeSlotHouse();

            if (place == null)
            {
                Debug.LogError("Place still null");
                return;
            }
            HolderSlot slot = place.GetRoom(0, false).FindSlotForActor(actor, SlotType.Idle);

            _player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor, null, place, slot);
        }

        private ActorBuilding GetFreeSlotMeetingSpot()
        {
            return GetFreeSpotFromList(meetingSpots);
        }
        
        private ActorBuilding GetFreeSlotHouse()
        {
            return GetFreeSpotFromList(houses);
        }

        /// <summary>
        /// A building counts as free when it has an open slot either untagged or tagged "civilian";
        /// one free building is picked at random and the buffer emptied, or null is returned if
        /// none are free.
        /// </summary>
        private ActorBuilding GetFreeSpotFromList(List<ActorBuilding> list)
        {
            _workBuffor.AddRange(list);
            for (int i = _workBuffor.Count - 1; i >= 0; i--)
            {
                if (_workBuffor[i].Holder.GetAvailableSlotsCount("") == 0 &&
                    _workBuffor[i].Holder.GetAvailableSlotsCount("civilian") == 0)
                    _workBuffor.RemoveAt(i);
            }

            if (_workBuffor.Count == 0)
            { 
                return null;
            }

            var toReturn = _workBuffor[Random.Range(0, _workBuffor.Count)];
            _workBuffor.Clear();
            return toReturn;
        }
        
        /// <summary>
        /// Sums open untagged and "civilian" slots across every building in the list.
        /// </summary>
        private int CountFreeSpotFromList(List<ActorBuilding> list)
        {
            int toReturn = 0;
            int freeSlotsCur = 0;
            _workBuffor.AddRange(list);
            for (int i = _workBuffor.Count - 1; i >= 0; i--)
            {
                freeSlotsCur = _workBuffor[i].Holder.GetAvailableSlotsCount("") +
                               _workBuffor[i].Holder.GetAvailableSlotsCount("civilian");
                toReturn += freeSlotsCur;
            }

            _workBuffor.Clear();
            return toReturn;
        }
        
        /// <summary>
        /// Collects valid spline paths that have the current spot at either end and whose other end
        /// matches findABuilding by IsBuilding and has a free slot, then returns one at random, or
        /// null if none qualify.
        /// </summary>
        private CivilianSplinesHolder.PathWithStartAndEnd FindFreeSplineToSpot(bool findABuilding, ActorBuilding currentSpot)
        {
            foreach (var path in CivilianSplinesHolder.Instance.pathsWithPoints)
            {
                if (!path.IsValid) continue;
                bool isStart = path.startPoint == currentSpot;
                bool isEnd = path.endPoint == currentSpot;
                if (!isStart && !isEnd) continue;
                var target = isStart ? path.endPoint : path.startPoint;
                if (target.GetSideData<CivilianPathSpot>().IsBuilding != findABuilding) continue;
                if (target.Holder.GetAvailableSlotsCount("") == 0 &&
                    target.Holder.GetAvailableSlotsCount("civilian") == 0) 
                        continue;

                _splineWorkBuffor.Add(path);
            }

            if (_splineWorkBuffor.Count == 0)
            { 
                return null;
            }

            var toReturn = _splineWorkBuffor[Random.Range(0, _splineWorkBuffor.Count)];
            _splineWorkBuffor.Clear();
            return toReturn;
        }

        /// <summary>
        /// Sets the status and applies movement speed 2 for Panic and 1 otherwise to every actor
        /// with the "civilian" job; the pooled list is returned afterwards.
        /// </summary>
        public void ChangeCivilianStatus(State state)
        {
            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            _player.Actors.GetAllActorsWithJob("civilian", ref actors);
            ActorsStatus = state;
            float speed;

            if (ActorsStatus == State.Panic)
            {
                speed = 2f;
            }
            else
            {
                speed = 1;
            }

            foreach (var actor in actors)
            {
                actor.SetMovementSpeed(speed);
            }
            ObjectPool.ReturnToGenericPool(actors);
        }
        
        /// <summary>
        /// First flushes the after-load queue once loading has ended; in Panic it then sends each
        /// civilian not on a spline to hide, while other non-Neutral states only fetch and return
        /// the list.
        /// </summary>
        public void Tick()
        {
            if (!SceneLoader.IsLoadingScene && _toRefreshAfterLoad.Count > 0)
            {
                foreach (var human in _toRefreshAfterLoad)
                {
                    ProcessIdleActor(human);
                }
                _toRefreshAfterLoad.Clear();
            }
            
            if (ActorsStatus == State.Neutral) return;

            var actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            _player.Actors.GetAllActorsWithJob("civilian", ref actors);

            if (ActorsStatus == State.Panic)
            {
                foreach (var human in actors)
                {
                    if (human.MovingBySpline) continue;
                    TryHideInRandomHouse(human);
                }
            }

            ObjectPool.ReturnToGenericPool(actors);
        }
    }
}
