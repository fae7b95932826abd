/*
 * Runs a barracks loop: its only part never finishes and calls TickGlobalEvents on each rare
 * update. A counter limits the body to every tenth call, which gathers the worker soldiers inside
 * the barracks into a pooled list and then returns it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class AIBehaviourBarracksLoop : AIBehaviour
    {
        private int globalEventsCounter = 0;

        public override BehaviourType Type
        {
            get { return BehaviourType.BarracksLoop; }
        }

        private ActorHolder Barracks
        {
            // The barracks is the holder of the first actor, so actors[0] must have one.
            get { return actors[0].Holder; }
        }

        public AIBehaviourBarracksLoop()
        {
            AddPart(new Part_BarracksLoop());
        }

        protected override void OnDispose()
        {

        }

        protected override bool OnFire()
        {
            // Restarting the counter on fire means the first body run comes on the tenth rare
            // update.
            globalEventsCounter = 0;
            return true;
        }

        private void TickGlobalEvents()
        {
            globalEventsCounter++;
            if (globalEventsCounter < 10)
            {
                return;
            }

            // Example: calls 1 to 9 return early, and call 10 brings the counter back to 0 and
            // runs the body.
            globalEventsCounter -= 10;

            List<ActorHuman> playersInside = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Barracks.FetchActorsInsideWithJob("soldier", ref playersInside, SlotType.Worker, true);
            int newSkill = Base.GameData.DUMMY_INT;
            Base.ObjectPool.ReturnToGenericPool(playersInside);
        }

        private class Part_BarracksLoop : Part<AIBehaviourBarracksLoop>
        {
            public override void Fire()
            {
                base.Fire();
            }

            public override bool IsFinished()
            {
                return false;
            }

            public override void RareUpdate()
            {
                Behaviour.TickGlobalEvents();
            }

            public override void Update()
            {
                
            }
        }
    }
}
