/*
 * Global-map marker for a region segment. Initialize and Refresh pick the marker, circle and
 * background sprites by the segment's MarkerType. While the marker is enabled it listens to
 * scouting hover events: a hover on its own segment fills and shows the details panel for a
 * mission, depot or looting spot, and a dehover hides it. The hover and dehover events reach every
 * marker, so each handler filters by segment first. Hover also moves the marker to the end of its
 * sibling list so it draws above the other markers.
 */
using System.Collections.Generic;

using Base;

using UnityEngine;
using UnityEngine.UI;


namespace FieldHospital
{
    public class HUDIconInstanceLocationMapMarker : HUDIconInstance
    {
        [SerializeField]
        private Image markerIcon;
        [SerializeField]
        private Image circleIcon;
        [SerializeField]
        private Image bgIcon;
        [SerializeField]
        private HUDScrollElementScoutingMission details;
        [SerializeField]
        private Sprite[] markerSprites;
        [SerializeField]
        private Sprite[] circleSprites;
        [SerializeField]
        private Sprite[] bgSprites;
        /// <summary>
        /// Null when the parent is not a GlobalMapRegionSegment.
        /// </summary>
        private GlobalMapRegionSegment Segment => Parent as GlobalMapRegionSegment;
        protected override bool TintIcon => false;
        protected override bool LerpScale => true;
        private void OnEnable()
        {
            Events.Gameplay.Scouting.OnMissionHover += ToggleDetails;
            Events.Gameplay.Scouting.OnMissionDehover += HideDetails;
            // Hiding on enable keeps a panel left open before a disable from showing again; the
            // marker's own segment passes the filter in HideDetails.
            HideDetails(Segment);
        }
        private void OnDisable()
        {
            Events.Gameplay.Scouting.OnMissionHover -= ToggleDetails;
            Events.Gameplay.Scouting.OnMissionDehover -= HideDetails;
        }
        #region Events
        private void ToggleDetails(GlobalMapRegionSegment segment, string mission, MarkerType markerType)
        {
            // Hover events go to every marker, so only the hovered segment's marker reacts.
            if(Segment != segment)
            {
                return;
            }
            switch(markerType)
            {
                case MarkerType.Mission:
                    GlobalMapManager.ScoutingQuest missionData = GlobalMapManager.GetMissionDetails(mission);
                    details.AssignMission(missionData);
                    details.gameObject.SetActive(true);
                    break;
                case MarkerType.Depot:
                    // Depot and looting lookups use the parent region's name and the segment's
                    // name; if nothing is found, the panel keeps its previous state.
                    if(GlobalMapManager.TryFindDepotIn(segment.ParentRegion.name, segment.name, out GlobalMapManager.GlobalMapDepot depot))
                    {
                        details.AssignDepot(depot);
                        details.gameObject.SetActive(true);
                    }
                    break;
                case MarkerType.Looting:
                    if(GlobalMapManager.TryFindLootIn(segment.ParentRegion.name, segment.name, out GlobalMapManager.GlobalMapLootingLocation looting))
                    {
                        details.AssignLootingLocation(looting);
                        details.gameObject.SetActive(true);
                    }
                    break;
                // Location markers have no details panel, but still move to the front below.
                case MarkerType.Location:
                    break;
            }
            // Unity UI draws later siblings on top, so the hovered marker overlaps its neighbours.
            transform.SetAsLastSibling();
        }
        private void HideDetails(GlobalMapRegionSegment segment)
        {
            // A null segment hides the details on every marker; a non-null one hides them only on
            // the matching marker.
            if(segment != null && Segment != segment)
            {
                return;
            }
            details.gameObject.SetActive(false);
        }
        #endregion
        #region Show
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            List<GlobalMapRegionSegment> path = ObjectPool.GetFromGenericPool<List<GlobalMapRegionSegment>>();
            Segment.FetchActiveParents(ref path);
            if(path.Count == 0)
            {
                // When the segment has no active parents, the root segment stands in as the only
                // path entry.
                path.Add(GlobalMapManager.RootSegment);
            }
            int markerType = (int)Segment.MarkerType;
            // The index must be valid in all three arrays; for example, with three sprites each,
            // MarkerType 3 leaves the current sprites unchanged.
            if(markerType < markerSprites.Length && markerType < circleSprites.Length && markerType < bgSprites.Length)
            {
                markerIcon.sprite = markerSprites[markerType];
                circleIcon.sprite = circleSprites[markerType];
                bgIcon.sprite = bgSprites[markerType];
            }
            // The pooled list must not be used after it goes back to the pool.
            ObjectPool.ReturnToGenericPool<List<GlobalMapRegionSegment>>(path);
        }
        #endregion
        #region Refresh

        public override void Refresh()
        {
            base.Refresh();
            int markerType = (int)Segment.MarkerType;
            if(markerType < markerSprites.Length && markerType < circleSprites.Length && markerType < bgSprites.Length)
            {
                markerIcon.sprite = markerSprites[markerType];
                circleIcon.sprite = circleSprites[markerType];
                bgIcon.sprite = bgSprites[markerType];
            }
        }
        #endregion
    }
}
