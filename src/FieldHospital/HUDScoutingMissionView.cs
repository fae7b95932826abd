/*
 * Decides which scouting detail panel to show when a map segment is selected, and closes itself
 * when the selection is dropped or the global map is closed. OnSegmentSelect activates this view
 * and gives the region and segment to the depot panel. It then shows the depot panel if the
 * segment has a depot, else the looting panel if it has loot, else the segment list. The deselect
 * and map-toggle handlers exist only while the view is active, but the segment-select handler
 * lasts from Initialize until OnDestroy.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDScoutingMissionView : HUDView
    {
        [SerializeField] private HUDScoutingMissionSegmentView segmentView;
        [SerializeField] private HUDScoutingMissionAssignView  assignView;
        [SerializeField] private HUDScoutingDepotView  depotView;
        [SerializeField] private HUDScoutingLootingLocationView  lootingLocationView;
        
        public AIBehaviourScoutingLoop Behaviour { get; private set; }

        protected override bool ViewBlockSelection
        {
            get { return false; }
        }

        public override void Initialize()
        {
            base.Initialize();
            
            Events.Gameplay.Scouting.OnSegmentSelect +=OnSegmentSelect;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Events.Gameplay.Scouting.OnSegmentSelect -= OnSegmentSelect;
        }

        protected override void OnActivate()
        {
            // The tent behaviour is looked up once; if no "scout_tent" building exists, Behaviour
            // stays null and the lookup runs again on the next activation.
            if (Behaviour == null)
            {
                ActorBuilding scoutingTent = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuilding("scout_tent");
                if(scoutingTent)
                    Behaviour = scoutingTent.CurrentBehaviour as AIBehaviourScoutingLoop;
            }
            
            // Removing before adding keeps exactly one subscription per handler, however many
            // times the view is activated.
            Events.Player.Selection.OnDeselect -= OnDeselect;
            Events.Player.Selection.OnDeselect += OnDeselect;
            
            Events.Gameplay.Map.OnGlobalMapToggle -= OnGlobalMapToggle;
            Events.Gameplay.Map.OnGlobalMapToggle += OnGlobalMapToggle;
        }

        protected override void OnDeactivate()
        {
            Events.Player.Selection.OnDeselect -= OnDeselect;
            Events.Gameplay.Map.OnGlobalMapToggle -= OnGlobalMapToggle;
        }

        protected override void OnRefresh()
        {
        }

        
        private void OnSegmentSelect(string region, string segment)
        {
            Activate();

            GlobalMapRegionSegment selectedSegment = GlobalMapManager.FindSegment(region, segment);

            // The depot panel receives the data before the checks, so it is filled even when
            // another panel ends up shown.
            depotView.AssignData(region,segment);

            // A segment that has both a depot and loot shows the depot panel.
            if (selectedSegment.HasDepot)
            {
                ActivateSubView(depotView);
                return;
            }

            if (selectedSegment.HasLoot)
            {
                ActivateSubView(lootingLocationView);
                return;
            }
        
            ActivateSubView(segmentView);
        }

        private void OnDeselect(ISelectable selectable)
        {
            Deactivate();
        }
        
        private void OnGlobalMapToggle(bool state)
        {
            // Only closing the map, a false state, deactivates the view.
            if(!state)
                Deactivate();
        }
    }
}
