/*
 * Holds the map data of a point of interest: its radius decal, owner-coloured elements, nests and
 * links to adjacent points, plus scoring queries for the behaviour tree. Awake sizes the decal and
 * caches the description key and the trench spline. OnSpawn and OnActorOwnerAssigned both refresh
 * a cache that maps each adjacent point to its nest nearest this one. The scoring methods build on
 * GetStrength, the sum of nest strengths, and sort neighbours by owner id, with owner 2 treated as
 * untaken. GetPOIAccess reads the nest cache, so it relies on one of those two refresh calls
 * having run first.
 */
using System;
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace FieldHospital
{
    public class ActorSideDataPOI : ActorSideData
    {
        /// <summary>
        /// Half the footprint: Awake sets the decal's x and y size to twice this, so a radius of 10
        /// gives a 20 by 20 decal.
        /// </summary>
        [SerializeField]
        private float radius;
        /// <summary>
        /// OnSpawn moves only the direct children of each parent to terrain height; deeper
        /// descendants move only with their parent.
        /// </summary>
        [SerializeField]
        private Transform[] fitToTerrainParents;

        [SerializeField]
        private DecalProjector radiusDecal;
        /// <summary>
        /// Indexed by owner id in OnActorOwnerAssigned; an owner id at or past the array length
        /// leaves the decal with no material.
        /// </summary>
        [SerializeField]
        private Material[] radiusDecalMaterials;

        /// <summary>
        /// Indexed by owner id: only the element whose index equals the owner stays active, all
        /// others are switched off.
        /// </summary>
        [SerializeField]
        private GameObject[] ownerElements;

        [SerializeField]
        private Vector2 coordinates;

        [SerializeField]
        private List<POINest> nests;
        [SerializeField]
        private List<ActorSideDataPOI> adjacentPOIs;

        [SerializeField]
        private ActorHolder woundedAggregationPoint;

        /// <summary>
        /// Built in Awake as the object name plus "_desc", so it is null before Awake runs.
        /// </summary>
        private string _descriptionKey;

        public string IDKey => name;
        public string DescKey => _descriptionKey;
        public float Radius => radius;
        public List<POINest> Nests => nests;

        /// <summary>
        /// Looks up the building's room with id "poi"; the cast yields null if that room is not a
        /// POINest. HasMachineGun and HasFreeMachineGunSlot iterate its slots.
        /// </summary>
        public POINest POINest => Building.FindRoom("poi") as POINest;

        public ActorBuilding Building => actor as ActorBuilding;
        public ActorHolder WoundedAggregationPoint => woundedAggregationPoint;

        public Vector2 Coords => coordinates;
        public IEnumerable<ActorSideDataPOI> AdjacentPOIs => adjacentPOIs;

        /// <summary>
        /// Taken from a BezierSpline4Point on the same object in Awake; null if there is none.
        /// </summary>
        [field: NonSerialized]
        public BezierSpline4Point TrenchPath { get; private set; }

        public override string IconPoolOverride => "HUD_IconPOI";

        [SerializeField]
        private bool showNestConnections;

        [SerializeField]
        [Range(0.0f,100.0f)]
        private float gizmoHeightOffset = 25.0f;

        private bool _inventoryProcessed;

        [SerializeField]
        public POICrewStance CrewStance;

        public enum POICrewStance 
        {
            Defensive,
            Agressive
        }

        protected override void Awake()
        {
            base.Awake();

            _descriptionKey = IDKey + "_desc";

            var decal = radiusDecal;
            if (decal)
            {
                // Keeps the projector depth and sets width and height to the diameter.
                decal.size = new Vector3(Radius * 2, Radius * 2, decal.size.z);
            }

            TrenchPath = GetComponent<BezierSpline4Point>();
        }

        public void OnSpawn()
        {
            FetchAdjacentNests();

            // Iterating a Transform yields its direct children; each is snapped to terrain height
            // while keeping its x and z.
            for(var j = 0; j < fitToTerrainParents.Length; ++j) {
                foreach(Transform child in fitToTerrainParents[j]) {
                    Vector3 position = child.position;
                    position.y = TerrainManager.GetHeightAtLoc(position);
                    child.position = position;
                }
            }
        }

        public override void OnActorOwnerAssigned()
        {
            var decal = radiusDecal;
            if (decal)
            {
                decal.material = radiusDecalMaterials.Length > actor.Owner ? radiusDecalMaterials[actor.Owner] : null;
            }
            for(var i = 0; i < ownerElements.Length; ++i) 
            {
                ownerElements[i].SetActive(i == actor.Owner);
            }
            // The cache is refreshed here as well as in OnSpawn; the second call returns early if
            // it already holds one entry per adjacent point.
            FetchAdjacentNests();
        }

        /// <summary>
        /// True if any slot of the main "poi" nest is a gunner or reloader slot, whether or not it
        /// is occupied.
        /// </summary>
        public bool HasMachineGun()
        {
            foreach (HolderSlot slot in POINest.Slots)
            {
                if (slot.SlotContents == "gunner" || slot.SlotContents == "reloader")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For a gunner, a gunner slot counts as free when it is empty and has no reserver at index
        /// 0. For a reloader the test on the gunner slot is reversed: it must be taken or reserved,
        /// while its linked slot must be empty and unreserved, so a reloader only gets in beside an
        /// existing gunner.
        /// </summary>
        public bool HasFreeMachineGunSlot(bool reloader = false)
        {
            foreach (HolderSlot slot in POINest.Slots)
            {
                if (slot.SlotContents == "gunner")
                {
                    if (reloader)
                    {
                        if (!(slot.IsFree && slot.GetReserver(0) == null) && slot.LinkedSlot.IsFree && slot.LinkedSlot.GetReserver(0) == null)
                            return true;
                    }
                    else if (slot.IsFree && slot.GetReserver(0) == null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each adjacent point to its nest nearest this point's position; read by
        /// GetPOIAccess.
        /// </summary>
        private Dictionary<ActorSideDataPOI, POINest> _adjacentNests;

        private void FetchAdjacentNests()
        {
            // Skips the rebuild when the entry count already matches adjacentPOIs. Missing
            // neighbours and repeated entries are not stored as separate keys, so with any of them
            // the counts differ and the map is rebuilt on every call.
            if (_adjacentNests != null && _adjacentNests.Count == adjacentPOIs.Count)
                return;

            _adjacentNests = new Dictionary<ActorSideDataPOI, POINest>(adjacentPOIs.Count);
            for (var i = 0; i < adjacentPOIs.Count; i++)
            {
                var poi = adjacentPOIs[i];
                if (!poi)
                    continue;

                // Measures the neighbour's nests from this point, so the entry is the neighbour's
                // nest facing here.
                _adjacentNests[poi] = poi.GetClosestNest(transform.position);
            }
        }

        /// <summary>
        /// With onlyLookAtMainSlots, the slot is matched by identity against each nest's Slots
        /// list; otherwise any slot whose transform is the nest's transform or lies anywhere
        /// beneath it matches. The first matching nest in list order wins; a null slot or no match
        /// gives null.
        /// </summary>
        public POINest GetSlotNest(HolderSlot slot, bool onlyLookAtMainSlots = false)
        {
            if (slot == null)
            {
                return null;
            }
            if (onlyLookAtMainSlots)
            {
                for (int i = 0; i < Nests.Count; i++)
                {
                    for (int j = 0; j < Nests[i].Slots.Count; j++)
                    {
                        if (slot == Nests[i].Slots[j])
                        {
                            return Nests[i];
                        }
                    }
                }
                return null;
            }
            else
            {
                for (int i = 0; i < Nests.Count; i++)
                {
                    if (slot.transform.IsChildOf(Nests[i].transform))
                    {
                        return Nests[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Linear scan by straight-line distance; ties keep the earlier nest and an empty list
        /// gives null.
        /// </summary>
        public POINest GetClosestNest(Vector3 position)
        {
            var index = -1;
            var minDistance = float.MaxValue;
            for (int i = 0; i < nests.Count; i++)
            {
                var nestPos = nests[i].transform.position;
                var distance = Vector3.Distance(position, nestPos);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    index = i;
                }
            }

            return index < 0 ? null : nests[index];
        }

        #region BEHAVIOUR_TREE
        /// <summary>
        /// Sum of nest strengths; 0 with no nests.
        /// </summary>
        public float GetStrength()
        {
            float value = 0.0f;
            for (int i = 0; i < Nests.Count; i++)
            {
                value += Nests[i].GetStrength();
            }
            return value;
        }

        /// <summary>
        /// Starts from own strength, adds a tenth of each same-owner neighbour's strength,
        /// subtracts a tenth for owner 2 neighbours and three tenths for any other owner. That
        /// total is divided by 0.9 of own strength plus 0.1 per actor inside the holder, then
        /// scaled by own strength. Example: own 10, an allied neighbour of 20 and an enemy of 10
        /// give 10 + 2 - 3 = 9; with 5 actors inside the divisor is 9.5, so the result is 9 / 9.5 *
        /// 10, about 9.47.
        /// </summary>
        public float GetSafety()
        {
            var myStrength = GetStrength();
            var allied = myStrength;

            const float AlliedPOIWeight = 0.1f;
            const float UntakenPOIWeight = 0.1f;
            const float EnemyPOIWeight = 0.3f;

            for (int i = 0; i < adjacentPOIs.Count; ++i)
            {
                var adjacentPoi = adjacentPOIs[i];
                var adjacentPoiStrength = adjacentPoi.GetStrength();

                if (adjacentPoi.Actor.Owner == Actor.Owner)
                {
                    allied += AlliedPOIWeight * adjacentPoiStrength;
                    continue;
                }

                if (adjacentPoi.Actor.Owner == 2)
                {
                    allied -= UntakenPOIWeight * adjacentPoiStrength;
                    continue;
                }

                allied -= EnemyPOIWeight * adjacentPoiStrength;
            }

            var maxStrength = GetStrength() * 0.9f + (Actor.Holder.ActorsInsideCount * 0.1f);

            // A zero divisor, such as no strength and nobody inside, yields 0 instead of a
            // division by zero.
            var safetyLevel = maxStrength != 0.0f ? allied / maxStrength : 0.0f;

            return safetyLevel * myStrength;
        }

        /// <summary>
        /// For each pooled entry with a positive amount, weights the amount by player 0's stock of
        /// that resource: 10 when the stock is at most 10, 1 when it is at least 50, otherwise 5.
        /// Example: an amount of 3 of a resource the player holds 8 of adds 30; at a stock of 30 it
        /// adds 15.
        /// </summary>
        public float GetResourceLure()
        {
            const float MinThreshold = 10.0f;
            const float MaxThreshold = 50.0f;

            const float MinValue = 1.0f;
            const float MaxValue = 10.0f;

            const float IntermediateValue = 5.0f;

            float value = 0.0f;

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            var resourcesAmounts = ObjectPool.GetFromGenericPool<Dictionary<string, int>>();

            foreach (var resource in resourcesAmounts)
            {
                if (resource.Value <= 0)
                    continue;

                // The stock is truncated to int before the threshold tests.
                var value01 = (int)player.Resources[resource.Key];
                var adjustedValue = IntermediateValue;
                if (value01 <= MinThreshold)
                    adjustedValue = MaxValue;
                else if (value01 >= MaxThreshold)
                    adjustedValue = MinValue;

                value += adjustedValue * resource.Value;
            }

            // The dictionary goes back to the pool after the loop and must not be used afterwards.
            ObjectPool.ReturnToGenericPool(resourcesAmounts);

            return value;
        }

        /// <summary>
        /// Bit flags 1, 2 and 4 that can be combined; ToAny is all three, 7.
        /// </summary>
        public enum POIAccessType
        {
            ToAllied    = 1 << 0,
            ToUntaken   = 1 << 1,
            ToEnemy     = 1 << 2,

            ToAny = ToAllied | ToEnemy | ToUntaken
        }

        /// <summary>
        /// Scores each neighbour that passes the type filter by how many links it has beyond one,
        /// using the strength of its nest nearest this point, taken from the cache.
        /// </summary>
        public float GetPOIAccess(POIAccessType type)
        {
            float value = 0.0f;

            // Owner 1 faces 0; every other owner, including untaken 2, faces 1.
            var enemyId = actor.Owner == 1 ? 0 : 1;
            for (int i = 0; i < adjacentPOIs.Count; ++i)
            {
                var adjacentPoi = adjacentPOIs[i];
                var isAllied    = adjacentPoi.actor.Owner == actor.Owner;
                var isEnemy     = adjacentPoi.actor.Owner == enemyId;
                var isUntaken   = adjacentPoi.actor.Owner == 2;

                POIAccessType testedType = 0;
                if (isAllied)
                {
                    testedType |= POIAccessType.ToAllied;
                }
                if (isEnemy)
                {
                    testedType |= POIAccessType.ToEnemy;
                }
                if (isUntaken)
                {
                    testedType |= POIAccessType.ToUntaken;
                }

                // A neighbour is counted only when all its flags lie inside the requested mask. A
                // neighbour whose owner matches none of the three tests has no flags and passes
                // every mask.
                if ((type & testedType) != testedType)
                    continue;

                // Example: a neighbour with 3 adjacent points gives 2.
                var nestsAmount = adjacentPoi.adjacentPOIs.Count - 1;

                var nestStrength = _adjacentNests[adjacentPoi].GetStrength();
                switch (nestsAmount)
                {
                    // With no other links, the neighbour's full strength is added whatever its
                    // side.
                    case 0: value += adjacentPoi.GetStrength(); break;
                    case 1:
                    {
                        // When this point is itself owner 2, an owner 2 neighbour is both allied
                        // and untaken, and the allied branch wins.
                        if (isAllied)
                        {
                            value -= 0.5f * nestStrength;
                        }
                        else if (isUntaken)
                        {
                            value += 1f * nestStrength;
                        }
                        else
                        {
                            value += 1f * nestStrength;
                        }
                        break;
                    }
                    case 2:
                    {
                        if (isAllied)
                        {
                            value -= 1f * nestStrength;
                        }
                        else if (isUntaken)
                        {
                            value += 0.5f * nestStrength;
                        }
                        else
                        {
                            value += 1f * nestStrength;
                        }
                        break;
                    }
                    // Three or more other links, or a neighbour with no links at all (-1): allied
                    // subtracts twice the nest strength, enemy adds half, and untaken adds
                    // nothing.
                    default:
                    {
                        if (isAllied)
                        {
                            value -= 2.0f * nestStrength;
                        }
                        else if (isEnemy)
                        {
                            value += 0.5f * nestStrength;
                        }
                        break;
                    }
                }
            }

            return value;
        }

        public enum POIProximityType
        {
            ToAllied,
            ToUntaken,
            ToEnemy,
            ToGermanBase,
            ToEntenteBase
        }

        /// <summary>
        /// Base types return the straight distance from this point to a player agent's base
        /// position: the building's own owner for ToGermanBase and the opposing id for
        /// ToEntenteBase. Other types return the shortest distance to a neighbour of that category.
        /// </summary>
        public float GetProximity(POIProximityType type)
        {
            var enemyId = actor.Owner == 1 ? 0 : 1;

            if (type == POIProximityType.ToGermanBase || type == POIProximityType.ToEntenteBase)
            {
                var ownerId = Building.Owner;
                if (type == POIProximityType.ToEntenteBase)
                {
                    ownerId = enemyId;
                }

                var playerHome = PlayersManager.GetPlayerAgent(ownerId) as PlayerGameAgent;
                var homePos = playerHome.Actors.BasePosition;

                return (transform.position - homePos).magnitude;
            }

            var min = float.MaxValue;
            for (int i = 0; i < adjacentPOIs.Count; ++i)
            {
                var adjacentPoi = adjacentPOIs[i];

                var isAllied = adjacentPoi.actor.Owner == actor.Owner;
                var isEnemy = adjacentPoi.actor.Owner == enemyId;
                var isUntaken = adjacentPoi.actor.Owner == 2;

                // These three tests drop neighbours of other categories; a neighbour matching no
                // category is kept for any type.
                if (isAllied && type != POIProximityType.ToAllied)
                    continue;

                if (isEnemy && type != POIProximityType.ToEnemy)
                    continue;

                if (isUntaken && type != POIProximityType.ToUntaken)
                    continue;

                // Compares squared distances and takes a single square root at the end; with no
                // matching neighbour the result is the square root of float.MaxValue, about
                // 1.8e19.
                var distance = (transform.position - adjacentPoi.transform.position).sqrMagnitude;
                if (distance < min)
                {
                    min = distance;
                }
            }

            return Mathf.Sqrt(min);
        }
        #endregion

        /// <summary>
        /// These three key arrays line up by index, one entry per loot slot.
        /// </summary>
        public static readonly string[] LOOT = { "loot1_id", "loot2_id", "loot3_id" };
        public static readonly string[] LOOT_CHANCE = { "loot1_chance", "loot2_chance", "loot3_chance" };
        public static readonly string[] LOOT_VALUE = { "loot1_amount", "loot2_amount", "loot3_amount" };
    }
}
