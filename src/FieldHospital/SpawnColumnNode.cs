/*
 * Spawns a marching column of soldier rows and vehicles onto a Bezier spline when the node begins,
 * then watches it until every unit has left the spline. Begin reads the counts from linked inputs,
 * SpawnUnits creates the units in random batches and spaces them along the spline, and
 * SetUnitsSpeed clamps them all to the slowest one. The column state lives in pooled lists stored
 * under name-prefixed cache keys through Save and Load, so each method reloads them instead of
 * holding them in fields. Tick removes units that stopped following the spline and ends the column
 * once none remain, while RareTick keeps side soldiers aligned. OnGameSave and OnGameLoaded
 * persist and rebuild the column by actor index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FSM;
using Base;
using EPOOutline;

namespace FieldHospital
{
    public class SpawnColumnNode : ActionNode, ITickableNode, IRareTickableNode
    {
        /// <summary>
        /// Read from the linked reverseMovement input on each access, so placement in SpawnUnits
        /// and the direction passed in MoveBySpline follow the current link value.
        /// </summary>
        private bool IsReverse => GetLinkedFlag("reverseMovement");
        /// <summary>
        /// Passed as the direction argument to each actor's MoveBySpline call: 0.1 when reversed,
        /// otherwise 0.
        /// </summary>
        private float Direction => IsReverse ? 0.1f : 0;

        /// <summary>
        /// Cache keys, each prefixed with the node Name so several column nodes keep separate
        /// state.
        /// </summary>
        private string splineCache;
        private string soldiersRowsCache;
        private string unitsSpeedCache;
        private string unitsCache;
        private string soldiersCache;
        private string unitSplineCache;
        private string badSaveCache;

        /// <summary>
        /// totalUnitCount is soldier rows plus vehicles and is the target SpawnUnits loops toward;
        /// spawnedUnits counts units actually created, and a failed vehicle spawn lowers
        /// totalUnitCount instead so the two can still meet.
        /// </summary>
        private int totalUnitCount;
        private int vehicleCount;
        private int spawnedUnits;

        /// <summary>
        /// Slowest MaxSpeed among the column's units, also saved under unitsSpeedCache for
        /// ResumeColumnMoving.
        /// </summary>
        private float lowestUnitSpeed;

        /// <summary>
        /// Remaining count per vehicle key; it exists only during Begin, is consumed by
        /// SpawnVehicle and goes back to the pool right after SpawnUnits.
        /// </summary>
        private Dictionary<string, int> _vehiclesToSpawn;

        public SpawnColumnNode(NodeData data) : base(data)
        {
            splineCache = Name + "_spline";
            soldiersRowsCache = Name + "_soldiersRows";
            unitsSpeedCache = Name + "_unitsSpeed";
            unitsCache = Name + "_units";
            soldiersCache = Name + "_soldiers";
            unitSplineCache = Name + "_unitSpline";
            badSaveCache = Name + "_badSave";
        }

        protected override void CreateActions()
        {
            base.CreateActions();

            // The toggleExit action reapplies the stored column speed to every unit.
            _actions["toggleExit"] = ResumeColumnMoving;
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();

            _events["onDespawn"] = new List<Action>();            
        }

        public override void Begin()
        {
            base.Begin();

            // These lists are saved under cache keys and kept until PerformNode returns them to
            // the pool.
            var soldiers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var units = ObjectPool.GetFromGenericPool<List<ActorMovable>>();
            var unitsSplines = ObjectPool.GetFromGenericPool<List<string>>();

            spawnedUnits = 0;
            totalUnitCount = 0;
            vehicleCount = 0;

            var soldierRows = (int)GetLinkedNumber("SoldierRows");
            var truckCount = (int)GetLinkedNumber("Truck");
            var ambulanceCount = (int)GetLinkedNumber("Ambulance");
            var tankA7VCount = (int)GetLinkedNumber("TankA7V");
            var tankRenaultFTCount = (int)GetLinkedNumber("TankRenaultFT");
            var tankMkVCount = (int)GetLinkedNumber("TankMkV");
            var tankMkVWhippetCount = (int)GetLinkedNumber("TankWhippet");

            // Each soldier row counts as one unit because only its middle soldier enters the units
            // list; for example 4 rows, 2 trucks and 1 tank give totalUnitCount 7.
            totalUnitCount += soldierRows;

            vehicleCount += truckCount;
            vehicleCount += ambulanceCount;
            vehicleCount += tankA7VCount;
            vehicleCount += tankRenaultFTCount;
            vehicleCount += tankMkVCount;
            vehicleCount += tankMkVWhippetCount;

            totalUnitCount += vehicleCount;

            Save(soldierRows, soldiersRowsCache);

            _vehiclesToSpawn = ObjectPool.GetFromGenericPool<Dictionary<string, int>>();

            // Only positive counts get an entry, so the random picks in SpawnUnits never land on a
            // type with nothing to spawn.
            if (truckCount > 0)
            {
                _vehiclesToSpawn.Add("truck", truckCount);
            }

            if (ambulanceCount > 0)
            {
                _vehiclesToSpawn.Add("ambulance", ambulanceCount);
            }

            if(tankA7VCount > 0)
            {
                _vehiclesToSpawn.Add("tankA7V", tankA7VCount);
            }

            if(tankRenaultFTCount > 0)
            {
                _vehiclesToSpawn.Add("tankRFT", tankRenaultFTCount);
            }

            if(tankMkVCount > 0)
            {
                _vehiclesToSpawn.Add("tankMKV", tankMkVCount);
            }

            if(tankMkVWhippetCount > 0)
            {
                _vehiclesToSpawn.Add("tankMKVW", tankMkVWhippetCount);
            }

            Save(soldiers, soldiersCache);
            Save(units, unitsCache);
            Save(unitsSplines, unitSplineCache);

            // The spline is stored in the cache here only when its entry point is occupied: the
            // end point when reversed, otherwise progress 0.
            var spline = SceneObjectsCollection<BezierSpline>.Instance.FindObject(GetLinkedString("entrySpline")) as BezierSpline4PointWide;

            if (spline)
            {
                if(!spline.IsFreeAt(IsReverse ? spline.GetEndPointForNewActor() : 0))
                    Save(spline, splineCache);
            }

            // Spawning runs to completion here, so the vehicle dictionary can go back to the pool
            // as soon as it returns.
            SpawnUnits();

            ObjectPool.ReturnToGenericPool(_vehiclesToSpawn);
            _vehiclesToSpawn = null;

            // The node ends immediately but stays registered for ticking; Tick and RareTick keep
            // driving the column after End.
            NodeThread.Current.StartTicking(this);
            NodeThread.Current.StartRareTicking(this);

            End();
        }

        public override bool GetFlag(string name = "")
        {
            Load(out List<ActorMovable> units, unitsCache);

            // True only while the first unit in the list exists and has a positive current speed.
            return units.Count > 0 && units[0] != null && units[0].CurrentSpeed > 0;
        }

        /// <summary>
        /// Returns the middle unit of the column, index 2 for both 5 and 4 units, or null when the
        /// column is empty.
        /// </summary>
        public override object GetObject(string name = "")
        {
            Load(out List<ActorMovable> units, unitsCache);

            if (units.Count <= 0)
                return null;

            return units[units.Count / 2];
        }

        /// <summary>
        /// Builds one row of three soldiers: the left and right ones are parented to the middle
        /// one, and only the middle one enters units and unitsSplines, which keeps those two lists
        /// index-aligned.
        /// </summary>
        private void SpawnSoldiersRow()
        {
            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<string> unitsSplines, unitSplineCache);

            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            var mainSoldier = player.Actors.CreateRandomActor("soldier_dummy");
            var leftSoldier = player.Actors.CreateRandomActor("soldier_dummy");
            var rightSoldier = player.Actors.CreateRandomActor("soldier_dummy");

            leftSoldier.transform.SetParent(mainSoldier.transform);
            rightSoldier.transform.SetParent(mainSoldier.transform);

            // Called in main, left, right order, which fixes the triple layout of the soldiers
            // list that UpdateSideSoldiers, RemoveActorFromColumn and OnGameLoaded index into.
            SetSpawnedSoldier(mainSoldier, player, true);
            SetSpawnedSoldier(leftSoldier, player);
            SetSpawnedSoldier(rightSoldier, player);

            // Set after SetSpawnedSoldier because SetSideSoldier resets the local transform; these
            // offsets place the side soldiers 3 units to either side.
            leftSoldier.transform.localPosition = Vector3.left * 3;
            rightSoldier.transform.localPosition = Vector3.right * 3;

            units.Add(mainSoldier);
            unitsSplines.Add("entrySpline");

            spawnedUnits++;
        }

        /// <summary>
        /// Equips the running weapon holder, replaces the actor's behaviour with AwaitingOrders and
        /// appends it to the soldiers cache; side soldiers are then made passive followers.
        /// </summary>
        private void SetSpawnedSoldier(ActorHuman soldier, PlayerGameAgent player, bool isMainSoldier = false)
        {
            Load(out List<ActorHuman> soldiers, soldiersCache);

            Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.runningHolder);

            soldier.ClearBehaviour();
            player.Orders.CreateBehaviour(BehaviourType.AwaitingOrders, soldier);

            soldiers.Add(soldier);

            if (!isMainSoldier)
            {
                SetSideSoldier(soldier);
                return;
            }

            soldier.BlockVisualAids = true;
        }

        /// <summary>
        /// Side soldiers take no control and their nav agent is disabled, so they move only as
        /// children of the middle soldier's transform.
        /// </summary>
        private void SetSideSoldier(ActorHuman sideSoldier)
        {
            sideSoldier.Controllable = false;
            ((sideSoldier.Movement as NavAgentNative).NavAgent as Behaviour).enabled = false;

            sideSoldier.transform.LocalReset();

            sideSoldier.BlockVisualAids = true;
        }

        /// <summary>
        /// Creates one vehicle of the given key and decrements its remaining count, removing the
        /// key at zero. When creation returns null, totalUnitCount drops by one so the SpawnUnits
        /// loop can still end, and the dictionary entry stays.
        /// </summary>
        private void SpawnVehicle(string vehicleName)
        {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            ActorVehicle vehicle = null;

            vehicle = player.Actors.CreateVehicle(vehicleName, "soldier");

            if (vehicle == null)
            {
                totalUnitCount--;
                return;
            }

            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<string> unitsSplines, unitSplineCache);

            vehicle.BlockVisualAids = true;

            _vehiclesToSpawn[vehicleName] -= 1;

            if (_vehiclesToSpawn[vehicleName] <= 0)
            {
                _vehiclesToSpawn.Remove(vehicleName);
            }

            spawnedUnits++;

            units.Add(vehicle);
            unitsSplines.Add("entrySpline");
        }

        /// <summary>
        /// Restores every unit's base speed to the slowest speed saved by SetUnitsSpeed.
        /// </summary>
        private void ResumeColumnMoving()
        {
            Load(out List<ActorMovable> units, unitsCache);
            Load(out float unitSpeed, unitsSpeedCache);

            foreach (var unit in units)
                unit.SetBaseMovementSpeed(unitSpeed);
        }

        /// <summary>
        /// Walks the soldiers list in steps of three, a layout SpawnSoldiersRow and
        /// RemoveActorFromColumn maintain, copying the leader's animator speed to both side
        /// soldiers and snapping them back to their offsets.
        /// </summary>
        private void UpdateSideSoldiers()
        {
            Load(out List<ActorHuman> soldiers, soldiersCache);

            for(int i = 0; i < soldiers.Count; i += 3)
            {
                var mainSoldier = soldiers[i];
                var leftSoldier = soldiers[i + 1];
                var rightSoldier = soldiers[i + 2];

                leftSoldier.SetSideAnimatorSpeedValue(mainSoldier);
                rightSoldier.SetSideAnimatorSpeedValue(mainSoldier);

                leftSoldier.transform.localPosition = Vector3.left * 3;
                rightSoldier.transform.localPosition = Vector3.right * 3;
            }
        }

        /// <summary>
        /// Creates all units in batches, alternating soldier rows and vehicles, then places them
        /// along the entry spline from front to back.
        /// </summary>
        private void SpawnUnits()
        {
            Load(out int soldierRows, soldiersRowsCache);

            // Each unit adds 5 plus 1.8 times its PhysicalSize to unitOffsetOnPath; a unit of size
            // 2 adds 8.6.
            var soldiersRowLength = 5f;
            var unitOffsetOnPath = 0f;
            var unitOffsetOnPathMof = 1.8f;

            var randomGeneratorMax = new System.Random();

            int tilesToSpawnAtOnce;
            int vehiclesToSpawnAtOnce;

            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<string> unitsSplines, unitSplineCache);

            // Loops until created units equal the target; the remaining soldier rows and vehicle
            // count shrink with each batch.
            while (spawnedUnits != totalUnitCount)
            {
                Load(out soldierRows, soldiersRowsCache);

                if (soldierRows > 0)
                {
                    if (soldierRows > 5)
                    {
                        // System.Random.Next excludes its upper bound, so 8 or more rows give a
                        // batch of 5 to 7 and 6 or 7 rows give 5 up to soldierRows minus 1; 5 or
                        // fewer rows are all spawned at once below.
                        tilesToSpawnAtOnce = soldierRows >= 8 ? randomGeneratorMax.Next(5, 8) : randomGeneratorMax.Next(5, soldierRows);

                        for (int i = 0; i < tilesToSpawnAtOnce; i++)
                        {
                            SpawnSoldiersRow();
                            // The last added unit is the middle soldier of the new row, whose size
                            // extends the column length.
                            unitOffsetOnPath += soldiersRowLength + units[units.Count - 1].PhysicalSize * unitOffsetOnPathMof;
                        }

                        Save(soldierRows - tilesToSpawnAtOnce, soldiersRowsCache);
                    }
                    else
                    {
                        for (int i = 0; i < soldierRows; i++)
                        {
                            SpawnSoldiersRow();
                            unitOffsetOnPath += soldiersRowLength + units[units.Count - 1].PhysicalSize * unitOffsetOnPathMof;
                        }

                        Save(0, soldiersRowsCache);
                    }
                }

                if (vehicleCount > 0)
                {
                    // With 3 or more vehicles left a batch is 1 or 2; with 1 or 2 left, Next
                    // returns its lower bound and the batch is 1.
                    vehiclesToSpawnAtOnce = vehicleCount >= 3 ? randomGeneratorMax.Next(1, 3) : randomGeneratorMax.Next(1, vehicleCount);
           

                    for (int i = 0; i < vehiclesToSpawnAtOnce; i++)
                    {
                        // Picks a position at random and walks the entries to reach it, since a
                        // Dictionary cannot be indexed by position.
                        var vehicleToSpawn = randomGeneratorMax.Next(0, _vehiclesToSpawn.Count  - 1);
                        int index = 0;

                        foreach (var vehicle in _vehiclesToSpawn)
                        {
                            if (vehicleToSpawn == index)
                            {
                                SpawnVehicle(vehicle.Key);

                                unitOffsetOnPath += soldiersRowLength + units[units.Count - 1].PhysicalSize * unitOffsetOnPathMof;
                                break;
                            }

                            index++;
                        }
                    }

                    vehicleCount -= vehiclesToSpawnAtOnce;
                }
            }

            var pathSpline = SceneObjectsCollection<BezierSpline>.Instance.FindObject(GetLinkedString("entrySpline"));

            // Only logs when the summed spacing exceeds the spline length; the units are still
            // placed.
            if (pathSpline.GetTotalLength() < unitOffsetOnPath) {
                Debug.LogError("Spawned column is longer then entrySpline - node: "+ Name);
            }

            // The first unit gets the full accumulated offset and each next unit starts one
            // spacing behind, so the earliest spawned unit leads. For two rows of size 2 the total
            // is 17.2: unit 0 starts at 17.2 and unit 1 at 8.6. When reversed the offset is
            // measured back from the spline's end.
            for (int i = 0; i < units.Count; i++)
            {
                float unitStartOffset = IsReverse ? pathSpline.GetTotalLength() - unitOffsetOnPath : unitOffsetOnPath;
                MoveBySpline(units[i], unitsSplines[i], Vector3.zero, unitStartOffset);
                unitOffsetOnPath -= soldiersRowLength + units[i].PhysicalSize * unitOffsetOnPathMof;
            }


            SetUnitsSpeed();
        }

        /// <summary>
        /// Sets every unit's base speed to the lowest MaxSpeed so the column moves together; speeds
        /// 4, 6 and 3 give 3. The list must be non-empty, since units[0] seeds the minimum.
        /// </summary>
        private void SetUnitsSpeed()
        {
            Load(out List<ActorMovable> units, unitsCache);

            lowestUnitSpeed = units[0].MaxSpeed;

            foreach (var unit in units)
            {
                if(unit.MaxSpeed < lowestUnitSpeed)
                {
                    lowestUnitSpeed = unit.MaxSpeed;
                }
            }

            Save(lowestUnitSpeed, unitsSpeedCache);

            foreach (var unit in units)
            {
                unit.SetBaseMovementSpeed(lowestUnitSpeed);
            }
        }

        /// <summary>
        /// Stops both tick registrations when loading flagged a bad save. Otherwise each unit no
        /// longer moving by spline is removed, and once the list is empty PerformNode ends the
        /// column.
        /// </summary>
        public void Tick()
        {
            LoadFlag(out bool badSave, badSaveCache);

            if (badSave)
            {
                NodeThread.Current.StopTicking(this);
                NodeThread.Current.StopRareTicking(this);
                return;
            }

            Load(out List<ActorMovable> units, unitsCache);

            for (int i = 0; i < units.Count; i++)
            {
                if (!units[i].MovingBySpline)
                {
                    RemoveActorFromColumn(i);

                    if(units.Count == 0)
                    {
                        PerformNode();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the unit at actorIndex from units and its spline name from paths at the same
        /// index. For a soldier leader, its two side soldiers are killed and the triple is dropped
        /// from soldiers from the highest index down, so the lower indices stay valid. Actors are
        /// killed only while still taken from the pool and owned.
        /// </summary>
        private void RemoveActorFromColumn(int actorIndex)
        {
            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<ActorHuman> soldiers, soldiersCache);
            Load(out List<string> paths, unitSplineCache);

            var actor = units[actorIndex];

            if(actor is ActorHuman) {

                if(units[actorIndex] is ActorHuman && soldiers.Count > 2)
                {
                    var firstSoldierIndex = soldiers.IndexOf(actor as ActorHuman);

                    var soldier = soldiers[firstSoldierIndex + 2];

                    if (soldier.Poolable.Taken && soldier.Owner > -1)
                        soldier.KillActor(true);

                    soldier = soldiers[firstSoldierIndex + 1];

                    if (soldier.Poolable.Taken && soldier.Owner > -1)
                        soldier.KillActor(true);

                    soldiers.RemoveAt(firstSoldierIndex + 2);
                    soldiers.RemoveAt(firstSoldierIndex + 1);
                    soldiers.RemoveAt(firstSoldierIndex);
                }
            }

            if(units.Count > 0) 
            {
                units.RemoveAt(actorIndex);
                paths.RemoveAt(actorIndex);
            }


            if (actor.Poolable.Taken && actor.Owner > -1)
                actor.KillActor(true);
        }

       public  void RareTick()
        {
            UpdateSideSoldiers();
        }

        /// <summary>
        /// Raises onDespawn before stopping both tick registrations and returning the three pooled
        /// lists to the pool.
        /// </summary>
        private void PerformNode()
        {
            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<ActorHuman> soldiers, soldiersCache);
            Load(out List<string> paths, unitSplineCache);

            RaiseEvent("onDespawn");

            NodeThread.Current.StopTicking(this);
            NodeThread.Current.StopRareTicking(this);

            ObjectPool.ReturnToGenericPool(soldiers);
            ObjectPool.ReturnToGenericPool(units);
            ObjectPool.ReturnToGenericPool(paths);
        }


        /// <summary>
        /// Uses the entry spline linked to the node: when it resolves, the actor is registered on
        /// it and starts at unitStartProgress from startPoint; otherwise the actor goes on along
        /// its current spline from its present position at progress 0.
        /// </summary>
        private void MoveBySpline(ActorMovable actor, string splineName, Vector3 startPoint = default, float unitStartProgress = 0)
        {
            var spline = SceneObjectsCollection<BezierSpline>.Instance.FindObject(GetLinkedString("entrySpline")) as BezierSpline4PointWide;

            if (spline)
            {
                spline.AddActor(actor);

                Save(spline, splineCache);

                actor.MoveBySpline(spline, Direction, unitStartProgress, startPoint);
            }else
                actor.MoveBySpline(actor.GetCurretSpline(), Direction, 0, actor.transform.position);
        }

        /// <summary>
        /// Saves counts plus per-item actor indices and spline names under indexed keys, which
        /// OnGameLoaded reads back in the same order.
        /// </summary>
        public void OnGameSave()
        {
            Load(out List<ActorMovable> units, unitsCache);
            Load(out List<ActorHuman> soldiers, soldiersCache);
            Load(out List<string> unitsSplines, unitSplineCache);

            Save(units.Count, Name + "_units");

            for (int i = 0; i < units.Count; i++)
            {
                Save(units[i].Index, Name + $"_unitIndex_{i}");
            }

            Save(soldiers.Count, Name + "_soldiers");
            for (int i = 0; i < soldiers.Count; i++)
            {
                Save(soldiers[i].Index, Name + $"_soldierIndex_{i}");
            }

            Save(unitsSplines.Count, Name + "_splines");
            for (int i = 0; i < unitsSplines.Count; i++)
            {
                Save(unitsSplines[i], $"{Name}_spline_{i}");
            }
        }

        /// <summary>
        /// Rebuilds the lists from saved actor indices, re-parents side soldiers triple by triple
        /// and makes them passive again, then reattaches each unit to the spline from its current
        /// position and restores the column speed.
        /// </summary>
        public void OnGameLoaded()
        {
            try
            {
                var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

                var units = ObjectPool.GetFromGenericPool<List<ActorMovable>>(); ;
                var soldiers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                var unitsPath = ObjectPool.GetFromGenericPool<List<string>>();

                Load(out int unitsCount, Name + "_units");

                if (unitsCount > 0)
                {
                    for (int i = 0; i < unitsCount; i++)
                    {
                        Load(out int unitIndex, $"{Name}_unitIndex_{i}");

                        var unit = player.Actors.FindActorByIndex(unitIndex) as ActorMovable;
                        unit.MovingOffsetX = 0;

                        unit.BlockVisualAids = true;
                        units.Add(unit);
                    }
                }

                Save(units, unitsCache);

                Load(out int soldiersCount, Name + "_soldiers");

                if (soldiersCount > 0)
                {
                    for (int i = 0; i < soldiersCount; i++)
                    {
                        Load(out int actorIndex, $"{Name}_soldierIndex_{i}");

                        var soldier = player.Actors.FindActorByIndex(actorIndex) as ActorHuman;

                        Events.Actors.Equipment.OnWeaponEquip.Invoke(soldier, ActorSideDataWeapon.runningHolder);

                        soldiers.Add(soldier);
                    }

                    for (int i = 0; i < soldiers.Count; i+=3)
                    {
                        soldiers[i + 1].transform.SetParent(soldiers[i].transform);
                        soldiers[i + 2].transform.SetParent(soldiers[i].transform);

                        SetSideSoldier(soldiers[i + 1]);
                        SetSideSoldier(soldiers[i + 2]);

                        soldiers[i + 1].transform.localPosition = Vector3.left * 3;
                        soldiers[i + 2].transform.localPosition = Vector3.right * 3;
                    }
                }

                Save(soldiers, soldiersCache);

                Load(out int splinesCount, Name + "_splines");

                if (splinesCount > 0)
                {
                    for (int i = 0; i < splinesCount; i++)
                    {
                        Load(out string unitSpline, $"{Name}_spline_{i}");
                        unitsPath.Add(unitSpline);

                        // units[i] pairs with spline entry i, the same alignment SpawnUnits and
                        // RemoveActorFromColumn keep.
                        if (units[i] != null)
                        {
                            MoveBySpline(units[i], unitSpline, units[i].transform.position);
                        }
                    }

                    // Speed is recomputed and reapplied only when spline names were saved.
                    SetUnitsSpeed();

                    ResumeColumnMoving();
                }

                Save(unitsPath, unitSplineCache);
            }
            catch
            {
                // Any failure marks the column as a bad save so Tick stops both registrations, and
                // each saved actor that still resolves gets the BadEgg_ToDispose parameter
                // modifier.
                Debug.LogError("Bad save. Skipping column.");
                SaveFlag(true, badSaveCache);

                var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

                Load(out int unitsCount, Name + "_units");

                if (unitsCount > 0)
                {
                    for (int i = 0; i < unitsCount; i++)
                    {
                        Load(out int unitIndex, $"{Name}_unitIndex_{i}");

                        var unit = player.Actors.FindActorByIndex(unitIndex) as ActorMovable;

                        if (unit)
                        {
                            unit.SetParamModifier("BadEgg_ToDispose", 1.1f);
                        }
                    }
                }

                Load(out int soldiersCount, Name + "_soldiers");

                if (soldiersCount > 0)
                {
                    for (int i = 0; i < soldiersCount; i++)
                    {
                        Load(out int actorIndex, $"{Name}_soldierIndex_{i}");

                        var soldier = player.Actors.FindActorByIndex(actorIndex) as ActorHuman;

                        if (soldier)
                        {
                            soldier.SetParamModifier("BadEgg_ToDispose", 1.1f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static metadata for the node editor: input names with value types, output names, and an
        /// editor-only flag.
        /// </summary>
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("SoldierRows", typeof(int)),
            new KeyValuePair<string, Type>("Truck", typeof(int)),
            new KeyValuePair<string, Type>("Ambulance", typeof(int)),
            new KeyValuePair<string, Type>("TankA7V", typeof(int)),
            new KeyValuePair<string, Type>("TankRenaultFT", typeof(int)),
            new KeyValuePair<string, Type>("TankMkV", typeof(int)),
            new KeyValuePair<string, Type>("TankWhippet", typeof(int)),
            new KeyValuePair<string, Type>("entrySpline", typeof(string)),
            new KeyValuePair<string, Type>("reverseMovement", typeof(bool)),
        };

        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("onDespawn", typeof(Action)),
            new KeyValuePair<string, Type>("cameraFollow", typeof(object)),
            new KeyValuePair<string, Type>("isMoving", typeof(bool)),
        };

        private static bool EditorOnly => true;
    }
}
