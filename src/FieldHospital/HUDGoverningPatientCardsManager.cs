using System.Collections.Generic;
using UnityEngine;
using Base;
using System.Linq;

namespace FieldHospital{
    /// <summary>
    /// This object helps consolidate the patient cards in the horizontall decision panel.
    /// It is in charge of populating the cards with patient characters (ActorHuman).
    /// </summary>
    public class HUDGoverningPatientCardsManager : MonoBehaviour
    {
        // Refence to all the patient cards.
        [SerializeField]
        List<HUDGoverningPatientCard> cards;

        // Generic list of actors that were prepared on field for healing.
        List<ActorHuman> actors;

        // Basic initialization.
        private void Awake() {
            // This list is reused on every reload and is only cleared, never reallocated.
            actors = new List<ActorHuman>(10);
        }

        /// <summary>
        /// Updates the list of actors (patients) that await a healing decision.
        /// </summary>
        public void ReloadPatients() {
            // First we fetch all available wounded.
            IEnumerable<ActorHuman> playerActors = ((PlayersManager.GetPlayerAgent(0) as PlayerHuman)).WoundedActors.Container;

            // The list is borrowed from the pool only for this call. AssignActors copies its
            // elements into actors before it is returned.
            var forDespawn = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // Now we keep only the identified, living patients that are not yet ready for operation.
            foreach(ActorHuman actor in playerActors){
                // Only identified, living patients that are not yet flagged ready for operation
                // get a card.
                if(actor.GetParam("wound_identified") == 1 && actor.GetParam("ready_for_operation") == 0 
                    && !actor.HasState("cadaver")){
                    forDespawn.Add(actor);
                }
            }

            // Actually handling the list of actors to be placed.
            AssignActors(forDespawn);
            ObjectPool.ReturnToGenericPool(forDespawn);

        }


        /// <summary>
        /// Makes the provided actors the patients to whom, the place and thus shown patient cards belong.
        /// </summary>
        /// <param name="list">Patients that shoiuld be represented by the cards in the panel.</param>
        private void AssignActors(IEnumerable<ActorHuman> list) {
            actors.Clear();
            actors.AddRange(list);
            // This helps us ensure that the cards that cant be shown are not shown.
            int startingOffset = (cards.Count - actors.Count) / 2;

            // Assigning the correct patient to correct card and updating the card if needed.
            for(int i = 0; i < cards.Count; ++i) {
                var card = cards[i];
                int index = i - startingOffset;
                var actor = index >= 0 && index < actors.Count ? actors[index] : null;
                card.AssignActor(actor);

                // Card i-1 has already been assigned earlier in this loop, so its Actor is
                // current. Links are only made between two adjacent filled cards.
                if(i > 0 && actor) {
                    var lowerCard = cards[i-1];
                    if(lowerCard.Actor != null)
                        card.ConnectLeftNeighbor(lowerCard);
                }
            }
        }
    }
}
