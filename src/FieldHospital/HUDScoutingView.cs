/*
 * Hosts the scouting panel on the global map and switches between its sub-views: the missions
 * list, the single-mission view, the depot view and the looting-location view. Map markers reach
 * it through OnSelect or the OnMissionSelect event, which activate this view and then show the
 * sub-view for the marker type. Opening the map with a gamepad, RestoreDefaultView and a gamepad
 * cancel all return to the missions list. Closing the map deactivates the view.
 */
using System;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Action = System.Action;

namespace FieldHospital
{
    public class HUDScoutingView : HUDView
    {
        public AIBehaviourScoutingLoop Behaviour { get; private set; }

        [SerializeField] private HUDScoutingMissionsView missionsView;
        [SerializeField] private HUDScoutingMissionAssignView missionView;
        [SerializeField] private HUDScoutingDepotView depotView;
        [SerializeField] private HUDScoutingLootingLocationView lootingLocationView;

        public override void Initialize()
        {
            base.Initialize();
            Events.Gameplay.Map.OnGlobalMapToggle += OnGlobalMapToggle;
            Events.Gameplay.Scouting.OnMissionSelect += OnMissionSelected;
        }

        protected override bool ViewBlockSelection => false;

        protected override void OnDestroy()
        {
            Events.Gameplay.Map.OnGlobalMapToggle -= OnGlobalMapToggle;
            Events.Gameplay.Scouting.OnMissionSelect -= OnMissionSelected;
            base.OnDestroy();
        }

        protected override void OnActivate()
        {
            // The scout tent's behaviour is resolved on activation and then kept. If the tent is
            // missing or its behaviour is not a scouting loop, Behaviour stays null and the lookup
            // repeats on the next activation.
            if (Behaviour == null)
            {
                ActorBuilding scoutTent = ((PlayerGameAgent) PlayersManager.GetPlayerAgent(0))
                    .Actors.FindBuilding("scout_tent");
                if (scoutTent)
                {
                    Behaviour = scoutTent.CurrentBehaviour as AIBehaviourScoutingLoop;
                }
            }
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// Closes whichever HUD view is current before activating this one, then opens the sub-view
        /// for the marker type. Mission markers use only the mission id; depots and looting sites
        /// receive both strings as given. Any other marker type activates the view with no
        /// sub-view.
        /// </summary>
        public void OnSelect(string mission, string missionDesc, MarkerType type)
        {
            HUDView.Current.Deactivate();
            Activate();

            switch (type)
            {
                case MarkerType.Mission:
                    missionView.AssignMission(mission);
                    ActivateSubView(missionView);
                    break;
                case MarkerType.Depot:
                    depotView.AssignData(mission, missionDesc);
                    ActivateSubView(depotView);
                    break;
                case MarkerType.Looting:
                    lootingLocationView.AssignData(mission, missionDesc);
                    ActivateSubView(lootingLocationView);
                    break;
            }
        }

        /// <summary>
        /// Empty overrides, so left and right switching does nothing in this view.
        /// </summary>
        public override void OnSwitchLeft(InputAction.CallbackContext context)
        {
        }

        public override void OnSwitchRight(InputAction.CallbackContext context)
        {
        }

        /// <summary>
        /// Closing the map always deactivates the view. Opening it shows the missions list only
        /// when a gamepad is in use.
        /// </summary>
        private void OnGlobalMapToggle(bool state)
        {
            if (!state)
            {
                Deactivate();
                return;
            }

            if (PlayerAgentBase.GamepadInUse)
            {
                Activate();
                missionView.Deactivate();
                lootingLocationView.Deactivate();
                depotView.Deactivate();
                missionsView.Activate();
            }
        }

        /// <summary>
        /// All four sub-views are hidden first, so at most one is visible afterwards. A mission
        /// marker with an empty id leaves none shown. The depot and looting views receive the
        /// segment's region name and the segment name.
        /// </summary>
        private void OnMissionSelected(GlobalMapRegionSegment segment, string mission,
            MarkerType type)
        {
            Activate();
            missionsView.Deactivate();
            missionView.Deactivate();
            lootingLocationView.Deactivate();
            depotView.Deactivate();
            switch (type)
            {
                case MarkerType.Mission:
                    if (!String.IsNullOrEmpty(mission))
                    {
                        missionView.AssignMission(mission);
                        missionView.Activate();
                    }

                    break;
                case MarkerType.Depot:
                    depotView.AssignData(segment.ParentRegion.name, segment.name);
                    depotView.Activate();
                    break;
                case MarkerType.Looting:
                    lootingLocationView.AssignData(segment.ParentRegion.name, segment.name);
                    lootingLocationView.Activate();
                    break;
            }
        }

        public void RestoreDefaultView()
        {
            Activate();
            missionView.Deactivate();
            lootingLocationView.Deactivate();
            depotView.Deactivate();
            missionsView.Activate();
        }

        /// <summary>
        /// Acts only on the performed phase: a gamepad goes back to the missions list, and a mouse
        /// closes the panel.
        /// </summary>
        public override void OnCancel(InputAction.CallbackContext context)
        {
            base.OnCancel(context);

            if (!context.performed)
                return;

            if (PlayerAgentBase.GamepadInUse)
            {
                RestoreDefaultView();
            }
            else
            {
                Deactivate();
            }
        }
    }
}
