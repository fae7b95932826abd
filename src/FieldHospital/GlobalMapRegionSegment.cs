/*
 * Represents one node of a region's map graph: a segment with a depth, a hand-set neighbor list
 * and an optional root flag. One frame after it is enabled, unless its parent region is Disabled,
 * it registers its collider for selection, asks GlobalMapManager which mission, depot and loot
 * belong to it, and requests a HUD icon for itself. Those three cached answers decide its marker
 * type, icon sprite and tint, and the event type it raises on hover and select. Disabling
 * unregisters the collider and disposes the icon. Neighbors at the same or a lower depth, and
 * whose GameObject is active, are treated as parents by FindParentClosestTo and
 * FetchActiveParents.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital {
    public class GlobalMapRegionSegment : MonoBehaviour, ISelectable, IHUDIcon {
        [SerializeField] private bool isRoot;
        /// <summary>
        /// Links are one-way as stored; no code here adds the reverse link.
        /// </summary>
        [SerializeField] private List<GlobalMapRegionSegment> neighbors;
        /// <summary>
        /// Depth cannot be edited in the inspector; lower values sit closer to the root.
        /// </summary>
        [SerializeField, Base.NonEditable] private int depth;

        private Collider _collider;
        private GlobalMapRegion _parentRegion;
        private string _mission;
        private bool _hasDepot;
        private bool _hasLoot;

        /// <summary>
        /// Looked up lazily and cached only once found, so a segment without a region ancestor
        /// keeps searching on every read.
        /// </summary>
        public GlobalMapRegion ParentRegion {
            get {
                if (_parentRegion == null) {
                    // Borrows a pooled list to avoid an allocation and returns it after copying
                    // the first result.
                    var list = Base.ObjectPool.GetFromGenericPool<List<GlobalMapRegion>>();
                    // Includes inactive ancestors; the first entry is the nearest region up the
                    // hierarchy.
                    GetComponentsInParent(true, list);

                    if (list.Count > 0) { _parentRegion = list[0]; }

                    Base.ObjectPool.ReturnToGenericPool(list);
                }
                return _parentRegion;
            }
        }

        public IEnumerable<GlobalMapRegionSegment> Neighbors => neighbors;
        /// <summary>
        /// Priority is mission, then depot, then loot, then plain location.
        /// </summary>
        public MarkerType MarkerType {
            get {
                if (!string.IsNullOrEmpty(_mission)) { return MarkerType.Mission; }
                if (HasDepot) { return MarkerType.Depot; }
                if (HasLoot) { return MarkerType.Looting; }
                return MarkerType.Location;
            }
        }

        public int SelectionPriority => 0;
        public bool IsRootSegment => isRoot;
        public Selection Selection { get; private set; }
        public bool AllowSubselection => false;
        public bool AllowSelectionOverride => true;
        public bool AllowGamepadHover => false;
        public bool OnlyHover => false;
        public int Depth => depth;
        public bool HasDepot => _hasDepot;
        public bool HasLoot => _hasLoot;

        /// <summary>
        /// Loot segments fall through to the location sprite, as only missions and depots have
        /// their own.
        /// </summary>
        public Sprite IconSprite {
            get {
                if (MarkerType == MarkerType.Mission) {
                    return GlobalMapManager.MissionSprite;
                }
                if (MarkerType == MarkerType.Depot) {
                    return GlobalMapManager.DepotSprite;
                }
                return GlobalMapManager.LocationSprite;
            }
        }

        /// <summary>
        /// Grey means no mission, yellow finished, blue in progress, and green a mission that is
        /// neither.
        /// </summary>
        public Color IconTint {
            get {
                if (string.IsNullOrEmpty(_mission)) { return new Color(0.44f, 0.44f, 0.44f); }
                if (GlobalMapManager.IsMissionFinished(_mission)) { return new Color(0.72f, 0.72f, 0.1f); }
                if (GlobalMapManager.IsMissionInProgress(_mission)) { return new Color(0.1f, 0.2f, 0.92f); }
                return new Color(0.1f, 0.92f, 0.2f);
            }
        }

        public string IconPool => "HUD_MapMarker";
        public Transform IconPosition => transform;
        /// <summary>
        /// Icons are drawn smaller while a gamepad is in use.
        /// </summary>
        public float IconScale => Base.PlayerAgentBase.GamepadInUse ? 0.4f : 0.6f;
        public Vector3 IconOffset => Vector3.zero;
        public int IconParentId => 1;

        private void Awake() {
            Selection = GetComponent<Selection>();
            _collider = GetComponent<Collider>();
        }

        private void OnEnable() {
            // A segment under a Disabled region neither registers for selection nor gets an icon.
            if (ParentRegion.CurrentState == GlobalMapRegion.State.Disabled) { return; }

            StartCoroutine(EnableAfterFrame());
        }

        /// <summary>
        /// Waits one frame before registering, querying GlobalMapManager and requesting the icon.
        /// </summary>
        private System.Collections.IEnumerator EnableAfterFrame() {
            yield return null;

            // Registration and the mission, depot and loot lookups all happen only after the wait,
            // so they are unset during the first frame.
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(_collider, this);
            _mission = GlobalMapManager.FindMissionInArea(ParentRegion.name, name, true);
            _hasDepot = GlobalMapManager.TryFindDepotIn(ParentRegion.name, name, out _);
            _hasLoot = GlobalMapManager.TryFindLootIn(ParentRegion.name, name, out _);

            // Requests the HUD icon only after the mission, depot and loot fields are filled,
            // since the icon's sprite and tint read them.
            Events.UI.Icons.OnRequest.Invoke(this);
        }

        /// <summary>
        /// Runs whether or not the delayed enable completed, so removal and disposal can target a
        /// pair and icon that were never added.
        /// </summary>
        private void OnDisable() {
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(_collider);
            Events.UI.Icons.OnDispose.Invoke(this);
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so here depot outranks loot, which outranks
        /// mission.
        /// </summary>
        public void OnHover() {
            var type = MarkerType.Location;
            if (_mission != null) { type = MarkerType.Mission; }
            if (_hasLoot) { type = MarkerType.Looting; }
            if (_hasDepot) { type = MarkerType.Depot; }

            Events.Gameplay.Scouting.OnMissionHover.Invoke(this, _mission, type);
        }

        /// <summary>
        /// Here mission outranks loot, which outranks depot, and a plain location raises no select
        /// event.
        /// </summary>
        public void OnSelect() {
            var type = default(MarkerType);
            if (_mission != null) { type = MarkerType.Mission; }
            else if (_hasLoot) { type = MarkerType.Looting; }
            else if (_hasDepot) { type = MarkerType.Depot; }
            else { return; }

            Events.Gameplay.Scouting.OnMissionSelect.Invoke(this, _mission, type);
        }

        public void OnDeselect() {

        }

        public void OnDehover() {
            Events.Gameplay.Scouting.OnMissionDehover.Invoke(this);
        }

        /// <summary>
        /// Considers only neighbors with depth not above this one and whose GameObject is active,
        /// and returns the nearest to referencePos by FlatSqrDistanceTo; ties keep the earlier
        /// neighbor and null means none qualify.
        /// </summary>
        public GlobalMapRegionSegment FindParentClosestTo(Vector3 referencePos) {
            GlobalMapRegionSegment parent = null;

            foreach (var neighbor in neighbors) {
                if (neighbor.depth > depth) { continue; }
                if (!neighbor.gameObject.activeSelf) { continue; }

                if (parent == null || parent.transform.position.FlatSqrDistanceTo(referencePos) > neighbor.transform.position.FlatSqrDistanceTo(referencePos)) {
                    parent = neighbor;
                }
            }

            return parent;
        }

        /// <summary>
        /// Appends the same parent set as FindParentClosestTo to the caller's list without clearing
        /// it first.
        /// </summary>
        public void FetchActiveParents(ref List<GlobalMapRegionSegment> buffor) {
            foreach (var neighbor in neighbors) {
                if (neighbor.depth > depth) { continue; }
                if (!neighbor.gameObject.activeSelf) { continue; }

                buffor.Add(neighbor);
            }
        }
    }
}
