/*
 * Places and animates the pooled map token that stands for a scout actor on the global map.
 * Initialize stores the actor, builds a route of segment positions relative to the root segment
 * with its total length, and turns on one scout animator per scout plus an optional dog. Every
 * frame RefreshPosition rebuilds the route if the actor's source or target changed, then positions
 * the token from the actor's current behaviour. It walks the route for a map move, slides near the
 * root for leave, enter or spline behaviours, and otherwise parks the token in a ring around its
 * segment. UpdatePosition lifts the token onto the map surface by raycasts and turns it toward the
 * next point; Dispose clears the actor and route before pooling.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital {
    public class GlobalMapScoutHandle : MonoBehaviour, Base.IAutoPoolable, ISelectable {
        [SerializeField] Animator[] scoutAnimators;
        [SerializeField] GameObject dog;
        [SerializeField] Animator dogAnimator;
        [SerializeField] Transform[] raycastPoints;

        /// <summary>
        /// Route points are offsets from the root segment's position, not world positions.
        /// </summary>
        private List<Vector3> _route = new();
        private int _speedHash = Animator.StringToHash("Speed");
        private int _movementSpeedHash = Animator.StringToHash("MovementSpeed");
        private int _carryingHash = Animator.StringToHash("Carrying");
        /// <summary>
        /// How far from the root, in map units, the token travels during a leave or enter
        /// animation.
        /// </summary>
        private const float DUMMY_REAL_DISTANCE_ON_MAP = 2.0f;
        private float _totalRouteLength;
        private Collider _collider;
        private GlobalMapRegionSegment _lastSource;
        private GlobalMapRegionSegment _lastTarget;

        private const string DOG_MOVE = "Dog_move";
        private const string DOG_STOP = "Dog_stop";

        public int SelectionPriority => 0;
        public Selection Selection { get; private set; }
        public bool AllowSubselection => false;
        public bool AllowSelectionOverride => true;
        public bool AllowGamepadHover => false;
        public bool OnlyHover => false;
        public ActorMovable Actor { get; private set; }
        public Base.PoolableObject Poolable { get; private set; }

        /// <summary>
        /// Must be called before the first Update, since RefreshPosition reads Actor without a null
        /// check.
        /// </summary>
        public void Initialize(ActorMovable human) {
            Actor = human;

            InitializeData();
            InitializeAnimations();
        }

        /// <summary>
        /// Every early return leaves the route empty, and RefreshPosition then treats the scout as
        /// standing.
        /// </summary>
        private void InitializeData() {
            _route.Clear();

            // The root is read before the actor check because every route point is stored relative
            // to it.
            var rootSegment = GlobalMapManager.RootSegment;
            if (Actor == null) { return; }

            var data = Actor.GetSideData<ActorSideDataScout>();
            if (data == null) { return; }

            _lastTarget = data.TargetSegment;
            _lastSource = data.CurrentSegment;

            // No route is built when there is no target or the scout is already at it.
            if (_lastTarget == null || _lastTarget == _lastSource) { return; }

            // Without a current segment the path starts from the root segment.
            var chain = GlobalMapManager.FindPathBetweenSegments(_lastSource != null ? _lastSource : rootSegment, _lastTarget);
            if (chain == null) { return; }
            // The chain is walked from its last entry back to its first, and the target is
            // appended after it.
            for (int i = chain.Count - 1; i >= 0; i--) {
                var segment = chain[i];
                _route.Add(segment.transform.position - rootSegment.transform.position);
            }
            _route.Add(_lastTarget.transform.position - rootSegment.transform.position);

            // Sums the leg lengths, e.g. points (1,0,0), (4,0,0), (4,0,4) give 3 + 4 = 7.
            _totalRouteLength = 0.0f;
            for (int r = 1; r < _route.Count; r++) {
                _totalRouteLength += Vector3.Distance(_route[r], _route[r - 1]);
            }

            RefreshPosition();
        }

        private void InitializeAnimations() {
            // ScoutsCount counts extra scouts, so a value of 2 turns on three animators and hides
            // the rest.
            int scouts = 1 + (int)Actor.GetParam("ScoutsCount");
            bool hasDog = Actor.GetParam("DogsCount") > 0;
            bool hasLoot = Actor.GetTotalInventoryItemsCount() > 0;
            // Also true when source and target are both null, so an actor without a destination
            // plays the standing pose.
            bool stands = _lastTarget == _lastSource;

            if (dog) { dog.SetActive(hasDog); }

            for (int i = 0; i < scoutAnimators.Length; i++) {
                bool state = i < scouts;
                scoutAnimators[i].gameObject.SetActive(state);
                if (!state) { continue; }

                // Dog parameters are set inside this loop, so if no scout animator is turned on
                // the dog's animator is left as it was.
                scoutAnimators[i].SetFloat(_movementSpeedHash, 1.0f);

                // Standing zeroes Speed; moving sets Speed to 1 and Carrying to 5 when the actor
                // holds any inventory items, otherwise 0.
                if (stands) {
                    scoutAnimators[i].SetFloat(_carryingHash, 0.0f);
                    scoutAnimators[i].SetFloat(_speedHash, 0.0f);

                    if (dogAnimator && dog) {
                        dogAnimator.SetBool(DOG_MOVE, false);
                        dogAnimator.SetBool(DOG_STOP, true);
                    }
                }
                else if (hasLoot) {
                    scoutAnimators[i].SetFloat(_carryingHash, 5.0f);
                    scoutAnimators[i].SetFloat(_speedHash, 1.0f);

                    if (dogAnimator && dog) {
                        dogAnimator.SetBool(DOG_MOVE, true);
                        dogAnimator.SetBool(DOG_STOP, false);
                    }
                }
                else {
                    scoutAnimators[i].SetFloat(_carryingHash, 0.0f);
                    scoutAnimators[i].SetFloat(_speedHash, 1.0f);

                    if (dogAnimator && dog) {
                        dogAnimator.SetBool(DOG_MOVE, true);
                        dogAnimator.SetBool(DOG_STOP, false);
                    }
                }
            }
        }

        /// <summary>
        /// Clears per-actor state when the token goes back to the pool; Initialize must run again
        /// before use.
        /// </summary>
        public void Dispose() {
            Actor = null;
            _route.Clear();
        }

        private void Update() {
            RefreshPosition();
        }

        /// <summary>
        /// Chooses how to place the token from the actor's current behaviour: route walk,
        /// leave/enter slide, or idle ring around the segment.
        /// </summary>
        private void RefreshPosition() {
            var root = GlobalMapManager.RootSegment;
            var data = Actor.GetSideData<ActorSideDataScout>();
            if (data == null) { return; }

            // Falls back to the root when either the current or the target segment is missing.
            var currentSegment = data.CurrentSegment;
            if (currentSegment == null || data.TargetSegment == null) {
                currentSegment = root;
            }
            // Rebuilds when the target differs from the one the route was built for, or when
            // source, target and segment are all set and the segment differs from the stored
            // source.
            if (currentSegment != null && _lastSource != null && _lastTarget != null && currentSegment != _lastSource || _lastTarget != data.TargetSegment) {
                Initialize(Actor);
            }

            var behaviour = Actor.CurrentBehaviour as AIBehaviourGlobalMapMove;
            if (behaviour != null && _route.Count > 1) {
                // Progress is scaled to a distance along the route measured from its first point.
                float remainingDistance = behaviour.Progress * _totalRouteLength;

                // A point within 0.03 of zero sits on the root segment, so such a first point or
                // last leg is left out of the walk.
                bool isFirstSame = _route[0].IsSameAs(Vector3.zero, 0.03f);
                bool isLastSame = _route[^1].IsSameAs(Vector3.zero, 0.03f);

                // Example for points (1,0,0), (4,0,0), (4,0,4) at progress 0.5: distance 3.5
                // passes the 3-long first leg with 0.5 left, then lands 0.5/4 = 0.125 along the
                // second leg, facing its end.
                int startIndex = isFirstSame ? 1 : 0;
                int endIndex = isLastSame ? _route.Count - 2 : _route.Count - 1;

                for (int i = startIndex; i < endIndex; i++) {
                    float distance = Vector3.Distance(_route[i], _route[i + 1]);
                    // The strict comparison keeps a distance equal to the leg on that leg with a
                    // lerp of 1.
                    if (remainingDistance > distance) {
                        remainingDistance -= distance;
                        continue;
                    }

                    // A zero-length leg would divide by zero, so it maps to its start point.
                    float lerpValue = Mathf.Approximately(distance, 0.0f) ? 0.0f : remainingDistance / distance;
                    UpdatePosition(Vector3.Lerp(_route[i], _route[i + 1], lerpValue), _route[i + 1]);
                    return;
                }

                // If the walk runs past every leg, the token is placed at the final point with no
                // facing target.
                UpdatePosition(_route[^1]);
                return;
            }

            // Leave/enter and spline behaviours both drive the same short slide near the root from
            // their lerp value.
            var leaveEnterBehaviour = Actor.CurrentBehaviour as AIBehaviourLeaveEnterHolder;
            if (leaveEnterBehaviour != null) {
                ProcessLeaveEnterBehaviour(leaveEnterBehaviour.ProgressLerp);
                return;
            }

            var road = Actor.CurrentBehaviour as AIBehaviourMoveBySpline;
            if (road != null) {
                ProcessLeaveEnterBehaviour(road.ProgressLerp);
                return;
            }

            // Idle placement spreads several tokens on one segment around a circle of radius 0.6.
            if (currentSegment == null) { currentSegment = root; }
            int offsetIndex = Base.MonoSingleton<GlobalMapManager>.Instance.MarkIconOffset(currentSegment);
            // Each slot steps 60 degrees clockwise from 90, e.g. index 0 gives (0.6,0,0) and index
            // 1 gives roughly (0.3,0,0.52).
            float angle = 90 - offsetIndex * 60;
            angle *= Mathf.Deg2Rad;

            var dummyOffset = new Vector3(Mathf.Sin(angle), 0.0f, Mathf.Cos(angle)) * 0.6f;
            UpdatePosition(currentSegment.transform.position - root.transform.position + dummyOffset);
        }

        /// <summary>
        /// Slides the token from the root toward the first or last route leg, depending on whether
        /// the route starts at the root.
        /// </summary>
        private void ProcessLeaveEnterBehaviour(float progressLerp) {
            Vector3 lastPosition;
            float distanceFromTarget;

            bool isReversed = false;

            // No route means nothing to slide along, so the token stays where it is.
            if (_route.Count == 0) { return; }

            // A route starting at the root is leaving: the token moves out toward the second point
            // as progress rises.
            if (_route[0].IsSameAs(Vector3.zero, 0.03f)) {
                lastPosition = _route[1];
                distanceFromTarget = progressLerp;
            }
            else {
                // Otherwise the route ends at the root and the token is entering, moving inward as
                // progress rises.
                lastPosition = _route[^2];
                distanceFromTarget = 1 - progressLerp;
                isReversed = true;
            }

            // Caps the slide at 2 units, e.g. a point at (6,0,8), 10 away, gives (1.2,0,1.6), and
            // progress 0.5 gives (0.6,0,0.8).
            var offset = Vector3.MoveTowards(Vector3.zero, lastPosition, DUMMY_REAL_DISTANCE_ON_MAP) * distanceFromTarget;

            // Mirrors the facing point through the token's position (2·offset − point), so an
            // entering token faces away from the point it came from.
            if (isReversed) {
                var diff = offset - lastPosition;
                lastPosition += diff * 2.0f;
            }

            UpdatePosition(offset, lastPosition);
        }

        /// <summary>
        /// Both arguments are offsets from the root; a target within 0.1 units of zero, including
        /// the default, means no facing target.
        /// </summary>
        private void UpdatePosition(Vector3 offset, Vector3 target = default) {
            var rootPos = GlobalMapManager.RootSegment.transform.position;
            var pos = rootPos + offset;
            bool hasTarget = target.sqrMagnitude > 0.01f;
            target += rootPos;

            // Rays start 5 units above each raycast point and reach 10 down on the global-map
            // layer, sampling the points where they stand before this move.
            foreach (var point in raycastPoints) {
                if (Physics.Raycast(point.position + Vector3.up * 5.0f, Vector3.down, out var hit, 10.0f, Base.LayerMaskUtility.GlobalMap)) {
                    // Height is only ever raised to the highest hit, never lowered, so the token
                    // sits on top of the terrain.
                    if (pos.y < hit.point.y) { pos.y = hit.point.y; }
                }
            }

            transform.position = pos;
            // Facing uses a target at the token's own height, so the token turns only around the
            // vertical axis.
            if (hasTarget) {
                target.y = pos.y;

                transform.LookAt(target);
            }
            else {
                // Without a target the token copies the root segment's rotation.
                transform.eulerAngles = GlobalMapManager.RootSegment.transform.eulerAngles;
            }
        }

        /// <summary>
        /// Components are fetched once, on the first enable, and reused after pooling.
        /// </summary>
        private void OnEnable() {
            if (Selection == null) {
                Selection = GetComponent<Selection>();
                _collider = GetComponent<Collider>();
            }

            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(_collider, this);
        }

        private void OnDisable() {
            // A token that was never enabled has no collider cached and nothing to unregister.
            if (!_collider) { return; }

            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(_collider);
        }

        public void AssignPoolable(Base.PoolableObject poolable) {
            Poolable = poolable;
        }

        public void OnSelect() {
            // Only a human actor whose tierless job matches the tier-1 scout unit raises the scout
            // select event.
            if (Actor is ActorHuman actor && actor.JobNoTier == Base.GameData.Units.scout_t1.id_no_tier) {
                Events.Gameplay.Scouting.OnScoutSelect.Invoke(actor);
            }
        }

        public void OnDeselect() {

        }

        public void OnHover() {

        }

        public void OnDehover() {

        }
    }
}
