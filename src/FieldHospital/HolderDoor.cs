/*
 * Marks a door of a building holder where actors enter and leave. It registers itself with the
 * parent ActorHolder while enabled, and caches an entry point snapped to the walkable NavMesh,
 * which is recomputed after the transform moves. It also answers warp-out, area-containment and
 * nearest-point queries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Base;

namespace FieldHospital
{
    public class HolderDoor : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the door's own transform when no entry point is set.
        /// </summary>
        public Transform EntryTransform => entryPoint == null ? transform : entryPoint;
        public Vector3 EntryPoint { get {
            // Snaps within 1 unit. On failure it returns the raw position and stays dirty, so the
            // next read retries.
            if (_isDirty)
            {
                if (NavMesh.SamplePosition(EntryTransform.position, out NavMeshHit pos, 1f, Actor.WALKABLE_NAV_MESH))
                {
                    _lastEntryPoint = pos.position;
                    _isDirty = false;
                }
                else
                {
                    return EntryTransform.position;
                }
            }
            return _lastEntryPoint;
        } }
        public bool ForLinkedSlotOnly => forLinkedSlotOnly;

        public BuildingRoom Room { get
            { 
                if (_room == null)
                {
                    // Looked up on first access and cached.
                    _room = GetComponentInParent<BuildingRoom>();
                }
                return _room;
            } }

        [SerializeField] private Transform entryPoint;
        /// <summary>
        /// Width along the entry transform's right axis and depth along its forward axis; zero
        /// makes GetNearestPoint use the entry point itself.
        /// </summary>
        [SerializeField] private Vector2 areaSize;

        [SerializeField, Header("Only used when leaving from slot with this door")] 
        private bool forLinkedSlotOnly;

        private bool _isDirty = false;
        private Vector3 _lastEntryPoint;
        private BuildingRoom _room;

        private List<Vector3> area;
        private ActorHolder _holder;

        private void Awake()
        {
            // Capacity 6 matches the six points BuildArea writes.
            area = new List<Vector3>(6);
        }

        private void OnEnable()
        {
            if (_holder == null)
            {
                _holder = GetComponentInParent<ActorHolder>();
            }
            
            _holder.AddDoor(this);
            // Forces the entry point to be re-snapped after enabling.
            _isDirty = true;
        }

        private void OnDisable()
        {
            _holder.RemoveDoor(this);
        }

        private void Update()
        {
            if (transform.hasChanged)
            {
                _isDirty = true;
                // Resetting hasChanged means only later moves mark the point dirty again.
                transform.hasChanged = false;
            }
        }

        public void ActorWarpOutside(ActorHuman actor)
        {
            float range = 5f;
            NavMeshHit pos;
            // Searches radii 5, 10, up to 50. The "not on navmesh" error is logged once, after the
            // 5-unit search fails, and the loop stops once the radius would exceed 50.
            while (!NavMesh.SamplePosition(EntryPoint, out pos, range, Actor.WALKABLE_NAV_MESH))
            {
                range += 5f;
                if (range < 14f)
                    Debug.LogError($"Door named \"{name}\" is not on navmesh!", gameObject);
                if (range > 50f)
                {
                    Debug.LogError($"Actor can't leave through door {name}", gameObject);
                    break;
                }
            }

            actor.Warp(pos.position);
            actor.Movement.ToggleMovement(true);
        }

        public bool IsWithinArea(Vector3 point)
        {
            // Flattens the point to entry height and rebuilds the rectangle from the current
            // transform on every call.
            point.y = EntryPoint.y;
            BuildArea(area, EntryTransform, areaSize);
            return PolygonUtility.IsPointWithinPolygon(area, point);
        }
        public Vector3 GetNearestPoint(Vector3 source)
        {
            Vector3 target = Vector3.zero;

            if (areaSize != Vector2.zero)
            {
                // Uses the edge of a rectangle shrunk to 70% of areaSize, then snaps with a radius
                // of width plus depth, at least 1. The unsnapped target is returned if snapping
                // fails.
                target = PolygonUtility.FindNearestPointOnEdge(EntryTransform, areaSize * 0.7f, source);
            }
            else
            {
                target = EntryPoint;
            }

            float range = areaSize.x + areaSize.y;
            if (range < 1) range = 1;

            if (NavMesh.SamplePosition(target, out NavMeshHit pos, range, Actor.WALKABLE_NAV_MESH))
            {
                return pos.position;
            }
            else
            {
                return target;
            }
        }

        private void BuildArea(List<Vector3> list, Transform middle, Vector2 size)
        {
            if (list.Count > 0)
            {
                list.Clear();
            }
            // Four corners of a rectangle centred on middle, followed by repeats of corners 0 and
            // 2, for six points in all.
            list.Add(middle.position - (middle.right * size.x / 2) - middle.forward * size.y / 2);
            list.Add(middle.position + (middle.right * size.x / 2) - middle.forward * size.y / 2);
            list.Add(middle.position + (middle.right * size.x / 2) + middle.forward * size.y / 2);
            list.Add(middle.position - (middle.right * size.x / 2) + middle.forward * size.y / 2);
            list.Add(list[0]);
            list.Add(list[2]);
        }

        public bool CanEnter()
        {
            // Entry is allowed only if walkable NavMesh lies within 1 unit of the entry point.
            return NavMesh.SamplePosition(EntryPoint, out _, 1f, Actor.WALKABLE_NAV_MESH);
        }
    }
}
