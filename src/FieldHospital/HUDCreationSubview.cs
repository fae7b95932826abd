/*
 * Card view for one production building. It takes the building from the parent HUDBuildingView and
 * its behaviour as AIBehaviourProductionBuilding. On activation it spawns a creation card for the
 * configured resourceType when that resource is unlocked, then sorts the cards. It also sets the
 * start/stop text that cards request.
 */
using Base;

namespace FieldHospital
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    //================================================================================================================//

    public class HUDCreationSubview : HUDCardView
    {
        [SerializeField] private TextLocalised creationControl;
        [SerializeField] private string resourceType;

        public ActorBuilding Building => ((HUDBuildingView)SubParent).Building;
        public AIBehaviourProductionBuilding Behaviour => Building.CurrentBehaviour as AIBehaviourProductionBuilding;
        public override void Activate()
        {
            base.Activate();

            if (Behaviour.IsUnlockedForCreation(resourceType))
            {
                (SpawnCard(false) as HUDCardCreation)!.AssignResource(resourceType);
            }

            SortCards();
        }

        public void SetCreationControlText(string text)
        {
            creationControl.SetText(text);
        }
    }
}
