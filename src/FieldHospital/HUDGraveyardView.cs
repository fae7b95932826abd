/*
 * Building view for the graveyard that exposes its building as Graveyard and has an empty refresh
 * hook.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDGraveyardView : HUDBuildingView
    {
        [SerializeField]
        private GameObject[] backgrounds;

        public ActorBuilding Graveyard => Building;

        protected override void OnRefresh()
        {
        }
    }
}
