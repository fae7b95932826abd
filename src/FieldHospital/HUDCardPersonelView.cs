/*
 * Lists the owning player's humans that may work in the view's building as cards, and opens a
 * preview of them when a card is clicked. RefreshPersonelList rebuilds the filtered list and the
 * cards together, and the preview gets the same list and the index of the clicked card's human.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDCardPersonelView : HUDCardView
    {
        [SerializeField]
        private HUDPersonelPreview personelPreview;
        [SerializeField]
        private string[] acceptedJobs;
        [SerializeField]
        private string[] jobsFromOutside;

        List<ActorHuman> personel = new List<ActorHuman>();

        public ActorBuilding Building => ((HUDBuildingView)SubParent).Building;

        public override void Activate()
        {
            base.Activate();
            RefreshPersonelList();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            personel.Clear();
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt doesn't skip entries. A human stays if one of its
        /// jobs is in acceptedJobs and it is either inside this building or also has a job in
        /// jobsFromOutside. For example, an accepted worker in another building is kept only if it
        /// has an outside job.
        /// </summary>
        public void RefreshPersonelList()
        {
            ClearElements();

            ((PlayerGameAgent)Base.PlayersManager.GetPlayerAgent(Building.Owner)).Actors.GetAllActorsWithJob("", ref personel);
            for (var i = personel.Count - 1; i >= 0; i--)
            {
                var remove = true;
                for (int y = 0; y < acceptedJobs.Length && remove; y++)
                {
                    if(personel[i].IsJob(acceptedJobs[y]))
                    {
                        if (personel[i].ActorContaining != Building)
                        {
                            for (int x = 0; x < jobsFromOutside.Length && remove; x++)
                            {
                                if (personel[i].IsJob(jobsFromOutside[x]))
                                {
                                    remove = false;
                                }
                            }
                        }
                        else
                        {
                            remove = false;
                        }
                    }
                }

                if(remove)
                {
                    personel.RemoveAt(i);
                    continue;
                }
                var personelCard = SpawnCard(false) as HUDCardPersonel;
                personelCard.AssignHuman(personel[i]);
            }

            SortCards();
        }

        protected override void OnCardAction_Inner(HUDCard card)
        {
            base.OnCardAction_Inner(card);
            OnActorClicked(card as HUDCardPersonel);
        }

        protected virtual void OnActorClicked(HUDCardPersonel card)
        {
            personelPreview.AssignActors(personel);
            // IndexOf gives -1 if the human is no longer in the list.
            personelPreview.AssignCurrentActorID(personel.IndexOf(card.Human));
            SubParent.ActivateSubView(personelPreview);
        }
    }
}
