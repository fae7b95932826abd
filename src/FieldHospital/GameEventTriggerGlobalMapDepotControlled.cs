/*
 * Counts trucks sent from global-map depots that match optional region and segment filters. Each
 * filter left empty matches anything, so with both empty every dispatch counts. Initialization
 * stores the filters and subscribes to the depot event, and Dispose removes the handler.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerGlobalMapDepotControlled : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.GlobalMapDepotControlled;
                return t;
            }
        }

        string region;
        string segment;
        protected override void InitializeInner(ITriggerSource source) {
            region = source.GetString("region");
            segment = source.GetString("segment");
            Events.Gameplay.Scouting.OnDepotSendTruck += OnSendTruck;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Scouting.OnDepotSendTruck -= OnSendTruck;
        }

        void OnSendTruck(string region, string segment) {
            // The parameters shadow the fields. With region "north" and segment empty, ("north",
            // "a") counts and ("south", "a") does not.
            if (!string.IsNullOrEmpty(this.region) && this.region != region) {
                return;
            }

            if (!string.IsNullOrEmpty(this.segment) && this.segment != segment) {
                return;
            }

            // Each accepted dispatch adds exactly 1.
            ChangeProgress(1);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("region", typeof(string)));
                retVal.Add(new KeyValuePair<string, Type>("segment", typeof(string)));
                return retVal;
            }
        }
    }
}
