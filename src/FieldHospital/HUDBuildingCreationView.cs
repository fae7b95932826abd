/*
 * Child panel of the building panel whose lifecycle hooks are empty; ProductionBehaviour exposes
 * the parent building's current behaviour when it is a production behaviour, else null.
 */
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace FieldHospital
{
    public class HUDBuildingCreationView : HUDView
    {
        [SerializeField]
        private GameObject creationParent;

        private AIBehaviourProductionBuilding ProductionBehaviour => (SubParent as HUDBuildingCommonView).Building.CurrentBehaviour as AIBehaviourProductionBuilding;



        public override void Awake()
        {
            base.Awake();


        }

        protected override void OnActivate() { }
        protected override void OnDeactivate() { }
        protected override void OnRefresh() { }
       
    }
}
