/*
 * Counts purchases of actors whose job matches the configured "jobTier" value, adding the number
 * bought to the trigger's progress. InitializeInner stores the filter and subscribes to the
 * train's actor-bought event, and Dispose removes that same handler.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerBuyActor : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.BuyActor;
                return t;
            }
        }

        string actorJob;
        protected override void InitializeInner(ITriggerSource source) {
            actorJob = source.GetString("jobTier");
            Events.Gameplay.Train.OnActorBought += OnActorBought;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Train.OnActorBought -= OnActorBought;
        }

        void OnActorBought(string job, int count) {
            // Exact string comparison, so a null filter matches only a null job.
            if (actorJob != job) {
                return;
            }

            // A single purchase of 3 matching actors adds 3 to progress in one call.
            ChangeProgress(count);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("jobTier", typeof(string)));
                retVal.Add(new KeyValuePair<string, Type>("count", typeof(float)));
                return retVal;
            }
        }
    }
}
