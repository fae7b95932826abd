/*
 * Waits for a named flow event on top of the timer-counter base. Initialization runs the base
 * setup first, then subscribes under the "event" name, and each matching event registers a
 * snapshot. FinishWhenTimerPasses returns true for the base to act on. Dispose unsubscribes under
 * the same name, so eventName must not change in between.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerEventTriggered : GameEventTriggerTimeCounter {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.EventTriggered;
                return t;
            }
        }

        string eventName;
        protected override bool FinishWhenTimerPasses {
            get {
                return true;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            base.InitializeInner(source);
            eventName = source.GetString("event");
            Events.Gameplay.Flow.OnEventTriggered.Subscribe(eventName, OnEventTriggered);
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Flow.OnEventTriggered.Unsubscribe(eventName, OnEventTriggered);
        }

        void OnEventTriggered(string ev) {
            // The event name argument is unused because the subscription is already keyed by name;
            // the snapshot is registered with null.
            RegisterSnapshot(null);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("timer", typeof(int)));
                retVal.Add(new KeyValuePair<string, Type>("event", typeof(string)));
                return retVal;
            }
        }
    }
}
