/*
 * Graveyard screen with tabbed child views. It finds the first player's cemetery building on first
 * access and caches it, keeps the tab objects in step with the active subview, and uses the two
 * switch inputs to cycle through subviews with wraparound.
 */
using Base;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    //================================================================================================================//

    public class HUDGraveyardSubview : HUDView
    {
        [SerializeField] private GameObject[] childviewTabs;

        private ActorBuilding graveyard;
        public ActorBuilding Graveyard
        {
            get
            {
                // Cached only once found; a null result is looked up again on the next access.
                if (graveyard != null) return graveyard;
                var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                graveyard = player.Actors.FindBuilding("cemetery", "", 0);
                return graveyard;
            }
        }

        protected override void OnActivate()
        {
            ToggleChildviewTabs(0);
        }
        
        public void ActivateChildView(int index)
        {
            ActivateSubView(index, false);
            ToggleChildviewTabs(index);
        }

        private void ToggleChildviewTabs(int index)
        {
            for (var i = 0; i < childviewTabs.Length; i++)
            {
                // Only the tab at the given index is active, and an index outside the array hides
                // every tab.
                childviewTabs[i].gameObject.SetActive(i == index);
            }
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (type == INPT_Switch2Right)
            {
                if (context.performed)
                    CycleSubview(1);
                // Every phase of the switch input is consumed, but only the performed phase moves
                // to another subview.
                return true;
            }
            if (type == INPT_Switch2Left)
            {
                if (context.performed)
                    CycleSubview(-1);
                return true;
            }
            
            return base.TryInvokeInput(type, context);
        }
        
        private void CycleSubview(int direction)
        {
            int newIndex = _activeSubView + direction;
            // Wraps both ways: +1 from the last subview goes to 0, and -1 from 0 goes to
            // subViews.Length - 1.
            if (newIndex >= subViews.Length)
            {
                newIndex = 0;
            }
            if (newIndex < 0)
            {
                newIndex = subViews.Length - 1;
            }
            
            ActivateChildView(newIndex);
        }

        protected override void OnDeactivate()
        {

        }

        protected override void OnRefresh()
        {
        }
    }
}
