/*
 * Counts purchases of the resource named by the "resource" value, adding each bought amount to
 * progress. InitializeInner stores the name and subscribes to the train's resource-bought event,
 * and Dispose detaches the handler. The track argument of the event plays no part in matching.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerBuyResource : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.BuyResource;
                return t;
            }
        }

        string resource;
        protected override void InitializeInner(ITriggerSource source) {
            resource = source.GetString("resource");
            Events.Gameplay.Train.OnResourceBought += OnResourceBought;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Train.OnResourceBought -= OnResourceBought;
        }

        void OnResourceBought(string resource, int count, int track) {

            // The parameter shadows the field, so the stored filter must be read through this.
            if (this.resource != resource) {
                return;
            }

            // Two matching purchases of 5 and 2 units add 7 in total.
            ChangeProgress(count);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("resource", typeof(string)));
                retVal.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                return retVal;
            }
        }
    }
}
