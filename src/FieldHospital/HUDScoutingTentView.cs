/*
 * Building panel for the scout tent that exposes the building and its scouting loop behaviour.
 * Switching sub-views also toggles header markers, hiding the one whose index matches the active
 * sub-view and showing all others.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDScoutingTentView : HUDBuildingView
    {
        [Space]
        [SerializeField] private GameObject[] inactiveHeaderMarkers;

        public ActorBuilding ScoutsTent => Building;

        public AIBehaviourScoutingLoop Behaviour => ScoutsTent.GetCurrentBehaviour<AIBehaviourScoutingLoop>();

        protected override void OnRefresh()
        {
        }

        public override void ActivateSubView(int index, bool force = false)
        {
            base.ActivateSubView(index, force);
            for (int i = 0; i < inactiveHeaderMarkers.Length; i++)
            {
                inactiveHeaderMarkers[i].SetActive(_activeSubView != i);
            }
        }
    }
}
