/*
 * Singleton that keeps idle soldiers, owned by player agent 2, seated in the idle slots of
 * aggregation-point buildings belonging to player agent 0. InitializeIdleSoldiers sets the rest
 * and activity ranges and grows or shrinks the soldier count to a share of all slots, placing each
 * new soldier through TrySendSoldierToSlot. When the combat attack event fires, soldiers not
 * already in a bunker are ordered to the nearest bunker under this object. For saves, the four
 * range values round-trip as floats, and Update rebuilds the soldier list after a load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FieldHospital
{
    public class TrenchIdleSoldiersManager : Base.MonoSingleton<TrenchIdleSoldiersManager>
    {

        /// <summary>
        /// Filled lazily by GetAggregationPoints from player agent 0's buildings that carry
        /// aggregation-point side data.
        /// </summary>
        private List<ActorBuilding> _aggregationPoints;
        /// <summary>
        /// Filled from the ActorBuilding components under this object the first time a soldier is
        /// sent to rest.
        /// </summary>
        private List<ActorBuilding> _bunkers;

        /// <summary>
        /// Soldiers spawned here or recovered after a load, kept so they can be trimmed, sent to
        /// bunkers or killed on destroy.
        /// </summary>
        private List<ActorHuman> _idleSoldiers;

        private PlayerGameAgent _dummyPlayer => Base.PlayersManager.GetPlayerAgent<PlayerGameAgent>(2);

        public override void Awake()
        {
            base.Awake();
            Events.Gameplay.Combat.OnAttack += OnAttackStart;
        }

        float _minRestTime;
        float _maxRestTime;

        int _minNumberOfActivities;
        int _maxNumberOfActivities;

        /// <summary>
        /// Set by SetDataFromLoad so that Update rebuilds the soldier list once, after the load
        /// finishes.
        /// </summary>
        bool _waitingForLoadToEnd;  

        void Update()
        {
            // The rebuild runs on the first Update after no load is pending, and only once per
            // SetDataFromLoad.
            if (Base.GameSave.LoadPending)
            {
                return;
            }
            if (!_waitingForLoadToEnd)
            {
                return;
            }
            _waitingForLoadToEnd = false;

            var actors = _dummyPlayer.Actors.GetAllActors();
            foreach (var actor in actors)
            {
                var param = actor.GetParam("TrenchIdleSoldier");
                // Any positive TrenchIdleSoldier value marks an actor as one of these soldiers.
                if (param > 0) _idleSoldiers.Add(actor as ActorHuman);
            }
            

        }

        public void GetDataForLoad(out float[] data)
        {

            data = new float[4];

            data[0] = _minRestTime;
            data[1] = _maxRestTime;

            // The 0.1 margin keeps the float above the whole number, so truncation in
            // SetDataFromLoad restores it. For example, 3 is stored as 3.1 and loads back as 3.
            data[2] = _minNumberOfActivities + 0.1f;
            data[3] = _maxNumberOfActivities + 0.1f;

        }

        public void SetDataFromLoad(float[] data)
        {

            // An array of any other length is ignored, and the current values are kept.
            if (data == null || data.Length != 4) return;

            _minRestTime = data[0];
            _maxRestTime = data[1];

            _minNumberOfActivities = (int)data[2];
            _maxNumberOfActivities = (int)data[3];

            // The list is replaced rather than cleared, so soldiers tracked before the load are
            // dropped and rebuilt from the save by Update.
            _idleSoldiers = new List<ActorHuman>();
            _waitingForLoadToEnd = true;
        }

        void GetAggregationPoints()
        {
            List<ActorBuilding> list = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

            Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllBuildings(ref list);

            _aggregationPoints = new List<ActorBuilding>();

            foreach (ActorBuilding building in list)
            {
                ActorSideDataAggregationPoint sidedata = building.GetSideData<ActorSideDataAggregationPoint>();
                if (sidedata != null) _aggregationPoints.Add(building);
            }

            Base.ObjectPool.ReturnToGenericPool(list);
        }

        /// <summary>
        /// Can be called again to resize: existing soldiers are kept, and only the difference is
        /// spawned or killed.
        /// </summary>
        public void InitializeIdleSoldiers(float slotUsagePercentage, float minRestTime, float maxRestTime, int minNumberOfActivities, int maxNumberOfActivities)
        {
            _minRestTime = minRestTime;
            _maxRestTime = maxRestTime;
            
            _minNumberOfActivities = minNumberOfActivities;
            _maxNumberOfActivities = maxNumberOfActivities;

            // Aggregation points are gathered once, and again only while the cached list is empty.
            if (_aggregationPoints == null || _aggregationPoints.Count == 0) GetAggregationPoints();

            int totalSlots = 0;
            foreach (ActorBuilding point in _aggregationPoints)
            {
                totalSlots += point.GetSideData<ActorSideDataAggregationPoint>().IdleSoldierSlotsCount();
            }

            // For example, 12 slots at 0.3 give 3.6, which rounds to 4 soldiers.
            int SoldiersToSpawn = Mathf.RoundToInt(totalSlots * slotUsagePercentage);

            if (_idleSoldiers == null)
            {
                 _idleSoldiers = new List<ActorHuman>();
            }

            if (_idleSoldiers.Count < SoldiersToSpawn)
            {
                for (int i = _idleSoldiers.Count; i < SoldiersToSpawn; i++)
                {
                    // New soldiers are warped straight into a slot instead of walking there. One
                    // that finds no free slot is killed at once, so the list can end up short of
                    // the target.
                    ActorHuman soldier = _dummyPlayer.Actors.CreateRandomActor(Base.GameData.Units.soldier_t1.id_no_tier, false, "");
                    soldier.BlockVisualAids = true;
                    soldier.SetParamModifier("TrenchIdleSoldier", 1f);
                    if (TrySendSoldierToSlot(soldier, true))
                    {
                        _idleSoldiers.Add(soldier);
                    }
                    else
                    {
                        soldier.BlockVisualAids = false;
                        soldier.KillActor();
                    }

                }

            }
            else if (_idleSoldiers.Count > SoldiersToSpawn)
            {
                // Trimming runs from the end of the list, so the indices still to visit stay valid
                // while entries are removed.
                for (int i = _idleSoldiers.Count - 1; i >= SoldiersToSpawn; i--)
                {
                    _idleSoldiers[i].BlockVisualAids = false;
                    _idleSoldiers[i].KillActor();
                    _idleSoldiers.Remove(_idleSoldiers[i]);
                }
            }

        }

        public void SendSoldierToRestInBunker(ActorHuman soldier)
        {
            if (_bunkers == null) _bunkers = GetComponentsInChildren<ActorBuilding>().ToList();
            ActorBuilding bunker = FindClosestBunker(soldier.transform.position);

            // The soldier is ordered to leave its current holder and enter the bunker, without a
            // specific slot.
            _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldier, null, bunker);
        }

        /// <summary>
        /// Returns false only when no aggregation point has a free idle slot. With warp, the
        /// nearest-point step is skipped, and a random point with free slots is used.
        /// </summary>
        public bool TrySendSoldierToSlot(ActorHuman soldier, bool warp = false)
        {

            HolderSlot targetslot = null;
            ActorBuilding targetbuilding = null;

            if (!warp)
            {
                // Without warp, the nearest aggregation point is preferred, but only if it still
                // has a free slot. Otherwise the code falls through to the random pick.
                targetbuilding = FindClosestAggregationPoint(soldier.transform.position);
                if (targetbuilding != null) 
                {
                    var sidedata = targetbuilding.GetSideData<ActorSideDataAggregationPoint>();

                    if (sidedata != null && sidedata.FreeIdleSoldierSlotsCount() > 0)
                    {
                        targetslot = sidedata.GetFreeIdleSoldierSlot().Slot;
                    }
                }
            }
            if (targetslot == null)
            {
                List<ActorBuilding> availableAggregationPoints = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

                foreach (ActorBuilding aggr in _aggregationPoints)
                {
                    if (aggr.GetSideData<ActorSideDataAggregationPoint>().FreeIdleSoldierSlotsCount() > 0) availableAggregationPoints.Add(aggr);
                }

                if (availableAggregationPoints.Count == 0) return false;

                // Random.Range with int bounds excludes the upper bound, so every available point
                // can be picked.
                ActorSideDataAggregationPoint values = availableAggregationPoints[UnityEngine.Random.Range(0, availableAggregationPoints.Count)].GetSideData<ActorSideDataAggregationPoint>();

                targetbuilding = values.Building;
                targetslot = values.GetFreeIdleSoldierSlot().Slot;

                Base.ObjectPool.ReturnToGenericPool(availableAggregationPoints);
            }

            if (warp)
            {
                // Warping places the soldier at the slot and enters the holder immediately,
                // instead of issuing a walk order.
                soldier.Warp(targetslot.transform.position);
                targetslot.Holder.ActorEnter(soldier, targetslot, false);
            }
            else
            {
                _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldier, null, targetbuilding, targetslot);
            }
            return true;
        }

        public float GetRestingTime()
        {
            return UnityEngine.Random.Range(_minRestTime, _maxRestTime);
        }

        public int GetNumberOfActivities()
        {
            // The int overload excludes the upper bound, so with a minimum of 2 and a maximum of 5
            // the result is 2, 3 or 4.
            return UnityEngine.Random.Range(_minNumberOfActivities, _maxNumberOfActivities);
        }

        public ActorBuilding FindClosestBunker(Vector3 soldierPos)
        {
            return FindClosestBuilding(ref _bunkers, soldierPos);
        }

        public ActorBuilding FindClosestAggregationPoint(Vector3 soldierPos)
        {
            return FindClosestBuilding(ref _aggregationPoints, soldierPos);
        }

        /// <summary>
        /// Linear scan by straight-line distance. An empty list returns null, and on equal
        /// distances the earlier building wins.
        /// </summary>
        public ActorBuilding FindClosestBuilding(ref List<ActorBuilding> buildings, Vector3 soldierPos)
        {
            ActorBuilding closestBuilding = null;
            float closestDistance = float.MaxValue;
            for (int i = 0; i < buildings.Count; i++)
            {
                var distance = Vector3.Distance(soldierPos, buildings[i].transform.position);
                if (distance < closestDistance)
                {
                    closestBuilding = buildings[i];
                    closestDistance = distance;
                }
            }

            return closestBuilding;
        }

        public void OnAttackStart()
        {
            if (_idleSoldiers == null) return;

            foreach (ActorHuman soldier in _idleSoldiers)
            {
                ActorBuilding building = soldier.ActorContaining as ActorBuilding;
                // Soldiers already inside a bunker stay put. All others, including those seated at
                // aggregation points or walking, get a bunker order.
                if (building != null) if (building.IsType("bunker")) continue;

                SendSoldierToRestInBunker(soldier);
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            if (_idleSoldiers != null)
            {
                for (int i = 0; i < _idleSoldiers.Count; i++)
                {
                    // Spawned soldiers are killed along with the manager, and the attack handler
                    // is removed last.
                    _idleSoldiers[i].KillActor();
                }
                _idleSoldiers.Clear();

            }

            Events.Gameplay.Combat.OnAttack -= OnAttackStart;
        }

    }

}
