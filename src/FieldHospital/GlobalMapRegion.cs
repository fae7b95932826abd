/*
 * Drives one clickable region of the global map and the segment objects nested under it.
 * Initialization is lazy and runs once: Awake or the first call to RootSegment, FindSegment or
 * RefreshState collects the child segments, collider, outline and cutscene camera, and picks the
 * root segment. SetState stores the region's state and switches which one of four visual parents
 * is shown. RefreshSegmentsVisibility hides every segment and queues activation through
 * GlobalMapManager for those that are root, hold a mission, loot or a depot. Enabling registers
 * the collider with the selection matcher and subscribes to player deselection; disabling reverses
 * both and switches the selection camera off.
 */
using UnityEngine;

namespace FieldHospital {
    public class GlobalMapRegion : MonoBehaviour, ISelectable {
        public enum State { Enabled, Disabled, QuestOnly, Traversable }

        [SerializeField][Header("Visual parents")] GameObject disabled;
        [SerializeField] GameObject enabled;
        [SerializeField] GameObject questOnly;
        [SerializeField] GameObject traversable;

        /// <summary>
        /// Being non-null is the marker that initialization already ran; the array includes
        /// segments on inactive children.
        /// </summary>
        private GlobalMapRegionSegment[] _segments;
        private Base.CutsceneCamera _camera;
        private Collider _collider;
        private EPOOutline.Outlinable _outline;
        private GlobalMapRegionSegment _rootSegment;

        public State CurrentState { get; private set; }
        /// <summary>
        /// Reading RootSegment here can trigger initialization, so this is valid even before Awake.
        /// </summary>
        public bool ContainsRootSegment => RootSegment != null;
        public GlobalMapRegionSegment RootSegment {
            get {
                InitializeIfNeeded();
                return _rootSegment;
            }
            set => _rootSegment = value;
        }

        public int SelectionPriority => 0;
        /// <summary>
        /// Every state except Disabled counts as available, including QuestOnly and Traversable.
        /// </summary>
        public bool IsAvailable => CurrentState != State.Disabled;
        public Selection Selection { get; private set; }
        public bool AllowSubselection => false;
        public bool AllowSelectionOverride => true;
        public bool AllowGamepadHover => false;
        public bool OnlyHover => false;

        /// <summary>
        /// Center and GetClosestPoint use the collider's world bounds, so the collider must exist
        /// before they are read.
        /// </summary>
        public Vector3 Center => _collider.bounds.center;

        private void Awake() {
            InitializeIfNeeded();
        }

        private void InitializeIfNeeded() {
            if (_segments != null) { return; }

            Selection = GetComponent<Selection>();
            _segments = GetComponentsInChildren<GlobalMapRegionSegment>(true);
            _collider = GetComponent<Collider>();
            _outline = GetComponent<EPOOutline.Outlinable>();
            _camera = GetComponentInChildren<Base.CutsceneCamera>();

            // The loop stops at the first segment flagged as root; if none is flagged, RootSegment
            // stays null and ContainsRootSegment is false.
            foreach (var seg in _segments) {
                if (seg.IsRootSegment) {
                    RootSegment = seg;
                    return;
                }
            }
        }

        public void SetState(State state) {
            CurrentState = state;
            RefreshState();
        }

        public Vector3 GetClosestPoint(Vector3 target) => _collider.bounds.ClosestPoint(target);

        private void OnEnable() {
            RefreshState();
            // Maps the collider to this region so the selection system can resolve a hit collider
            // back to it.
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(_collider, this);
            Events.Player.Selection.OnDeselect += OnPlayerDeselection;
        }

        private void OnDisable() {
            // Turns the selection camera off and reapplies the visuals before unregistering.
            MakeSelected(false, default, default);
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(_collider);
            Events.Player.Selection.OnDeselect -= OnPlayerDeselection;
        }

        public GlobalMapRegionSegment FindSegment(string name) {
            InitializeIfNeeded();

            for (int i = 0; i < _segments.Length; i++) {
                // Matches on the GameObject name; the first match in child order wins and null
                // means no match.
                if (_segments[i].name == name) {
                    return _segments[i];
                }
            }

            return null;
        }

        public void RefreshSegmentsVisibility() {
            // Does nothing until initialization has collected the segments.
            if (_segments == null) { return; }

            foreach (var segment in _segments) {
                // Every segment is hidden first; only the ones queued below are turned back on by
                // GlobalMapManager.
                segment.gameObject.SetActive(false);

                // The non-short-circuit | evaluates all four checks, so both GlobalMapManager
                // queries run for every segment; missions only count while the region is
                // available.
                bool shouldQueue = segment.IsRootSegment
                    | (IsAvailable && GlobalMapManager.AnyMissionInArea(name, segment.name))
                    | (segment.HasLoot && GlobalMapManager.IsLocationAvailable(name, segment.name))
                    | (segment.HasDepot);

                if (shouldQueue) {
                    GlobalMapManager.QueueSegmentActivation(segment);
                }
            }
        }

        private void RefreshState() {
            InitializeIfNeeded();

            // Each visual parent is optional; exactly the one matching CurrentState is active and
            // the rest are hidden.
            if (disabled) disabled.SetActive(CurrentState == State.Disabled);
            if (enabled) enabled.SetActive(CurrentState == State.Enabled);
            if (questOnly) questOnly.SetActive(CurrentState == State.QuestOnly);
            if (traversable) traversable.SetActive(CurrentState == State.Traversable);
        }

        private void OnPlayerDeselection(ISelectable selectable) {

        }

        public void OnSelect() {

        }

        public void OnDeselect() {

        }

        public void OnHover() {
            _outline.enabled = true;
        }

        public void OnDehover() {
            _outline.enabled = false;
        }

        public void ForceDeselect() {

        }

        /// <summary>
        /// Selecting aims the camera at the midpoint of the two positions, e.g. start (0,0,0) and
        /// end (4,0,2) give (2,0,1); deselecting only disables it.
        /// </summary>
        public void MakeSelected(bool state, Vector3 startPosition = default, Vector3 endPosition = default) {
            if (_camera) {
                if (state) {
                    _camera.transform.LookAt(Vector3.Lerp(startPosition, endPosition, 0.5f));
                }
                _camera.SetEnabled(state, false);
            }

            RefreshState();
        }

        /// <summary>
        /// Among the segments gathered at initialization, returns the one exactly one depth level
        /// above the target that is nearest to rootPos; null if no segment has that depth.
        /// </summary>
        public GlobalMapRegionSegment FindBestAnchorFor(GlobalMapRegionSegment target, Vector3 rootPos) {
            GlobalMapRegionSegment anchor = null;
            float sqrDistance = 0.0f;

            foreach (var seg in _segments) {
                if (seg.Depth != target.Depth - 1) { continue; }

                if (anchor == null) {
                    anchor = seg;
                    // Compares squared distances, which keeps the ordering of real distances
                    // without a square root.
                    sqrDistance = Vector3.SqrMagnitude(anchor.transform.position - rootPos);
                }
                else {
                    float sd = Vector3.SqrMagnitude(seg.transform.position - rootPos);
                    // Strict less-than keeps the earlier segment on ties.
                    if (sd < sqrDistance) {
                        anchor = seg;
                        sqrDistance = sd;
                    }
                }
            }

            return anchor;
        }
    }
}
