/*
 * Adds to the base additional count every player actor in the rehab state who is not disabled, is
 * not inside any holder, and whose current AIBehaviourLeaveEnterHolder targets a rehab_tent
 * building.
 */
using System.Collections.Generic;

using Base;

namespace FieldHospital
{
    public class HUDIconInstanceBuildingRehab : HUDIconInstanceBuilding
    {
        protected override int GetAdditionalCount()
        {
            int baseCount = base.GetAdditionalCount();
            List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            (Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsWithJobAndState("", "rehab", ref actors);
            foreach(ActorHuman actor in actors)
            {
                // Disabled actors and actors already inside a holder are left out, so only actors
                // still moving through a holder transition are added.
                if(actor.HasState("disability") || actor.ActorContaining != null)
                {
                    continue;
                }
                if(actor.CurrentBehaviour is AIBehaviourLeaveEnterHolder holderBehaviour)
                {
                    ActorBuilding actorBuilding = holderBehaviour.Building;
                    if(actorBuilding == null)
                    {
                        continue;
                    }
                    // Example: with a base count of 2 and one matching actor whose behaviour
                    // targets a rehab_tent, the result is 3.
                    if(actorBuilding.IsType("rehab_tent"))
                    {
                        baseCount++;
                    }
                }
            }
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
            return baseCount;
        }
    }
}
