/*
 * A HUDView subclass whose activate, deactivate, refresh and disable hooks are all empty, so
 * showing or hiding it does only what the base HUDView does.
 */
namespace FieldHospital
{
    using Base;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class HUDAggregationPointView : HUDView
    {
        private HUDBuildingView hudBuilding;

        private void OnDisable()
        {

        }

        protected override void OnActivate()
        {

        }

        #region Controls

        protected override void OnRefresh()
        {
        }

        #endregion

        protected override void OnDeactivate()
        {

        }
    }
}
