/*
 * Lists the humans inside the building's "staff_lodging" room whose job is compatible with
 * jobView, one card each, and keeps an occupied/available bed counter. Activation rebuilds the
 * list and subscribes to holder enter and leave events. Those events rebuild it again when a
 * compatible human moves, and deactivation unsubscribes. Picking a card hands its actor to the
 * details view and switches to that view, saving this one as the previous view.
 */
using System;
using System.Text;
using Base;
using Base.Managers;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDStaffLodgingLocatorsSubview : HUDCardView
    {
        [SerializeField]
        private HUDPersonelPreview detailsView;
        [SerializeField]
        private TMP_Text counterBeds;
        [SerializeField]
        private string jobView;
        /// <summary>
        /// Buffer of fixed width built once as "00/00", whose digit fields SortCards overwrites in
        /// place, so the counter text is updated without building a new string.
        /// </summary>
        private StringBuilder _bedBuilder;

        private ActorBuilding StaffLodging => (this.SubParent as HUDBuildingView).Building;

        public override void Awake()
        {
            base.Awake();
            this._bedBuilder = new StringBuilder(5);
            this._bedBuilder.Append("00/00");
        }

        public override void Activate()
        {
            base.Activate();
            this.RefreshLocatorsList();
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            Events.ActorsHolder.OnEnter += new Action<ActorHolder, ActorHuman>(this.OnEnterLeaveHolder);
            Events.ActorsHolder.OnLeave += new Action<ActorHolder, ActorHuman>(this.OnEnterLeaveHolder);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            Events.ActorsHolder.OnEnter -= new Action<ActorHolder, ActorHuman>(this.OnEnterLeaveHolder);
            Events.ActorsHolder.OnLeave -= new Action<ActorHolder, ActorHuman>(this.OnEnterLeaveHolder);
        }

        public void RefreshLocatorsList()
        {
            this.ClearElements();
            // Every refresh clears all cards and spawns them again for each matching occupant, so
            // stale cards from humans who left cannot remain.
            foreach (ActorHuman actorHuman in this.StaffLodging.FindRoom("staff_lodging", false).ActorsInside)
            {
                if (ActorMovable.IsJobCompatible(actorHuman.Job, this.jobView))
                    (this.SpawnCard(false) as HUDLocatorCard).AssignLocator(actorHuman);
            }
            this.SortCards();
        }

        public override void SortCards()
        {
            base.SortCards();
            // Both numbers come from the building's Holder, filtered by jobView and Worker slots,
            // not from the room iterated in RefreshLocatorsList.
            int num1 = this.StaffLodging.Holder.CountActorsInside(this.jobView, SlotType.Worker);
            int availableSlotsCount = this.StaffLodging.Holder.GetAvailableSlotsCount(this.jobView, type: SlotType.Worker);
            // Index pairs 0–1 and 3–4 are the two digit positions on either side of the slash in
            // "00/00".
            this._bedBuilder.FillIntToStringBuilder(num1, 0, 1);
            this._bedBuilder.FillIntToStringBuilder(availableSlotsCount, 3, 4);
            this.counterBeds.SetText(this._bedBuilder);
        }

        protected override void OnCardAction_Inner(HUDCard card)
        {
            base.OnCardAction_Inner(card);
            HUDLocatorCard hudLocatorCard = card as HUDLocatorCard;
            // The details view gets the actor before it is activated, so it opens already showing
            // that human.
            this.detailsView.AssignCurrentActor(hudLocatorCard.Locator);
            this.SubParent.ActiveSubViewAndSavePrevious((HUDView)this.detailsView);
        }

        private void OnEnterLeaveHolder(ActorHolder holder, ActorHuman human)
        {
            // Holder events fire for any human, so arrivals with an unrelated job skip the full
            // rebuild.
            if (!ActorMovable.IsJobCompatible(human.Job, this.jobView))
                return;
            this.RefreshLocatorsList();
        }
    }
}
