/*
 * Card list of dead humans held in the graveyard's dead slots, with one HUDBurialCard per body.
 * While active, it listens to holder enter and leave events and rebuilds the whole list when the
 * graveyard's own holder changes. Refresh clears, respawns and sorts the cards, and sorting also
 * updates the waiting counter. Each frame it enables the engineer-details button when the last
 * card has an engineer, and the salvo button when the owner's barracks has a soldier worker. Input
 * maps the hold action to the salvo request and a second input to the engineer's personnel
 * preview.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
namespace FieldHospital
{
    public class HUDGraveyardBurialView : HUDCardView
    {
        /// <summary>
        /// Single-element list reused for the personnel preview and cleared on each use.
        /// </summary>
        private List<ActorHuman> _workersList = new List<ActorHuman>();

        [SerializeField]
        private HUDPersonelPreview engineerDetailView;
        [SerializeField]
        private TMP_Text counterWaiting;
        [SerializeField]
        private Button engineerDetailButton;
        [SerializeField]
        private Button salvoButton;

        public ActorBuilding Graveyard => (SubParent as HUDGraveyardView).Building;

        public override void Activate()
        {
            base.Activate();
            // Deactivate removes the same handlers, so Activate and Deactivate must stay paired to
            // avoid double subscriptions.
            Events.ActorsHolder.OnEnter += RefreshOnHolderEnterLeave;
            Events.ActorsHolder.OnLeave += RefreshOnHolderEnterLeave;
        }
        public override void Refresh()
        {
            ClearElements();
            var humans = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // Empty job filter with the Dead slot type, so every body in a dead slot gets one
            // card.
            Graveyard.Holder.FetchActorsInsideWithJob("", ref humans, SlotType.Dead);
            for (int i = 0; i < humans.Count; i++)
                (SpawnCard() as HUDBurialCard).AssignDead(humans[i]);
            ObjectPool.ReturnToGenericPool(humans);
            SortCards();
        }
        public void RefreshOnHolderEnterLeave(ActorHolder actorHolder, Actor actor)
        {
            // The events fire for every holder, so changes in other buildings are ignored.
            if (actorHolder != Graveyard.Holder)
                return;
            Refresh();
        }
        public override void Deactivate()
        {
            base.Deactivate();
            Events.ActorsHolder.OnEnter -= RefreshOnHolderEnterLeave;
            Events.ActorsHolder.OnLeave -= RefreshOnHolderEnterLeave;
        }
        public override void SortCards()
        {
            base.SortCards();
            // The counter shows the card count after sorting; for example, three bodies display 3.
            TextUtility.FillIntToStringBuilder(builder, cards.Count);
            counterWaiting.SetText(builder);
        }
        protected override void Update()
        {
            base.Update();
            if(LastCard != null && (LastCard as HUDBurialCard).Engineer != null)
                engineerDetailButton.interactable = true;
            else
                engineerDetailButton.interactable = false;

            ActorBuilding barracks = PlayersManager.GetPlayerAgent<PlayerHuman>(Graveyard.Owner).Actors.FindBuilding("barracks");
            // Unity object truthiness makes a missing or destroyed barracks disable the button.
            salvoButton.interactable = barracks && barracks.Holder.CountActorsInside("soldier", SlotType.Worker, false) > 0;
        }
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if(type == INPT_Action_Hold)
            {
                // Only the performed phase triggers the salvo. Other phases of the hold fall
                // through to the base handler.
                if(context.performed)
                {
                    ActivateSalvoOfHonorView();
                    return true;
                }
            }
            else if(type == INPT_OtherInput2)
            {
                // The input is consumed even when no engineer is found.
                ActivateEngineerDetailsView();
                return true;
            }
            return base.TryInvokeInput(type, context);
        }
        public void ActivateSalvoOfHonorView()
        {
            ActorBuilding barracks = PlayersManager.GetPlayerAgent<PlayerHuman>(Graveyard.Owner).Actors.FindBuilding("barracks");
            // Repeats the Update check, since input can arrive while the button is disabled.
            if (!barracks || barracks.Holder.CountActorsInside("soldier", SlotType.Worker, false) <= 0)
                return;
            
                WorkerActorsManager.RequestSalvoOfHonor();
        }
        public void ActivateEngineerDetailsView()
        {
            if(LastCard == null || LastCard as HUDBurialCard == null)
                return;

            ActorHuman human = (LastCard as HUDBurialCard).Engineer;
            if (human == null)
                return;
            _workersList.Clear();
            _workersList.Add(human);
            engineerDetailView.AssignActors(_workersList);
            // The list holds only the engineer, so index 0 selects them.
            engineerDetailView.AssignCurrentActorID(0);
            subParent.ActivateSubView(engineerDetailView);
        }
    }
}
