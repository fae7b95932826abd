/*
 * Tracks how many dead bodies lie in the first player's cemetery building. Initialization counts
 * the Dead slots already occupied and tries to complete at once. Otherwise it listens for entries
 * into that holder, adding 1 each, and for disposing deaths of humans inside it, subtracting 1
 * each, so progress follows the live count. Dispose detaches both handlers and drops the cemetery
 * reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerCemeteryBodiesCount : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.CemeteryBodiesCount;
                return t;
            }
        }

        /// <summary>
        /// Holder of the cemetery building, used as the subscription key and to recognise bodies
        /// removed from it.
        /// </summary>
        ActorHolder cemetery;

        protected override void InitializeInner(ITriggerSource source) {
            // Player 0 must be a PlayerHuman; a failed cast leaves player null and the next line
            // throws.
            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            cemetery = player.Actors.FindBuilding("cemetery").Holder;

            // If this starting count already satisfies AutoComplete, no handlers are subscribed at
            // all.
            var actorsCount = cemetery.CountActorsInside(null, SlotType.Dead);
            if (AutoComplete(actorsCount)) {
                return;
            }

            // Keyed by this holder, so entries into other holders are not delivered here.
            Events.ActorsHolder.OnEnter.Subscribe(cemetery, OnActorEnterHolder);
            Events.Actors.States.OnDeath += OnActorDeath;
        }

        public override void Dispose() {
            base.Dispose();
            Events.ActorsHolder.OnEnter.Unsubscribe(cemetery, OnActorEnterHolder);
            Events.Actors.States.OnDeath -= OnActorDeath;
            cemetery = null;
        }

        void OnActorEnterHolder(ActorHolder holder, ActorHuman human) {
            ChangeProgress(1);
        }

        void OnActorDeath(Actor actor, bool dispose) {
            // Only deaths that dispose the actor count as a body leaving the cemetery.
            if (!dispose) {
                return;
            }

            var human = actor as ActorHuman;
            if (human == null) {
                return;
            }

            var building = human.ActorContaining as ActorBuilding;
            // Rejects humans that are not held by a building.
            if (!building) {
                return;
            }

            if (building.Holder != cemetery) {
                return;
            }

            // Three entries followed by one disposing death leave a net progress of +2.
            ChangeProgress(-1);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                return retVal;
            }
        }
    }
}
