/*
 * Keeps one player's registry of actors (humans, buildings and vehicles) and answers spawn,
 * lookup, count and selection queries over it for other game systems. AddActor and RemoveActor
 * keep _actors and the narrower _workers list in step. Most queries scan one of these lists
 * linearly and either return a count or fill a caller-supplied list, some clearing it first and
 * some appending. The spawning methods take a prefab from the object pool through the unit table,
 * fill missing identity data from a weighted preset and assign combat power from a refilling bag
 * of values. Tick has to run every frame to kill actors flagged for disposal and to recount
 * civilians once per second, while RareTick empties the defender cache that FindClosestDefender
 * rebuilds on demand.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Base;
using static Base.GameData;

namespace FieldHospital
{
    public class PlayerActorsContainer : ICommunicateCallback
    {
        /// <summary>
        /// Rehab discharge bands used by the emergency-measure methods; GetRehabEmergencyTreshold
        /// maps each single value to a (max, exclusive min) pair of rehab time percents.
        /// </summary>
        public enum EmergencyType
        {
            DischargeAble = 1 << 0,
            DischargeMostyHealed = 1 << 1,
            DischargeNonWounded = 1 << 2,
        }

        /// <summary>
        /// Number of copies of each combat power value in the master bag, so a spawn range of 1..5
        /// gives a bag of 50 entries.
        /// </summary>
        private const int CP_REPEAT_COUNT = 10;

        /// <summary>
        /// Every actor registered with this player; the source for almost every query below.
        /// </summary>
        private readonly List<Actor> _actors;
        /// <summary>
        /// Subset of _actors whose job is one of WORKER_JOBS, kept in step by AddActor and
        /// RemoveActor so that worker queries scan a shorter list.
        /// </summary>
        private readonly List<ActorHuman> _workers;
        /// <summary>
        /// Seconds accumulated toward the next civilian recount in Tick; only the remainder above
        /// one second is carried over.
        /// </summary>
        private float _civiliansCounterTimer;
        /// <summary>
        /// Six flattened world-space points of the house collider, built by AssignHouseVolume;
        /// stays null until a collider has been assigned.
        /// </summary>
        private List<Vector3> _houseVolume;
        /// <summary>
        /// Scratch polygon reused by FilterActorsInArea, which fills it and clears it again on
        /// every successful call.
        /// </summary>
        private List<Vector3> _workPolygon;
        private readonly PlayerGameAgent player;
        private readonly List<string> uniqueKeys;
        /// <summary>
        /// Master bag holding each spawn combat power value CP_REPEAT_COUNT times; built once by
        /// EnsureCPBufforsExists and never drawn from directly.
        /// </summary>
        private List<int> _cpBuffor;
        /// <summary>
        /// Draw pool for GetRandomCP: values are removed as they are drawn and the master bag is
        /// copied back in once the pool is empty.
        /// </summary>
        private List<int> _cpWorkBuffor;
        /// <summary>
        /// Humans running a defensive point loop, gathered lazily by FindClosestDefender and
        /// emptied by RareTick.
        /// </summary>
        private List<ActorHuman> _cachedDefenders;
        /// <summary>
        /// Scratch list used by CountAvailableCombatPower to collect each defending human only once
        /// across all points of interest.
        /// </summary>
        private List<ActorHuman> _workBuffor;

        public List<string> UniqueKeys => uniqueKeys;

        public PlayerActorsContainer(PlayerGameAgent player)
        {
            _cachedDefenders = new List<ActorHuman>(200);
            _workBuffor = new List<ActorHuman>(200);
            this.player = player;
            _actors = new List<Actor>(500);
            _workers = new List<ActorHuman>(100);
            uniqueKeys = new List<string>();
            // Fills uniqueKeys once at construction; UniqueKeys exposes this same list instance to
            // callers.
            AdInformation.GetListOfUniqueValues("randomize_type", ref uniqueKeys);
        }

        /// <summary>
        /// World-space centre of the house collider, set by AssignHouseVolume.
        /// </summary>
        public Vector3 BasePosition {get; private set;}
        /// <summary>
        /// Number of owner-0 humans that are considered civilian, refreshed by Tick at most once
        /// per second.
        /// </summary>
        public int CiviliansCount {get; private set;}

        public void OnCallback(string marker){ }

        /// <summary>
        /// Prompt data read through the callback interface; OnEmergencyMeasures sets it before
        /// raising the communicate event with this object.
        /// </summary>
        public CallbackParam Param {get; private set;}

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs every frame: it first kills the actors flagged for disposal, then recounts
        /// civilians once enough frame time has built up.
        /// </summary>
        public void Tick()
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (_actors[i].ToBeDisposed)
                {
                    // The index is stepped back so that, if the kill removes the actor from
                    // _actors, the entry that shifts into this slot is still checked on the next
                    // pass.
                    _actors[i--].KillActor(true);
                }
            }

            _civiliansCounterTimer += Time.deltaTime;

            // Example: a timer at 0.98 plus a frame of 0.05 reaches 1.03, so the recount runs and
            // 0.03 is carried into the next second.
            if (!(_civiliansCounterTimer >= 1f)) return;
            _civiliansCounterTimer -= 1f;
            var previous = CiviliansCount;
            CiviliansCount = 0;
            for (int i = 0; i < _actors.Count; i++)
            {
                // Only humans with owner 0 that report ConsideredCivilian are counted; buildings
                // and vehicles fail the type test.
                if (!(_actors[i] is ActorHuman actor) || _actors[i].Owner != 0 || !actor.ConsideredCivilian) continue;
                ++CiviliansCount;
            }
            // The event fires only when the count differs from the previous recount, not on every
            // recount.
            if (previous != CiviliansCount)
            {
                Events.Player.State.OnCiviliansCountChanged.Invoke(CiviliansCount);
            }
        }

        /// <summary>
        /// Emptying the cache makes the next FindClosestDefender call rescan _actors, so the
        /// defender list is at most one RareTick interval out of date.
        /// </summary>
        public void RareTick() //for optimization
        {
            _cachedDefenders.Clear();
        }

        /// <summary>
        /// A null collider leaves BasePosition and the previous house volume unchanged.
        /// </summary>
        public void AssignHouseVolume(BoxCollider collider)
        {
            if (collider == null) return;

            // The collider centre is in local space, so it is transformed to get the world
            // position.
            BasePosition = collider.transform.TransformPoint(collider.center);

            //calculate corner points
            var p1 = collider.center - collider.size / 2;
            // p1 and p3 are opposite corners of the box (bottom and top); p2 and p4 are the other
            // two footprint corners at the centre's height, so the four points outline the
            // footprint once flattened.
            var p2 = collider.center + new Vector3(collider.size.x / 2, 0, -collider.size.z / 2);
            var p3 = collider.center + collider.size / 2;
            var p4 = collider.center + new Vector3(-collider.size.x / 2, 0, collider.size.z / 2);

            //set them to points in world coords
            p1 = collider.transform.TransformPoint(p1);
            p2 = collider.transform.TransformPoint(p2);
            p3 = collider.transform.TransformPoint(p3);
            p4 = collider.transform.TransformPoint(p4);
            // Heights are zeroed after the transform so the footprint lies on the y = 0 plane,
            // matching the flattened actor positions that IsActorWithinArea tests.
            p1.y = p2.y = p4.y = p3.y = 0;

            // Same six-point layout as FilterActorsInArea builds (corner 0, 1, 2, 2, 3, 0), with
            // p1, p4, p3, p2 as the four corners; IsActorWithinHouseVolume requires exactly six
            // points.
            _houseVolume = new List<Vector3>(6) {p1, p4, p3, p3, p2, p1};
        }

        /// <summary>
        /// Appends without a duplicate check; an actor added twice appears twice in every scan and
        /// count.
        /// </summary>
        public void AddActor(Actor actor)
        {
            _actors.Add(actor);
            if (IsWorker(actor))
            {
                _workers.Add(actor as ActorHuman);
            }
        }

        /// <summary>
        /// List.Remove drops only the first occurrence, and the worker test is made again on the
        /// actor's current job.
        /// </summary>
        public void RemoveActor(Actor actor)
        {
            _actors.Remove(actor);
            if (IsWorker(actor))
            {
                _workers.Remove(actor as ActorHuman);
            }
        }

        /// <summary>
        /// Jobs that put a human into _workers; IsWorker matches them through ActorHuman.IsJob.
        /// </summary>
        readonly string[] WORKER_JOBS = new[]{"doctor","engineer","medic","nurse"};
        bool IsWorker(Actor actor)
        {
            if (!(actor is ActorHuman human)) return false;
            foreach (var i in WORKER_JOBS)
            {
                if (human.IsJob(i)) return true;
            }
            return false;
        }

        /// <summary>
        /// Kills each actor in list order using KillActor's default argument, whereas Tick passes
        /// true.
        /// </summary>
        public void FlushActors()
        {
            for (int i = 0; i < _actors.Count; i++)
            {
                _actors[i].KillActor();
            }
        }

        /// <summary>
        /// Picks a randomized-data preset for a unit, weighted by its probability cells when those
        /// are usable, otherwise uniformly at random.
        /// </summary>
        string GetWeightedPreset(string job)
        {
            string result = null;
            var presets = Units[job].preset_cell;
            var probabilities = Units[job].preset_probability_cell;
            // Weights are used only when the first probability cell is non-empty and there is
            // exactly one probability cell per preset.
            if (probabilities.Length > 0 && !string.IsNullOrEmpty(probabilities[0])
                                         && probabilities.Length == presets.Length)
            {
                int totalProbability = 0;
                foreach (var p in probabilities)
                {
                    if (int.TryParse(p, out int probability))
                    {
                        totalProbability += probability;
                    }
                }
                // Example: weights "50","30","20" give a total of 100; a roll of 65 leaves 15
                // after the first preset and -15 after the second, so the second preset is chosen.
                // Cells that do not parse count neither toward the total nor in the walk.
                int rand = Random.Range(0, totalProbability);
                for (int i = 0; i < presets.Length; ++i)
                {
                    if (int.TryParse(probabilities[i], out int probability))
                    {
                        rand -= probability;
                        if (rand < 0)
                        {
                            result = presets[i];
                            break;
                        }
                    }
                }
            }

            if (result is null)
            {
                // Fallback when no weighted choice was made: a uniform pick, or an empty string
                // for a unit with no presets.
                result = presets.Length != 0 ? presets[Random.Range(0, presets.Length)] : "";
            }
            return result;
        }

        /// <summary>
        /// Spawns a human for this player with the given identity, filling every empty name,
        /// surname, icon or unknown race from a random preset. combatPower defaults to 0, which
        /// SetCombatPowerOfActor treats as a forced value, so a soldier gets 0 unless another value
        /// is passed; -1 makes it draw from the bag.
        /// </summary>
        public ActorHuman CreateActor(string job, string name, string surname, Sprite icon, string description,
            ActorHuman.Race race = ActorHuman.Race.Unknown, List<string> traitIDs = null, string actorsPool = null,
            string additionalInfoOverride = null, string additionalInfoOverrideShort = null,
            int forcedBirthday = -1, int combatPower = default, bool vipSpawn = false)
        {
            // Without an explicit pool the prefab comes from the unit's prefab cells, and if those
            // are empty from the unit found through id_no_tier; a null return means neither has a
            // prefab.
            if (string.IsNullOrEmpty(actorsPool))
            {
                var pool = Units[job].prefab_name_cell;
                if (pool.Length == 0 || string.IsNullOrEmpty(pool[0]))
                {
                    var bName = Units.GetMatch("id_no_tier", job);
                    pool = Units[bName].prefab_name_cell;
                    if (pool.Length == 0 || string.IsNullOrEmpty(pool[0]))
                    {
                        Debug.LogError(job + " has no linked prefab!");
                        return null;
                    }
                }

                // Each spawn chooses uniformly among the listed prefabs.
                actorsPool = pool[Random.Range(0, pool.Length)];
            }

            var actor = ObjectPool.GetFromPool(actorsPool).GetComponent<ActorHuman>();
            var basicJob = job;
            // A job id containing "_t" is treated as tiered and reduced to its id_no_tier, and the
            // actor is then always given tier "_t1".
            if (job.Contains("_t"))
            {
                basicJob = Units[job].id_no_tier;
            }

            actor.AssignJob(basicJob, "_t1");
            if (actor.IsJob("medic"))
            {
                // Medics spawned as VIPs need no partner; all other medics are flagged as needing
                // one.
                actor.GetSideData<ActorSideDataMedicTeam>().needPartner = !vipSpawn;
            }

            actor.AssignOwner(player.Index);
            // Combat power is zeroed for every job other than soldier.
            SetCombatPowerOfActor(actor, combatPower, -1, !actor.IsJob("soldier"));

            // Random data is drawn from the preset of the job just assigned, and each field is
            // used only where the caller left a gap.
            ActorGenerator.GetRandomizedActorData(GetWeightedPreset(actor.Job), out var n, out var s, out var b, out var i,out var r);
            if (string.IsNullOrEmpty(name)) name = n;
            if (string.IsNullOrEmpty(surname)) surname = s;
            if (icon == null) icon = i;
            if (race == ActorHuman.Race.Unknown) race = r;

            // traitIDs set to null picks random traits for the base job; a given list is resolved
            // through GetTraits instead.
            var traits = traitIDs == null
                ? ActorTraitManager.Instance.GetRandomTraits(basicJob)
                : ActorTraitManager.Instance.GetTraits(traitIDs, basicJob);

            actor.SetData(name, surname, icon, description, race, traits, additionalInfoOverride, additionalInfoOverrideShort, forcedBirthday, vipSpawn);

            // Nurses are forced to walk, as in CreateRandomActor.
            if (actor.IsJob("nurse")) actor.ForceWalking = true;

            // OnSpawn is raised only after job, owner, combat power and data are all set, so
            // listeners see a complete actor.
            Events.Actors.States.OnSpawn.Invoke(actor);
            return actor;
        }

        /// <summary>
        /// Spawns a fully random human of a job, optionally wounded, and raises OnSpawn. Unlike
        /// CreateActor the job is assigned exactly as passed, while traits are looked up under the
        /// base job.
        /// </summary>
        public ActorHuman CreateRandomActor(string job, bool addRandomWound = false, string forcedWound = "",
            ActorHuman partner = null, bool includeTraits = true, bool createPartner = true, int maxCombatPower = -1, bool includeCombatPower = true, bool forceAssignIndex = false)
        {
            var actors = Units[job].prefab_name_cell;
            var finalJob = job;
            // The fallback to the id_no_tier unit is used only to find a prefab; finalJob is not
            // used afterwards.
            if (actors.Length == 0 || string.IsNullOrEmpty(actors[0]))
            {
                finalJob = Units.GetMatch("id_no_tier", job);
                actors = Units[finalJob].prefab_name_cell;
                if (actors.Length == 0 || string.IsNullOrEmpty(actors[0]))
                {
                    Debug.LogError(job + " has no linked prefab!");
                    return null;
                }
            }

            var actor = ObjectPool.GetFromPool(actors[Random.Range(0, actors.Length)]).GetComponent<ActorHuman>();
            actor.AssignJob(job, "_t1");

            // Pairs the new medic with an existing partner only when the job id is exactly
            // "medic".
            if (job == "medic" && partner != null)
            {
                actor.GetSideData<ActorSideDataMedicTeam>().AssignPartner(partner);
            }

            // forceAssignIndex is passed through to AssignOwner; CreateVehicle sets it for
            // drivers.
            actor.AssignOwner(player.Index, forceAssignIndex);
            // Non-soldiers, or soldiers with includeCombatPower off, get 0; otherwise a value is
            // drawn from the bag and capped by maxCombatPower when that is not -1.
            SetCombatPowerOfActor(actor, -1, maxCombatPower, !actor.IsJob("soldier") || !includeCombatPower);

            ActorGenerator.GetRandomizedActorData(GetWeightedPreset(actor.Job), out var n, out var s, out var b, out var i,out var r);
            var baseJob = job;
            if (job.Contains("_t"))
            {
                baseJob = Units[job].id_no_tier;
            }

            // includeTraits set to false passes null traits to SetData.
            actor.SetData(n, s, i, "", r, includeTraits ? ActorTraitManager.Instance.GetRandomTraits(baseJob) : null);

            // A forced wound is applied even when addRandomWound is false; with neither set, no
            // wound is added.
            if (addRandomWound || !string.IsNullOrEmpty(forcedWound))
            {
                //add random injury
                if (string.IsNullOrEmpty(forcedWound))
                {
                    var wounds = Injuries.Keys;
                    // Any injury key may be drawn, each with equal chance.
                    forcedWound = wounds[Random.Range(0, wounds.Length)];
                }

                actor.AddState(forcedWound);
                // Tier 2 and 3 injuries pass a share of HealthMax to ChangeStat; for example
                // HealthMax 200 and a threshold of 40 pass 80. Any other tier leaves health
                // untouched.
                switch (Injuries[forcedWound].tier_int)
                {
                    case 2:
                        actor.ChangeStat(ActorStatType.Health, (int) (actor.HealthMax * GameConsts.Float("wound_second_tier_threshold") / 100f));
                        break;
                    case 3:
                        actor.ChangeStat(ActorStatType.Health, (int) (actor.HealthMax * GameConsts.Float("wound_third_tier_threshold") / 100f));
                        break;
                }
            }

            if (actor.IsJob("nurse")) actor.ForceWalking = true;

            Events.Actors.States.OnSpawn.Invoke(actor);
            return actor;
        }

        /// <summary>
        /// Gives an actor its CombatPower param modifier: 0 when setZero is true, otherwise the
        /// forced value or a bag draw, capped by maxCombatPower.
        /// </summary>
        private void SetCombatPowerOfActor(ActorHuman actor, int forcedCombatPower = -1, int maxCombatPower = -1, bool setZero = false)
        {
            if (setZero)
            {
                actor.SetParamModifier("CombatPower", 0);
                return;
            }

            // A forcedCombatPower of 0 or more, including 0, is used as is; only -1 or lower draws
            // from the bag.
            var combatPower = setZero ? 0 : forcedCombatPower > -1 ? forcedCombatPower : GetRandomCP();
            // Example: a draw of 7 with maxCombatPower 5 becomes 5; a cap of -1 means no cap.
            if (maxCombatPower > -1 && combatPower > maxCombatPower) combatPower = maxCombatPower;
            actor.SetParamModifier("CombatPower", combatPower);
            // When a forced or capped value is used, the other values of the spawn range are added
            // back to the draw pool, so a fixed value is not also drawn randomly.
            if (forcedCombatPower > 0 || maxCombatPower > 0)
                ProcessStaticCPForWorkBuffor(combatPower);
        }

        /// <summary>
        /// Draws without replacement from the work pool and refills it from the master bag once it
        /// is empty, so over 10 × N draws each of the N values comes up about 10 times.
        /// </summary>
        private int GetRandomCP()
        {
            EnsureCPBufforsExists();
            if (_cpWorkBuffor.Count == 0)
            {
                RefreshCPWorkBuffor();
            }
            
            int randomIndex = Random.Range(0, _cpWorkBuffor.Count);
            int combatPower = _cpWorkBuffor[randomIndex];
            _cpWorkBuffor.RemoveAt(randomIndex);
            return combatPower;
        }

        /// <summary>
        /// Adds one copy of every spawn-range value except cp to the draw pool; for example a range
        /// of 1..3 and cp 2 adds 1 and 3.
        /// </summary>
        private void ProcessStaticCPForWorkBuffor(int cp)
        {
            EnsureCPBufforsExists();

            for (int i = GameData.Etc.combat_power.spawn_min_int; i <= GameData.Etc.combat_power.spawn_max_int; i++)
            {
                if (i == cp) continue;
                _cpWorkBuffor.Add(i);
            }
        }

        /// <summary>
        /// Builds the bags on first use, or again if the master bag is empty; it also creates
        /// _cpWorkBuffor, so every bag method calls it first.
        /// </summary>
        private void EnsureCPBufforsExists()
        {
            // An empty spawn range leaves _cpBuffor empty, so the bags are rebuilt on each call
            // and GetRandomCP has nothing to draw.
            if (_cpBuffor != null && _cpBuffor.Count > 0) return;
            List<int> uniqueCP = new List<int>();
            for (int i = GameData.Etc.combat_power.spawn_min_int; i <= GameData.Etc.combat_power.spawn_max_int; i++)
            {
                uniqueCP.Add(i);
            }

            _cpBuffor = new List<int>(CP_REPEAT_COUNT * uniqueCP.Count);
            // Twice the master capacity leaves room for refills plus the extra values added by
            // ProcessStaticCPForWorkBuffor.
            _cpWorkBuffor = new List<int>(_cpBuffor.Capacity * 2);
            
            for (int i = 0; i < uniqueCP.Count; i++)
            {
                for (int j = 0; j < CP_REPEAT_COUNT; j++)
                {
                    _cpBuffor.Add(uniqueCP[i]);
                }
            }

            RefreshCPWorkBuffor();
        }

        private void RefreshCPWorkBuffor()
        {
            // Appends rather than replaces, so any values still left in the pool are kept.
            _cpWorkBuffor.AddRange(_cpBuffor);
        }

        /// <summary>
        /// Spawns a vehicle owned by player 0 with a freshly created driver already seated inside;
        /// a null return means the vehicle id matched no unit.
        /// </summary>
        public ActorVehicle CreateVehicle(string vehicleJob, string driverJob, bool includeDriverCP = false)
        {
            var jobName = vehicleJob;
            // Ids missing from the unit table are retried through their id_no_tier match before
            // giving up.
            if (!Units.HasKey(jobName))
            {
                jobName = Units.GetMatch("id_no_tier", jobName);
                if (!Units.HasKey(jobName))
                {
                    Debug.LogError($"Vehicle {vehicleJob} not found!");
                    return null;
                }
            }

            var vehicle = ObjectPool.GetFromPool(Units[jobName].prefab_name).GetComponent<ActorVehicle>();
            vehicle.AssignJob(vehicleJob, "_t1");
            // The vehicle is assigned owner 0 with the forced flag set, whatever this container's
            // player index is.
            vehicle.AssignOwner(0, true);

            Events.Actors.States.OnSpawn.Invoke(vehicle);

            //create actor that is going to be assigned to vehicle
            var actor = player.Actors.CreateRandomActor(driverJob, false, "", null, false, true, -1, includeDriverCP, forceAssignIndex: true);

            // The driver is spawned without traits and flagged as assigned to "noAssignBuilding",
            // a marker that CountActors can exclude when includeNoAssignBuild is set.
            var workerSideData = actor.GetSideData<ActorSideDataWorker>();
            //and add him to ambulance
            if (workerSideData)
            {
                workerSideData.AssignBuilding("noAssignBuilding");
            }

            // The driver is given an awaiting-orders behaviour before entering the vehicle through
            // a worker slot.
            player.Orders.CreateBehaviour(BehaviourType.AwaitingOrders, actor);

            vehicle.Holder.ActorEnter(actor, SlotType.Worker);
            return vehicle;
        }

        /// <summary>
        /// Returns the live _actors list, not a copy, so callers see later additions and removals.
        /// </summary>
        public IEnumerable<Actor> GetAllActors()
        {
            return _actors;
        }

        /// <summary>
        /// With canUseWorkerList set, the shorter _workers list is searched first; a miss falls
        /// back to the full scan, and null means no actor has that index.
        /// </summary>
        public Actor FindActorByIndex(int index, bool canUseWorkerList = false)
        {
            if (canUseWorkerList)
            {
                for (int i = 0; i < _workers.Count; ++i)
                {
                    if (_workers[i].Index == index) return _workers[i];
                }
            }
            
            for (int i = 0; i < _actors.Count; i++)
            {
                if (_actors[i].Index == index) return _actors[i];
            }

            return null;
        }

        /// <summary>
        /// Collects actors whose flattened position lies inside a four-corner area. It errors and
        /// returns early on a null buffer or a corner count other than four, and clears the buffer
        /// first unless append is set.
        /// </summary>
        public void FilterActorsInArea(List<Vector3> corners, ref List<Actor> actors, bool onlyHuman = false, bool append = false, bool onlyHealth = false, string job = "", bool trimDuplicates = true)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            if (corners.Count != 4)
            {
                Debug.LogError("Area needs to have 4 corners!");
                return;
            }

            // With append set the existing entries are kept, and trimDuplicates then skips actors
            // already in the buffer.
            if (!append && actors.Count > 0) actors.Clear();

            if (_workPolygon == null) _workPolygon = new List<Vector3>(20);

            // The corners are flattened and laid out as 0, 1, 2, 2, 3, 0, the same six-point shape
            // AssignHouseVolume builds for the house.
            _workPolygon.Add(new Vector3(corners[0].x, 0, corners[0].z));
            _workPolygon.Add(new Vector3(corners[1].x, 0, corners[1].z));
            _workPolygon.Add(new Vector3(corners[2].x, 0, corners[2].z));
            _workPolygon.Add(new Vector3(corners[2].x, 0, corners[2].z));
            _workPolygon.Add(new Vector3(corners[3].x, 0, corners[3].z));
            _workPolygon.Add(new Vector3(corners[0].x, 0, corners[0].z));
            for (var i = 0; i < _actors.Count; i++)
            {
                if ((append && trimDuplicates && actors.Contains(_actors[i]))) continue; //don't add dups, trim duplicates

                // onlyHealth is applied only together with onlyHuman; without it, unhealthy actors
                // pass.
                if (onlyHuman)
                {
                    if (!(_actors[i] is ActorHuman actor)) continue;
                    if (onlyHealth && !actor.IsHealthy()) continue;
                }

                // A job filter always drops buildings and drops movable actors of another job;
                // actors that are neither pass the filter.
                if (!string.IsNullOrEmpty(job))
                {
                    if (_actors[i] is ActorBuilding) continue;
                    if (_actors[i] is ActorMovable movable && !movable.IsJob(job)) continue;
                }

                if (IsActorWithinArea(_actors[i], _workPolygon))
                {
                    actors.Add(_actors[i]);
                }
            }

            // Cleared so the next call starts from an empty scratch polygon.
            _workPolygon.Clear();
        }

        /// <summary>
        /// Tests the actor's position with its height set to 0 against a polygon given on the y = 0
        /// plane.
        /// </summary>
        bool IsActorWithinArea(Actor actor, List<Vector3> area)
        {
            var pos = actor.transform.position;
            pos.y = 0;
            return PolygonUtility.IsPointWithinPolygon(area, pos);
        }

        public bool IsActorWithinHouseVolume(Actor actor)
        {
            // Returns false until AssignHouseVolume has built the six-point volume.
            if (_houseVolume == null || _houseVolume.Count != 6) return false;
            return IsActorWithinArea(actor, _houseVolume);
        }

        /// <summary>
        /// Counts humans compatible with a job after several exclusions. Outside a civilian query,
        /// humans considered civilian are skipped, as are VIPs that are unhealthy or in rehab;
        /// scout member queries count only contained actors.
        /// </summary>
        public int CountActors(string job, bool onlyWounded = false, bool includeNoAssignBuild = false, bool countDead = true)
        {
            var count = 0;
            for (var i = 0; i < _actors.Count; i++)
            {
                if(!(_actors[i] is ActorHuman actor)) continue;
                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                


                // With onlyWounded set, any actor whose IsHealthy is not exactly false is skipped.
                if (onlyWounded && actor.IsHealthy() != false) continue; //look ActorHuman.IsHealthy for details
                if (!countDead && actor.HasState("cadaver")) continue;
                if (!ActorMovable.IsJobCompatible(job, "civilian") && actor.ConsideredCivilian) continue;
                if (actor.GetParamFlag("vip") && actor.UnhealthyOrInRehab) continue;

                // Workers flagged "noAssignBuilding", such as vehicle drivers, are left out only
                // when includeNoAssignBuild is true.
                if (includeNoAssignBuild && actor.GetSideData<ActorSideDataWorker>() != null &&
                    actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType == "noAssignBuilding") continue;
                if (ActorMovable.IsJobCompatible(job, "scout_member") && !actor.ActorContaining) continue;
                count += 1;
            }

            //ugly bugfix, because doctors of type injured will be counted as double due to their duality
            if (job.Contains("medic")) count /= 2;

            // Any job string containing "medic" halves the total with integer division, so 3
            // matches return 1.
            return count;
        }

        /// <summary>
        /// Sums the CombatPower of healthy, non-disabled humans that are targets of an active point
        /// of interest's defensive loop, then optionally scales it by the player's modifier and
        /// rounds; 0 when no POIManager instance exists.
        /// </summary>
        public int CountAvailableCombatPower(bool applyGlobalModifier = true)
        {
            float result = 0;
            if (MonoSingleton<POIManager>.Instance == null) return 0;

            var pois = MonoSingleton<POIManager>.Instance.POIs;
            _workBuffor.Clear();


            // Inactive points of interest and those not running a defensive point loop add no
            // humans.
            foreach (var poi in pois)
            {
                if (!poi.gameObject.activeSelf) continue;
                var behaviour = poi.Actor.GetCurrentBehaviour<AIBehaviourDefensivePointLoop>();
                if (behaviour == null) continue;

                foreach (var target in behaviour.Targets as List<Actor>)
                {
                    if (target is ActorHuman human && !_workBuffor.Contains(human)) _workBuffor.Add(human);
                }
            }

            // Each human is counted once even if several points list it, because of the Contains
            // check when filling _workBuffor.
            foreach (var target in _workBuffor)
            {
                if (!target.IsHealthy() || target.HasState("disability")) continue;
                var cp = target.GetParam("CombatPower");
                result += cp;
            }
            if (applyGlobalModifier)
            {
                // The metadata modifier is divided by STAT_RESOLUTION; for example a modifier of
                // 1.5 × STAT_RESOLUTION turns 40 into 60 before rounding.
                var o = (float) player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION;
                result *= o;
            }
            
            return Mathf.RoundToInt(result);
        }

        /// <summary>
        /// Counts workers of a job that are linked to a building type and not disabled; onlyInside
        /// further requires a reserved slot in the first matching building or being contained in a
        /// building of that type.
        /// </summary>
        public int CountActorsBuilding(string job, bool onlyWounded, string building, bool onlyInside = false)
        {
            var count = 0;
            var bldg = FindBuilding(building);

            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];

                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                if (onlyWounded && actor.IsHealthy() != false) continue; //look ActorHuman.IsHealthy for details
                if (actor.HasState("disability")) continue;

                // Workers that have worker side data must be assigned to exactly this building
                // string; workers without side data are not filtered here.
                if (actor.HasSideDataOfType<ActorSideDataWorker>() && actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType != building) continue;
                if (onlyInside)
                {
                    if(!bldg.Holder.GetActorsReservedSlot(actor))
                    {
                        if (!(actor.ActorContaining is ActorBuilding actorContainingBldg) || !actorContainingBldg.IsType(building)) continue;
                    }
                }


                count++;
            }

            //ugly bugfix, because doctors of type injured will be counted as double due to their duality
            if (ActorMovable.IsJobCompatible(job, "medic")) count /= 2;

            // Medic-compatible queries are halved, as in CountActors; for example 5 becomes 2.
            return count;
        }

        /// <summary>
        /// Counts humans with a given behaviour, optionally limited to a job or building type.
        /// </summary>
        public int CountActorsWithBehaviour(BehaviourType behaviour, bool peek = false, string job = "", string building = "")
        {
            var count = 0;

            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!string.IsNullOrEmpty(job) && !actor.IsJob(job)) continue;
                if (!string.IsNullOrEmpty(building))
                {
                    // The building filter removes only actors contained in a building of another
                    // type; actors not inside any building are still counted.
                    if (actor.ActorContaining is ActorBuilding actorContainingBldg && actorContainingBldg.TypeNoTier != building) continue;
                }


                if (actor.HasBehaviourOfType(behaviour, peek)) count++;
            }

            return count;
        }

        /// <summary>
        /// Appends to the buffer without clearing it and includes every actor type, not only
        /// humans.
        /// </summary>
        public void GetAllActorsWithBehaviour(ref List<Actor> actors, BehaviourType behaviour, bool peek = false)
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (_actors[i].HasBehaviourOfType(behaviour, peek)) actors.Add(_actors[i]);
            }
        }

        /// <summary>
        /// Appends workers of a job that are either all idle (onlyIdle true) or all busy (onlyIdle
        /// false); the two modes never overlap.
        /// </summary>
        public void GetWorkingOrIdleActors(ref List<ActorHuman> actors, string job = "", bool onlyIdle = false)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                if (!string.IsNullOrEmpty(job) && !actor.IsJob(job)) continue;
                if (onlyIdle && !actor.IsIdle) continue;
                if (!onlyIdle && actor.IsIdle) continue;

                actors.Add(actor);
            }
        }

        public int CountWorkingOrIdleActorsInBuilding(string job = "", string building = "", bool onlyIdle = false)
        {
            int count = 0;
            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                if (!string.IsNullOrEmpty(job) && !actor.IsJob(job)) continue;
                // Workers outside any building pass the building filter; only those inside a
                // building of another type are skipped.
                if (actor.ActorContaining is ActorBuilding containingBuilding && !string.IsNullOrEmpty(building) && containingBuilding.TypeNoTier != building)
                    continue;
                if (onlyIdle && !actor.IsIdle) continue;
                if (!onlyIdle && actor.IsIdle) continue;

                ++count;
            }
            return count;
        }

        /// <summary>
        /// Appends every worker whose assigned building type is compatible, skipping workers with
        /// no assignment.
        /// </summary>
        public void GetAllActorsAssignedToBuilding(ref List<Actor> actors, string buildingType)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                ActorSideDataWorker worker = _workers[i].GetSideData<ActorSideDataWorker>();
                if (worker == null || string.IsNullOrEmpty(worker.AssignedBuildingType)) continue;
                if (!ActorBuilding.IsTypeCompatible(buildingType, worker.AssignedBuildingType)) continue;
                actors.Add(_workers[i]);
            }
        }

        /// <summary>
        /// Appends workers of a job assigned to a compatible building, where an assignment that is
        /// an item key is matched through that item's related building.
        /// </summary>
        public void GetAllActorsAssignedToBuilding(ref List<ActorHuman> actors, string buildingType, string job, bool excludePairs = false)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                var human = _workers[i];
                if (!human.IsJob(job)) continue;
                ActorSideDataWorker worker = human.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;

                //check can include worker as special building. Items is obsolote, but it's the only to go this way 
                //because when creating buldindg, index is not assigned yet so lookup will fail
                if (Items.HasKey(worker.AssignedBuildingType))
                {
                    if (!ActorBuilding.IsTypeCompatible(buildingType,Items[worker.AssignedBuildingType].related_building)) continue;
                }
                else if (!ActorBuilding.IsTypeCompatible(buildingType,worker.AssignedBuildingType)) continue;

                // excludePairs skips a medic whose partner is already in the buffer, so each pair
                // adds only whichever member comes first, and a partner already in the buffer from
                // the caller counts too.
                if (excludePairs && worker is ActorSideDataMedicTeam medicTeam && actors.Contains(medicTeam.Partner)) continue;
                
                actors.Add(human);
            }
        }
        
        /// <summary>
        /// Appends workers whose building type, shift and job all match.
        /// </summary>
        public void GetAllActorsAssignedToBuildingShift(ref List<ActorHuman> actors, string buildingType, string job, ActorSideDataWorker.ActorShiftType shiftType)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                ActorSideDataWorker worker = _workers[i].GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                if (!ActorBuilding.IsTypeCompatible(buildingType, worker.AssignedBuildingType)) continue;
                if (worker.AssignedShiftType != shiftType) continue;
                if (!ActorMovable.IsJobCompatible(_workers[i].Job, job)) continue;
                actors.Add(_workers[i]);
            }
        }
        
        /// <summary>
        /// Appends workers of a job that carry a state and are assigned to a compatible building,
        /// with item assignments mapped to their related building as in the overload above.
        /// </summary>
        public void GetAllActorsAssignedToBuildingState(ref List<ActorHuman> actors, string job, string buildingType, string state)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                ActorHuman human = _workers[i];
                if (!human.HasState(state)) continue;
                if (!ActorMovable.IsJobCompatible(human.Job, job)) continue;

                ActorSideDataWorker worker = human.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                string assignment = worker.AssignedBuildingType;
                if (Items.HasKey(worker.AssignedBuildingType))
                {
                    assignment = Items[worker.AssignedBuildingType].related_building;
                }
                if (!ActorBuilding.IsTypeCompatible(buildingType, assignment)) continue;
                actors.Add(human);
            }
        }
        
        /// <summary>
        /// Counts workers assigned to a compatible building on the given shift.
        /// </summary>
        public int CountActorsAssignedToBuildingShift(string buildingType, string job, ActorSideDataWorker.ActorShiftType shiftType)
        {
            var result = 0;
            // Empty building types and "staff_lodging" always count as 0.
            if (string.IsNullOrEmpty(buildingType) || buildingType == "staff_lodging")  return result;
            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                ActorSideDataWorker worker = actor.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                if (!ActorBuilding.IsTypeCompatible(buildingType,worker.AssignedBuildingType)) continue;
                if (worker.AssignedShiftType != shiftType) continue;
                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                ++result;
            }
            return result;
        }
        
        /// <summary>
        /// Appends workers whose task matches exactly, including an empty or null task when task is
        /// one of those.
        /// </summary>
        public void GetAllActorsAssignedToSameTask(ref List<ActorHuman> actors, string task)
        {
            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                ActorSideDataWorker worker = actor.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                if (worker.AssignedTaskType != task) continue;
                actors.Add(_workers[i]);
            }
        }
        
        /// <summary>
        /// "Any" counts every worker with a non-empty task; an empty query returns 0.
        /// </summary>
        public int CountAllActorsAssignedToSameTask(string task)
        {
            if (string.IsNullOrEmpty(task )) return 0;
            
            int count = 0;
            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                ActorSideDataWorker worker = actor.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                if (string.IsNullOrEmpty(worker.AssignedTaskType )) continue;
                if (task != "Any" && worker.AssignedTaskType != task) continue;

                ++count;
            }
            return count;
        }

        /// <summary>
        /// Appends every actor within range of the position, checked in 3D.
        /// </summary>
        public void GetActorsInRange(Vector3 position, float range, ref List<Actor> actors)
        {
            // Squared distances are compared to avoid square roots; a range of 5 is checked
            // against 25.
            range *= range;
            for (var i = 0; i < _actors.Count; i++)
            {
                var actor = _actors[i];
                if ((actor.transform.position - position).sqrMagnitude > range) continue;
                actors.Add(actor);
            }
        }

        /// <summary>
        /// Like GetActorsInRange but for humans only, optionally skipping unhealthy ones.
        /// </summary>
        public void GetHumanActorsInRange(Vector3 position, float range, ref List<ActorHuman> actors, bool onlyHealthy = false)
        {
            range *= range;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if(onlyHealthy && !actor.IsHealthy()) continue;
                if ((actor.transform.position - position).sqrMagnitude > range) continue;
                actors.Add(actor);
            }
        }
    
        /// <summary>
        /// Appends humans whose screen projection lies strictly inside the screen rectangle;
        /// nothing is added without a game camera.
        /// </summary>
        public void GetHumanActorsOnScreen(ref List<ActorHuman> actors, bool onlyHealthy = false)
        {
            var cam = RTSCamera.GameCamera;
            if (cam == null) return;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (onlyHealthy && !actor.IsHealthy()) continue;
                // Humans considered civilian are dropped unless their job is civilian.
                if (!actor.IsJob("civilian") && actor.ConsideredCivilian) continue;
                
                // A contained human counts as visible only when its slot in the holder is an
                // outside slot.
                if (actor.ActorContaining != null)
                {
                    HolderSlot slot = actor.ActorContaining.Holder.GetActorsSlot(actor);
                    if (slot == null || !slot.IsOutside) continue;
                }

                var inScreenSpace = cam.WorldToScreenPoint(actor.transform.position);
                // Points exactly on a screen edge are excluded.
                if(inScreenSpace.x <= 0 || inScreenSpace.x >= Screen.width || inScreenSpace.y <= 0 || inScreenSpace.y >= Screen.height )
                    continue;

                actors.Add(actor);
            }
        }

        /// <summary>
        /// Sums, for each distinct building type whose unit list names the job, the slot count of
        /// the first matching room found.
        /// </summary>
        public int GetAllCountOfSlotsForJob(string job, SlotType slotType)
        {
            var result = 0;
            var buildingNames = ObjectPool.GetFromGenericPool<List<string>>();
            // Types are collected by id_no_tier so tiers of one building are counted once.
            foreach (var i in GameData.Buildings.Keys)
            {
                foreach (string entry in GameData.Buildings[i].unit_id_cell)
                {
                    if (entry == job && !buildingNames.Contains(GameData.Buildings[i].id_no_tier))
                        buildingNames.Add(GameData.Buildings[i].id_no_tier);
                }
            }

            foreach (var i in buildingNames)
            {
                // Building types without a room in this player's buildings add nothing.
                var r = FindBuildingRoom(i);
                if(r) result += r.GetCountOfSlotTypeForJob(job, slotType);
            }

            ObjectPool.ReturnToGenericPool<List<string>>(buildingNames);
            return result;
        }

        /// <summary>
        /// Counts buildings of a type through GetAllBuildings, using a pooled list that is returned
        /// afterwards.
        /// </summary>
        public int CountBuildings(string type)
        {
            List<ActorBuilding> outBuildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
            GetAllBuildings(ref outBuildings, type);
            int result = outBuildings.Count;
            ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(outBuildings);
            return result;
        }

        /// <summary>
        /// Clears the buffer and fills it with buildings, all of them when the type is empty.
        /// </summary>
        public void GetAllBuildings(ref List<ActorBuilding> buildings, string type = "")
        {
            if (buildings == null)
            {
                Debug.LogError("Given buildings buffor is null!");
                return;
            }
            if (buildings.Count > 0) buildings.Clear();
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorBuilding actor)) continue;
                if (!string.IsNullOrEmpty(type) && !actor.IsType(type)) continue;
                buildings.Add(actor);
            }
        }

        /// <summary>
        /// Clears the buffer and fills it with every human actor.
        /// </summary>
        public void GetAllHumans(ref List<ActorHuman> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }
            if (actors.Count > 0) actors.Clear();

            foreach (var i in _actors)
            {
                if (!(i is ActorHuman actor)) continue;
                actors.Add(actor);
            }
        }

        /// <summary>
        /// Clears the buffer and fills it with humans whose job is compatible with the given job.
        /// </summary>
        public void GetAllActorsWithJob(string job, ref List<ActorHuman> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }
            if (actors.Count > 0) actors.Clear();
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                actors.Add(actor);
            }
        }

        /// <summary>
        /// Appends workers assigned to exactly the given building type with a compatible job,
        /// without clearing the buffer.
        /// </summary>
        public void GetAllActorsWithJobInBuilding(string job, ref List<ActorHuman> actors, string building,
            bool onlyIdle = false)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            for (var i = 0; i < _workers.Count; i++)
            {
                var actor = _workers[i];
                if (actor.GetSideData<ActorSideDataWorker>() == null) continue;
                if (actor.GetSideData<ActorSideDataWorker>().AssignedBuildingType != building) continue;
                // onlyIdle removes only workers that are not idle, are currently leaving or
                // entering a holder and have more than one behaviour stacked; other busy workers
                // stay.
                if (onlyIdle && !actor.IsIdle && actor.IsCurrentBehaviour(BehaviourType.LeaveEnterHolder) &&
                    actor.BehaviourStackCount > 1) continue;

                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                
                actors.Add(actor);
            }
        }

        /// <summary>
        /// Appends the id_no_tier of every building type whose unit list contains the job, then
        /// item keys with a related building for engineers.
        /// </summary>
        public void GetAllCompatibleBuildingNamesForJob(string job, ref List<string> buildingNames)
        {
            foreach (var i in GameData.Buildings.Keys)
            {
                foreach (string unitName in GameData.Buildings[i].unit_id_cell)
                {
                    if (unitName == job)
                    {
                        string building = GameData.Buildings[i].id_no_tier;
                        if (!buildingNames.Contains(building)) buildingNames.Add(building);
                    }
                }
            }
            //special case for stuff that is not in buildings,but needs to have workers assigned to
            if (job == "engineer")
            {
                foreach (var i in Items.Keys)
                {
                    if (!string.IsNullOrEmpty(Items[i].related_building) && !buildingNames.Contains(i))
                    {
                        buildingNames.Add(i);
                    }
                }
            }

            // "staff_lodging" is appended with no duplicate check, so every job counts lodging as
            // compatible.
            buildingNames.Add("staff_lodging");
        }

        /// <summary>
        /// Checks a worker's assigned building against the compatible list for its untiered job.
        /// </summary>
        public bool ActorAssignedToCompatibleBuilding(ActorHuman actor)
        {
            List<string> bNames = ObjectPool.GetFromGenericPool<List<string>>();
            bool result = false;
            ActorSideDataWorker assignment = actor.GetSideData<ActorSideDataWorker>();
            // Actors with no worker side data count as compatible.
            if (assignment == null)
            {
                result = true;
            }
            else
            {
                GetAllCompatibleBuildingNamesForJob(actor.JobNoTier, ref bNames);
                result = bNames.Contains(assignment.AssignedBuildingType);
            }
            ObjectPool.ReturnToGenericPool<List<string>>(bNames);
            return result;
        }

        /// <summary>
        /// Combines a bonus multiplier from the on-duty workers of a job inside a building,
        /// starting from 1.
        /// </summary>
        public float GetBonusForActorsInsideBuilding(string job, string building, float baseBonus, string actorBonus,
            bool onlyBonus = false)
        {
            float bonus = 1f;
            // A baseBonus that is not approximately 1 is replaced by 1 - baseBonus; for example
            // 0.8 becomes 0.2.
            if (!Mathf.Approximately(baseBonus, 1f))
                baseBonus = 1f - baseBonus;
            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

            GetAllActorsWithJobInBuilding(job, ref actors, building);
            // Unhealthy, rehab, on-break and off-shift workers are removed, walking backward so
            // that removals do not shift entries still to be checked.
            for (int i = actors.Count - 1; i >= 0; i--)
            {
                if (actors[i].UnhealthyOrInRehab || actors[i].IsOnBreak)
                {
                    actors.RemoveAt(i);
                    continue;
                }

                ActorSideDataWorker worker = actors[i].GetSideData<ActorSideDataWorker>();
                if (worker != null)
                {
                    if (!worker.IsOnShift())
                    {
                        actors.RemoveAt(i);
                        continue;
                    }
                }
            }

            // A single remaining worker gives no bonus and returns 1; with no workers the loop
            // below adds nothing, so 1 is returned as well.
            if (actors.Count == 1)
            {
                ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
                return bonus;
            }

            // Example with baseBonus 0.2 and two workers whose param is 0 (treated as 1): 1.2 ×
            // 1.2 = 1.44, or 0.2 × 0.2 = 0.04 with onlyBonus.
            foreach (ActorHuman actor in actors)
            {
                ApplyActorsMoraleBonus(actor, actorBonus, baseBonus, ref bonus, onlyBonus);
            }
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
            return bonus;
        }
        
        /// <summary>
        /// Multiplies bonus by 1 + baseBonus × the actor's param, or by baseBonus × param alone
        /// when onlyBonus is set.
        /// </summary>
        public static void ApplyActorsMoraleBonus(Actor actor, string actorBonus, float baseBonus, ref float bonus, bool onlyBonus = false)
        {
            float actorsBonus = actor.GetParam(actorBonus);
            // A param of approximately 0 is treated as 1, so an actor without the param still
            // contributes the full base bonus.
            actorsBonus = Mathf.Approximately(0f, actorsBonus) ? 1 : actorsBonus;
            bonus *= onlyBonus ? baseBonus * actorsBonus : 1f + baseBonus * actorsBonus;
        }
        /// <summary>
        /// Counts humans through IsJob, not the IsJobCompatible check that most counting methods
        /// use.
        /// </summary>
        public int CountAllActorsWithJob(string job)
        {
            var result = 0;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!actor.IsJob(job)) continue;

                result++;
            }

            return result;
        }

        /// <summary>
        /// Counts humans of a job whose worker assignment is exactly the given building type.
        /// </summary>
        public int CountAllActorsWithJobInBuilding(string job, string building)
        {
            var result = 0;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!actor.IsJob(job)) continue;
                var worker = actor.GetSideData<ActorSideDataWorker>();
                if (worker == null) continue;
                if (worker.AssignedBuildingType != building) continue;

                result++;
            }

            return result;
        }

        /// <summary>
        /// Clears the buffer and fills it with humans holding a trait either as their own trait or
        /// through the effectiveTrait state.
        /// </summary>
        public void GetAllActorsWithTrait(string trait, ref List<ActorHuman> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            if (actors.Count > 0) actors.Clear();

            foreach (var i in _actors)
            {
                if (!(i is ActorHuman human)) continue;
                
                foreach (var j in human.Traits)
                {
                    if (j.ID != trait)
                        continue;
                    actors.Add(human);
                    break;
                }

                // This check runs even after a match in Traits, so a human holding the trait both
                // ways is added twice.
                var s = human.GetState("effectiveTrait") as ActorStateTrait;
                if (s == null) continue;
                
                foreach (var j in s.Traits)
                {
                    if (j != trait) continue;
                    actors.Add(human);
                    break;
                }
            }
        }

        /// <summary>
        /// Counts each human at most once and looks only at the human's own traits, not the
        /// effectiveTrait state.
        /// </summary>
        public int CountActorsWithTrait(string trait)
        {
            var result = 0;
            foreach (var i in _actors)
            {
                if (!(i is ActorHuman human)) continue;
                foreach (var j in human.Traits)
                {
                    if (j.ID != trait) continue;
                    result++;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts other humans with worker side data on the same building type and shift as the
        /// given worker that hold the given traits.
        /// </summary>
        public int CountActorsWithTraintOnBuildingShift(ActorHuman worker, string[] traits)
        {
            int result = 0;
            var workerSideData = worker.GetSideData<ActorSideDataWorker>();
            foreach (var i in _actors)
            {
                // Non-humans are skipped here, so the branch below always runs for the remaining
                // actors.
                if (!(i is ActorHuman)) continue;
                if (i is ActorHuman human)
                {
                    if (human == worker) continue;
                    var otherSideData = human.GetSideData<ActorSideDataWorker>();
                    if (otherSideData == null 
                        || otherSideData.AssignedBuildingType != workerSideData.AssignedBuildingType
                        || otherSideData.AssignedShiftType != workerSideData.AssignedShiftType
                        || !human.CheckContainTraits(traits)) continue;
                }
                result++;
            }

            return result;
        }

        /// <summary>
        /// Clears the buffer and fills it with actors of any type that have the state.
        /// </summary>
        public void GetAllActorsWithState(string state, ref List<Actor> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            if (actors.Count > 0) actors.Clear();

            foreach (var i in _actors)
            {
                if (i.HasState(state)) actors.Add(i);
            }
        }

        /// <summary>
        /// Gathers humans of a compatible job and then removes those without the state, walking
        /// backward so removals do not skip entries.
        /// </summary>
        public void GetAllActorsWithJobAndState(string job, string state, ref List<ActorHuman> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            if (actors.Count > 0) actors.Clear();

            GetAllActorsWithJob(job, ref actors);
            for (var i = actors.Count - 1; i >= 0; i--)
            {
                if (!actors[i].HasState(state)) actors.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the idle human of a job nearest the reference point, or null when there is none.
        /// </summary>
        public ActorHuman FindClosestIdleActor(string job, Vector3 referencePoint)
        {
            var actors = ObjectPool.GetFromGenericPool<List<Actor>>();
            GetAllIdleActorsWithJob(job, ref actors);
            if (actors.Count == 0) return null;

            var index = 0;
            // Keeps the index of the nearest actor so far, comparing squared distances.
            for (var i = 1; i < actors.Count; i++)
            {
                var d = (referencePoint - actors[index].transform.position).sqrMagnitude;
                if ((referencePoint - actors[i].transform.position).sqrMagnitude < d) index = i;
            }

            Actor result = actors[index];
            ObjectPool.ReturnToGenericPool<List<Actor>>(actors);
            return result as ActorHuman;
        }

        /// <summary>
        /// Returns the nearest idle human with zero or less health, or null when none qualifies.
        /// </summary>
        public ActorHuman FindClosestDeadActor(Vector3 referencePoint)
        {
            var index = -1;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman human)) continue;
                // Only dead humans that are also idle are considered.
                if (human.Health > 0 || !human.IsIdle) continue;
                if (human.ActorContaining != null)
                {
                    // Humans contained in something within 1 unit of the reference point, measured
                    // flat, are skipped.
                    if (human.ActorContaining.transform.position.FlatDistanceTo(referencePoint) < 1f)
                    {
                        continue;
                    }
                }
                // With no candidate yet, float.MaxValue makes the first valid human win.
                var d = index > -1 ? (referencePoint - _actors[index].transform.position).sqrMagnitude : float.MaxValue;
                if ((referencePoint - human.transform.position).sqrMagnitude < d) index = i;
            }

            return index == -1 ? null : _actors[index] as ActorHuman;
        }

        /// <summary>
        /// Returns the nearest healthy defender not in a melee attack, optionally excluding one
        /// actor; null when none qualifies.
        /// </summary>
        public ActorHuman FindClosestDefender(Vector3 referencePoint, ActorHuman excludedActor = null)
        {
            // The cache is rebuilt only when empty, which happens on first use and after each
            // RareTick.
            if (_cachedDefenders.Count == 0)
            {
                for (var i = 0; i < _actors.Count; i++)
                {
                    if (!(_actors[i] is ActorHuman human)) continue;
                    if (human.GetCurrentBehaviour<AIBehaviourDefensivePointLoop>(true) == null) continue;
                    _cachedDefenders.Add(human);
                }
            }

            var index = -1;
            for (var i = 0; i < _cachedDefenders.Count; i++)
            {
                ActorHuman defender = _cachedDefenders[i];
                if (excludedActor != null && defender == excludedActor) continue; //don't attack yourself
                // Health and behaviour are checked on every call, so a cached defender that has
                // become unhealthy is simply passed over.
                if (!defender.IsHealthy() || defender.IsCurrentBehaviour(BehaviourType.AttackTargetMelee)) continue;
                var d = index > -1 ? (referencePoint - _cachedDefenders[index].transform.position).sqrMagnitude : float.MaxValue;
                if ((referencePoint - defender.transform.position).sqrMagnitude < d) index = i;
            }

            return index == -1 ? null : _cachedDefenders[index] as ActorHuman;
        }

        /// <summary>
        /// Clears the buffer and fills it with idle, living humans of a compatible job; a contained
        /// human is kept only as a healthy patient or as a worker inside.
        /// </summary>
        public void GetAllIdleActorsWithJob(string job, ref List<Actor> actors)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }

            if (actors.Count > 0) actors.Clear();

            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;

                if (!actor.IsIdle) continue;
                if (actor.Health <= 0) continue;
                if (actor.ActorContaining != null)
                {
                    if (actor.ActorContaining.Holder.IsInsideAsPatient(actor))
                    {
                        if (!actor.IsHealthy()) continue;
                    }
                    else if (!actor.ActorContaining.Holder.IsInsideAsWorker(actor)) continue;
                }
                actors.Add(actor);
            }
        }

        /// <summary>
        /// Returns the first human, in list order, that passes the same tests as
        /// GetAllIdleActorsWithJob, or null.
        /// </summary>
        public ActorHuman GetIdleActorWithJob(string job)
        {
            ActorHuman result = null;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!ActorMovable.IsJobCompatible(actor.Job, job)) continue;

                if (!actor.IsIdle) continue;
                if (actor.Health <= 0) continue;
                if (actor.ActorContaining != null)
                {
                    if (actor.ActorContaining.Holder.IsInsideAsPatient(actor))
                    {
                        if (!actor.IsHealthy()) continue;
                    }
                    else if (!actor.ActorContaining.Holder.IsInsideAsWorker(actor)) continue;
                }
                result = actor;
                break;
            }
            return result;
        }

        /// <summary>
        /// Clears the buffer and fills it with up to count living humans of a job, preferring those
        /// not inside a building other than staff lodging.
        /// </summary>
        public void GetRightAmountActorsWithJob(string job, ref List<ActorHuman> actors, int count)
        {
            if (actors == null)
            {
                Debug.LogError("Given actors buffor is null!");
                return;
            }
            
            // The count is checked against all actors, not just those of the job, so fewer than
            // count may be returned without an error.
            if (count > _actors.Count)
            {
                Debug.LogError("Given count of actors is too large!");
                return;
            }

            if (actors.Count > 0) actors.Clear();

            List<ActorHuman> buildingWorkers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            int actorsGot = 0;
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (actor.Health <= 0 || !ActorMovable.IsJobCompatible(actor.Job, job)) continue;
                // Busy humans are taken only if they are doctors resting in a resting-place loop
                // with a breakTime param not approximately 1, not completely exhausted and with no
                // patient queue.
                if (!actor.IsIdle && (!actor.IsJob("doctor") || !actor.HasBehaviourOfType(BehaviourType.RestingPlaceLoop, true)
                                                             || Mathf.Approximately(actor.GetParam("breakTime"), 1f)
                                                             || actor.HasState("completely_exhausted")
                                                             || actor.GetParam("patientQueue") > 0)) continue;

                // Humans inside any building other than staff lodging are set aside and used only
                // to top up the result.
                if (actor.ActorContaining is ActorBuilding building && building.TypeNoTier != GameData.Buildings.staff_lodging_t1.id_no_tier)
                {
                    buildingWorkers.Add(actor);
                    continue;
                }

                actors.Add(actor);
                actorsGot++;
                if (actorsGot == count) break;
            }

            // Example: count 3 with two free humans found adds one of the set-aside building
            // workers.
            for (int i = 0; i < buildingWorkers.Count; ++i)
            {
                if (actorsGot >= count) break;
                actors.Add(buildingWorkers[i]);
                actorsGot++;
            }

            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(buildingWorkers);
        }

        /// <summary>
        /// Counts humans with negative states contained in a building whose type contains "trench",
        /// plus casualty clearing stations when includeADS is set.
        /// </summary>
        public int CountWoundedsInTrenches(bool includeADS = false)
        {
            var trenchWounded = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetAllActorsWithJob("", ref trenchWounded);
            int result = 0;
            foreach (var actor in trenchWounded)
            {
                if (!actor.HasNegativeStates()) continue;
                if (!(actor.ActorContaining is ActorBuilding building)) continue;
                if (building.Type.Contains("trench")) result++;
				else if (includeADS && building.IsType("casualty_clearing_station")) result++;
            }
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(trenchWounded);
            return result;
        }

        /// <summary>
        /// Returns the first building of a type, optionally also matching its GameObject name and
        /// actor index; an index of 0 means any index.
        /// </summary>
        public ActorBuilding FindBuilding(string type, string name = "", int index = 0)
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorBuilding actor)) continue;
                if (!actor.IsType(type)) continue;
                if (!string.IsNullOrEmpty(name) && actor.name != name) continue;
                if (index != 0)
                {
                    if (actor.Index != index) continue;
                }

                return actor;
            }

            return null;
        }

        /// <summary>
        /// Appends every building matching the same filters as FindBuilding, without clearing the
        /// buffer.
        /// </summary>
        public void FindAllBuildings(string type, ref List<ActorBuilding> buildings, string name = "", int index = 0)
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorBuilding actor)) continue;
                if (!actor.IsType(type)) continue;
                if (!string.IsNullOrEmpty(name) && actor.name != name) continue;
                if (index != 0)
                {
                    if (actor.Index != index) continue;
                }

                buildings.Add(actor);
            }

        }

        /// <summary>
        /// Returns the first room of a type found across this player's buildings, or null for an
        /// empty type or no match.
        /// </summary>
        public BuildingRoom FindBuildingRoom(string type, bool alsoNotExistant = false,
            ActorHuman forHuman = null)
        {
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorBuilding actor)) continue;
                BuildingRoom found = actor.FindRoom(type, alsoNotExistant);
                if (!found) continue;
                // Rooms with a negative upgrade tier are skipped unless alsoNotExistant is set.
                if (!alsoNotExistant && found.UpgradeTier < 0) continue;
                if (forHuman)
                {
                    // With forHuman set, the room's building needs an empty slot for that human: a
                    // worker slot when it has no healable state, a patient slot otherwise.
                    if (found.Building.Holder.FindEmptySlot(forHuman,forHuman.GetFirstHealableState()==null?SlotType.Worker: SlotType.Patient) == null) continue;
                }
                return found;
            }

            return null;
        }

        public ActorBuilding FindDefaultStaffBuilding()
        {
            return FindBuilding("staff_lodging");
        }

        public BuildingRoom FindDefaultStaffRoom()
        {
            return FindBuildingRoom("staff_lodging", true);
        }

        /// <summary>
        /// Returns the highest room tier plus one: 0 with no buildings or only rooms at tier -1,
        /// and 1 when the best room is at tier 0.
        /// </summary>
        public int GetHighestBuildingTier()
        {
            int result = 0;
            for (int i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorBuilding actor)) continue;
                for (int j = 0; j < actor.RoomsCount; ++j)
                {
                    result = Mathf.Max(actor.GetRoom(j).UpgradeTier + 1, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the nearest building whose idling jobs accept the actor's job, falling back to
        /// staff lodging.
        /// </summary>
        public ActorBuilding FindIdleBuildingWithFreeSlots(ActorHuman actor)
        {
            var buildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			ActorBuilding result = null;
            player.Actors.GetAllBuildings(ref buildings);
            for (int i = 0; i < buildings.Count; ++i)
            {
                // Buildings with no idling jobs, or only empty entries, are never candidates.
                if (buildings[i].IdlingActorsJobs.Length == 0) continue;
                bool compatible = false;
                for (int j = 0; j < buildings[i].IdlingActorsJobs.Length; ++j)
                {
                    if (string.IsNullOrEmpty(buildings[i].IdlingActorsJobs[j])) continue;
                    compatible = ActorMovable.IsJobCompatible(actor.Job, buildings[i].IdlingActorsJobs[j]);
                    if (compatible) break;
                }

                if (!compatible) continue;
				if(result == null) result = buildings[i];
				else
				{
					var d = (actor.transform.position - result.transform.position).sqrMagnitude;
					if((actor.transform.position - buildings[i].transform.position).sqrMagnitude < d) result = buildings[i];
				}
            }
            // Only the nearest compatible building is checked for an empty slot; if it has none,
            // or nothing was found, the result is the default staff building, which may itself be
            // null.
            if(!result || result.Holder.FindEmptySlot(actor) == null)
                result = FindDefaultStaffBuilding();
            ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(buildings);
            return result;
        }

        /// <summary>
        /// Removes humans without the state in place; the index steps back after each removal so
        /// the shifted entry is checked.
        /// </summary>
        public void FilterActorsByState(string state, ref List<ActorHuman> actors)
        {
            for (var i = 0; i < actors.Count; i++)
            {
                if (!actors[i].HasState(state)) actors.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Resolves a free-form filter: a building key returns the first building of that type;
        /// otherwise a random human of that job, narrowed by state when the filter is also an
        /// injury key.
        /// </summary>
        public Actor FindActorByFilter(string filter)
        {
            if (GameData.Buildings.HasKey(filter)) return FindBuilding(filter);
            var actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Actor a = null;
            GetAllActorsWithJob(filter, ref actors);
            if (GameData.Injuries.HasKey(filter)) FilterActorsByState(filter, ref actors);
            if (actors.Count > 0)
            {
                a = actors[Random.Range(0, actors.Count)];
            }
            else
            {
                // When no job match exists, a human whose first and last names both occur inside
                // the filter is used, the last such human in list order winning.
                for (int i = 0; i < _actors.Count; i++)
                {
                    if (_actors[i] is ActorHuman human && filter.Contains(human.FirstName) && filter.Contains(human.LastName))
                    {
                        a = human;
                    }
                }
            }
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
            return a;
        }

        /// <summary>
        /// Returns the first human with an exactly matching first and last name, optionally also
        /// requiring a compatible job.
        /// </summary>
        public ActorHuman FindActor(string firstName, string lastName, string job, int age)
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (actor.FirstName != firstName) continue;
                if (actor.LastName != lastName) continue;
                if (!string.IsNullOrEmpty(job) && !ActorMovable.IsJobCompatible(actor.Job, job)) continue;

                return actor;
            }

            return null;
        }

        /// <summary>
        /// Appends vehicles whose vehicle type is compatible with the requested type.
        /// </summary>
        public void FindVehicles(string vehicleType, ref List<Actor> vehicles)
        {
            for (var i = 0; i < _actors.Count; i++)
            {
                if (!(_actors[i] is ActorVehicle vehicle)) continue;
                if (!ActorMovable.IsJobCompatible(vehicle.VehicleType, vehicleType)) continue;
                vehicles.Add(vehicle);
            }
        }

        /// <summary>
        /// Scout cap is (base scout count + rounded team size modifier of the scout tent) × its
        /// scout slots; for example (3 + 1) × 2 = 8. Other units use the staff lodging slot count,
        /// and a missing room gives 0.
        /// </summary>
        public double GetCurrentCap(string unit)
        {
            if (unit.Equals("scout"))
            {
                BuildingRoom scoutRoom = player.Actors.FindBuildingRoom("scout_tent");
                if (scoutRoom == null) return default;
                return (GameData.Etc.scouting.max_scout_count_int +
                        Mathf.RoundToInt(scoutRoom.GetParamMod("scout_team_size"))) *
                       scoutRoom.GetCountOfSlotTypeForJob(unit, default(SlotType));
            }
            var room = player.Actors.FindBuildingRoom("staff_lodging");
            if (room == null) return default;
            return room.GetCountOfSlotTypeForJob(unit, default(SlotType));
        }

        /// <summary>
        /// Counts actors of any type that have the state.
        /// </summary>
        public int CountActorsWithState(string state)
        {
            int result = 0;
            for (int i = 0; i < _actors.Count; ++i)
            {
                if (_actors[i].HasState(state)) result++;
            }
            return result;
        }
        
        /// <summary>
        /// Counts humans of a compatible job with the state.
        /// </summary>
        public int CountActorsWithJobAndState(string job, string state)
        {
            int result = 0;
            for (int i = 0; i < _actors.Count; ++i)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                // Dead humans count only when the queried state is "cadaver" itself.
                if(state != "cadaver" && actor.HasState("cadaver")) continue; //don't count dead workers
                if (actor.HasState(state) && ActorMovable.IsJobCompatible(actor.Job, job)) result++;
            }
            return result;
        }

        /// <summary>
        /// Counts humans with a state who are inside a holder whose building has the given untiered
        /// type.
        /// </summary>
        public int CountActorsWithStateInBuilding(string state, string building)
        {
            int result = 0;
            for (int i = 0; i < _actors.Count; ++i)
            {
                if (!(_actors[i] is ActorHuman actor)) continue;
                if (!actor.HasState(state)) continue;
                if (actor.ActorContaining == null) continue;
                if (actor.ActorContaining.Holder.Building == null) continue;
                if (actor.ActorContaining.Holder.Building.TypeNoTier != building) continue;
                result++;
            }
            return result;
        }
        
        /// <summary>
        /// Returns (upper bound, exclusive lower bound) of rehab time percent: (0.33, 0) for
        /// DischargeAble, (0.66, 0.33) for DischargeMostyHealed, (1, 0.66) for DischargeNonWounded,
        /// and zero for anything else.
        /// </summary>
        public Vector2 GetRehabEmergencyTreshold(EmergencyType type)
        {
            var vect = Vector2.zero;
            switch (type)
            {
                case EmergencyType.DischargeAble:
                    vect = new Vector2(0.33f, 0);
                    break;
                case EmergencyType.DischargeMostyHealed:
                    vect = new Vector2(0.66f, 0.33f);
                    break;
                case EmergencyType.DischargeNonWounded:
                    vect = new Vector2(1f, 0.66f);
                    break;
            }
            return vect;
        }

        /// <summary>
        /// An actor qualifies when emergency measures are allowed for it and its rehab percent lies
        /// in the band; for example 0.5 falls in (0.33, 0.66].
        /// </summary>
        public bool ActorShouldAttendToEmergency(ActorHuman actor, EmergencyType type, Vector2 rehabTreshold)
        {
            if (!actor.AllowToEmergencyMeasure) return false;
            var percent = actor.GetStateTimePercent("rehab");
            var lastHealed = actor.GetStringParam("last_healed");
            var injury = GameData.Injuries[lastHealed].type;

            // In the non-wounded band, an actor whose last healed injury is psychological
            // qualifies at any rehab percent.
            if (type == EmergencyType.DischargeNonWounded)
            {
                //no physical wounds are dischargable in emergency measure,
                //but all that is left are traumatical wounds and vip civilians in rehab state,
                if (injury == "psychological")
                    return true;

                return percent <= rehabTreshold.x && percent > rehabTreshold.y;
            }

            return percent <= rehabTreshold.x && percent > rehabTreshold.y;
        }

        /// <summary>
        /// Pulls soldiers in rehab whose progress fits the band out of rehab into a relapse state
        /// and hands them to the emergency waiting place's behaviour, then reports how many were
        /// moved.
        /// </summary>
        public void OnEmergencyMeasures(EmergencyType type)
        {
            var actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var b = FindBuilding("rehab_tent");
            GetAllActorsWithJobAndState("soldier", "rehab", ref actors);
            var vect = GetRehabEmergencyTreshold(type);

            ActorBuilding w = FindBuilding("emergency_waiting_place");
            // The waiting place's current behaviour has to be an emergency-measure behaviour,
            // since targets are added to it.
            AIBehaviourEmergencyMeasure em = w.CurrentBehaviour as AIBehaviourEmergencyMeasure;
            int count = 0;

            foreach (var actor in actors)
            {
                //skip those he is in the rehab
                if (actor.ActorContaining != b)
                {
                    //and skip them if he is in progress of leaving to rehab or idling inside it due to flooding
                    var leaveBehaviour = actor.GetCurrentBehaviour<AIBehaviourLeaveEnterHolder>(true);
                    // Soldiers not inside the rehab tent are kept only if they are currently
                    // leaving for or entering the tent.
                    if (!(leaveBehaviour != null && leaveBehaviour.Building != null && leaveBehaviour.Building == b)) continue;
                }

                // Relapse comes first so the rehab state is gone before the actor's behaviours are
                // cleared and it is handed over.
                if (ActorShouldAttendToEmergency(actor, type, vect))
                {
                    RelapseOfDisease(actor);
                    // Behaviours are disposed one at a time until the actor reports idle, so
                    // AddTarget gets an actor with no pending work.
                    while (!actor.IsIdle)
                        actor.ClearAndDisposeBehaviour();
                    em.AddTarget(actor);
                    actor.SetParamModifier("PostRehabDecision", 1);
                    ++count;
                }
            }

            // The emergency state and the prompt happen only if at least one soldier was moved;
            // the prompt carries the count as text.
            if (count > 0)
            {
                w.AddState("emergency");
                // Param is set before OnIssue is raised with this object, so the prompt built here
                // is what the callback exposes.
                Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.EmergencyMeasuresUsed, count.ToString()).Create();
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }

            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
        }

        /// <summary>
        /// Replaces the rehab state with a reappear state chosen by the last healed injury's type,
        /// passing the stat and the injury id as state params; nothing happens when either the
        /// injury or its type is empty.
        /// </summary>
        void RelapseOfDisease(ActorHuman actor)
        {
            var injury = actor.GetStringParam("last_healed");
            var state = "";
            float stat = 100;
            if (string.IsNullOrEmpty(injury)) return;
            var type = GameData.Injuries[injury].type;
            if (string.IsNullOrEmpty(type)) return;
            float time = GetReappearTimeInMinutes(injury);
            // Chemical and physical relapses carry the rehab percent × 100 as their stat and keep
            // the full time; psychological ones keep a stat of 100.
            switch (type)
            {
                case "chemical":
                    state = "reappear_chem";
                    stat = actor.GetStateTimePercent("rehab") * 100;
                    break;
                case "psychological":
                    state = "reappear_trauma";
                    // Psychological relapse time shrinks with rehab progress; for example 120
                    // minutes at 0.25 progress becomes 90.
                    time *= 1 - actor.GetStateTimePercent("rehab");
                    break;
                default:
                    state = "reappear_phys";
                    stat = actor.GetStateTimePercent("rehab") * 100;
                    break;
            }
            actor.RemoveState("rehab");
            // Param order is the stat text first, then the injury id.
            List<string> data = ObjectPool.GetFromGenericPool<List<string>>();
            data.Add(stat.ToString());
            data.Add(injury);
            actor.AddState(state, (int) time, paramOverride: data);
            ObjectPool.ReturnToGenericPool<List<string>>(data);
        }

        /// <summary>
        /// The random value is truncated before being multiplied by 60; for example a range of 1.0
        /// to 3.0 rolling 2.7 gives 120.
        /// </summary>
        public int GetReappearTimeInMinutes(string injury)
        {
            return 60 * (int) Random.Range(Injuries[injury].reapear_time_min_float,
                Injuries[injury].reapear_time_max_float);
        }

        /// <summary>
        /// Returns the humans whose rehab_time param is strictly above the threshold, boxed as
        /// objects in a new list.
        /// </summary>
        public List<object> GetActorsByRestRehabTime(List<ActorHuman> actors, float thresholdOfRehabTime)
        {
            List<object> actorsObjects = new List<object>();
            foreach (ActorHuman actor in actors)
            {
                if (actor.GetParam("rehab_time") > thresholdOfRehabTime)
                {
                    actorsObjects.Add(actor);
                }
            }
            return actorsObjects;
        }

        /// <summary>
        /// Returns the worker slot capacity for a job from the room that houses it.
        /// </summary>
        public int CountMaxCapForActor(string job)
        {
            var staffBuilding = player.Actors.FindBuildingRoom("staff_lodging");
            // An untiered job is first mapped to a tiered unit through its id_no_tier match.
            if (!job.Contains("_t")) job = Units.GetMatch("id_no_tier", job);
            var actor = Units[job];
            // Scouts and doctors use their unit's default building; scouts are counted by base id,
            // doctors by untiered id.
            if (actor.base_id == "scout")
            {
                var room = player.Actors.FindBuildingRoom(actor.default_building);
                if (!room) return 0;
                return room.GetCountOfSlotTypeForJob(actor.base_id, SlotType.Worker);
            }
            else if (actor.base_id == "doctor")
            {
                var room = player.Actors.FindBuildingRoom(actor.default_building);
                if (!room) return 0;
                return room.GetCountOfSlotTypeForJob(actor.id_no_tier, SlotType.Worker);
            }
            else if (!staffBuilding || staffBuilding.CheckContainingSlotForJob(actor.base_id))
            {
                // This branch is also taken when no staff lodging exists, and then returns 0;
                // otherwise lodging that has a slot for the job supplies the count, and the
                // remaining jobs fall through to their default building with non-existent rooms
                // included.
                if (!staffBuilding) return 0;
                return staffBuilding.GetCountOfSlotTypeForJob(actor.base_id, SlotType.Worker);
            }
            else
            {
                var r = player.Actors.FindBuildingRoom(actor.default_building, true);
                if (!r) return 0;
                return r.GetCountOfSlotTypeForJob(actor.base_id, SlotType.Worker);
            }
        }
    }
}
