/*
 * Care menu view that lists the medics and engineers of the first player. OnToggle opens it only
 * when no view is current and closes it only when it is itself current; while another view is
 * current, it does nothing. While it is current, the camera cannot pan or rotate. Each refresh
 * rebuilds only the active subview from a pooled actor list.
 */
using System.Collections.Generic;
using Base;

namespace FieldHospital
{
    /// <summary>
    /// The care menu, a HUDView where the user can prioritize medics and engineers.
    /// </summary>
    public class HUDPriority : HUDView
    {
        private PlayerGameAgent player;

        /// <summary>
        /// Subview 0 lists medics and subview 1 lists engineers, matching the cases in OnRefresh.
        /// </summary>
        private HUDPersonelListSubView MedicsSubview => subViews[0] as HUDPersonelListSubView;
        private HUDPersonelListSubView EngineersSubview => subViews[1] as HUDPersonelListSubView;

        public override void Initialize()
        {
            base.Initialize();
        }

        public void OnToggle()
        {
            if (Current == this)
            {
                Deactivate();
            }
            else if (Current == null)
            {
                Activate();
            }
        }

        protected override void OnActivate()
        {
            if (player == null)
            {
                // Fetched on first activation and kept afterwards.
                player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            }
        }

        protected override void OnDeactivate()
        {
            
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            
            // Disable camera controls
            CameraMainControls.PanningBlocked = true;
            CameraMainControls.RotationBlocked = true;
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            
            // Re-enable camera controls
            CameraMainControls.PanningBlocked = false;
            // Restores what OnBecomeCurrent blocked, so the two must stay paired.
            CameraMainControls.RotationBlocked = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnRefresh()
        {
            // Any other subview index leaves the contents as they are.
            switch (_activeSubView)
            {
                case 0:
                {
                    UpdateMedicsView();
                    break;
                }
                case 1:
                {
                    UpdateEngineersView();
                    break;
                }
            }
        }

        private void UpdateMedicsView()
        {
            // Cleared first, so the panels and elements from the last refresh go back to the pool
            // before the new list is added.
            MedicsSubview.PanelView.ClearContents();
            
            List<ActorHuman> medics = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            
            player.Actors.GetAllActorsWithJob("medic", ref medics);
            MedicsSubview.AssignPersonel(medics);

            // The list goes back to the pool right after AssignPersonel, so nothing may keep a
            // reference to it past this call.
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(medics);
        }

        private void UpdateEngineersView()
        {
            EngineersSubview.PanelView.ClearContents();
            
            List<ActorHuman> engineers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            
            player.Actors.GetAllActorsWithJob("engineer", ref engineers);
            EngineersSubview.AssignPersonel(engineers);
            
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(engineers);
        }
    }
}
