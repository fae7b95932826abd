/*
 * Shows how many wounded actors are in the casualty clearing station and how many are in trench
 * buildings, counted from the player's actors on each details refresh.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Base;

namespace FieldHospital
{
    public class CUIWorkersAssignmentCCS : CUIWorkersAssignmentBuilding
    {
        public override string Building => "casualty_clearing_station";

        [SerializeField]
        private TMP_Text woundedInside;
        [SerializeField]
        private TMP_Text woundedInTrenches;

        public override void RefreshDetails()
        {
            ActorBuilding casualtyClearingStation = GetBuilding();
            if (!casualtyClearingStation)
            {
                return;
            }

            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            player.Actors.GetAllActorsWithJob("", ref actors);

            int woundedInStation = 0;
            int woundedInTrenches = 0;
            foreach (var actor in actors)
            {
                // Only actors with negative states that are contained by a building count; a
                // building counts as a trench when its type string contains trench, and the
                // station itself is checked first.
                if (!actor.HasNegativeStates())
                {
                    continue;
                }

                ActorBuilding actorBuilding = actor.ActorContaining as ActorBuilding;
                if (!actorBuilding)
                {
                    continue;
                }

                if (actorBuilding == casualtyClearingStation)
                {
                    woundedInStation++;
                }
                else if (actorBuilding.Type.Contains("trench"))
                {
                    woundedInTrenches++;
                }
            }

            // The this. prefix is needed for woundedInTrenches, whose local counter shares the
            // field's name.
            SetNumberText(this.woundedInside, woundedInStation);
            SetNumberText(this.woundedInTrenches, woundedInTrenches);

            ObjectPool.ReturnToGenericPool(actors);
        }
    }
}
