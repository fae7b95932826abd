using UnityEngine;
using Base;

namespace FieldHospital{
    /// <summary>
    /// Primary object handling the entire HUD view for the backstage/management part of the gameplay.
    /// </summary>
    public class HUDGoverningView : HUDBuildingView {
        /// <summary>
        /// Refrence icon sources for deffernt locations.
        /// </summary>
        [SerializeField]
        Sprite inAdmissionTent;
        [SerializeField]
        Sprite inRailroadStation;
        [SerializeField]
        Sprite inHospital;
        [SerializeField]
        Sprite inRehab;
        [SerializeField]
        Sprite inNoMansLand;
        [SerializeField]
        Sprite inAmbulance;
        [SerializeField]
        Sprite onTheMove;
        [SerializeField]
        GameObject mainSubviewsBackground;

        // Shows if any of the wounded requires player decision aided healing.
        [SerializeField]
        HUDButton activatePatientsDecisionButton;

        // Allows other objects to know if governing HUD is active.
        public static bool IsActive => HUDView.Current is HUDGoverningView;

        // Handles selecting the subview of what the HUD will display.
        protected override int DefaultSubView{
            // Selects the first main subview that has any matching wounded, falling back to 0 when
            // none do. The first mainSubViews subviews must be HUDGoverningWoundedView, otherwise
            // the cast yields null and the call throws.
            get{
                int index = 0;
                for(int i = 0; i < mainSubViews; ++i){  
                    if((subViews[i] as HUDGoverningWoundedView).CountActorsCompatible() > 0){
                        index = i;
                        break;
                    }
                }
                return index;
            }
        }

        #region IMAGES
        public Sprite InAdmissionTent => inAdmissionTent;
        public Sprite InRailroadStation => inRailroadStation;
        public Sprite InHospital => inHospital;
        public Sprite InRehab => inRehab;
        public Sprite InNoMansLand => inNoMansLand;
        public Sprite InAmbulance => inAmbulance;
        public Sprite OnTheMove => onTheMove;
        #endregion

        // Modified/Extended subview activation of HUDBuildingView.
        public override void ActivateSubView(int index, bool force = false) {
            base.ActivateSubView(index, force);
            // The shared background is shown only for main subview indices. Negative or extra
            // indices hide it.
            mainSubviewsBackground.gameObject.SetActive(index >= 0 && index < mainSubViews); 
        }

        // Overriden because showing/closing decisions panel is not handled by this view.
        protected override void OnActivate() { }
        protected override void OnDeactivate() { }

        // Updates the UI information whenever relevant.
        protected override void OnRefresh() {
            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);

            // The decision button appears only while at least one wounded actor needs a player
            // decision.
            activatePatientsDecisionButton.gameObject.SetActive(player.WoundedActors.AnyWoundedRequireDecision());
        }
        
        // Event handling the decision panel showing open/close.
        public void HandleOpenDecisions(){
            Events.UI.Other.OnGovernDecisionHUDToggle.Invoke();
        }
    }
}
