/*
 * Counts notifications in issue format that arrive on the communicate issue event. It subscribes
 * at initialization and removes the handler on Dispose, and it reads no source values, so its
 * connector list is empty.
 */
using System;
using System.Collections.Generic;
using Base;

namespace FieldHospital {
    public class GameEventTriggerLogIssue : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.LogIssue;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            Base.Events.Generic.Communicate.OnIssue += OnLogIssue; 
            
        }

        public override void Dispose() {
            base.Dispose();
            Base.Events.Generic.Communicate.OnIssue -= OnLogIssue;
        }

        void OnLogIssue(ICommunicateCallback callback) {
            // Callbacks in any other notification format are ignored, even though they arrive on
            // OnIssue.
            if (callback.Param.Notification == CallbackParam.NotificationFormat.Issue) {
                ChangeProgress(1);
            }
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                return retVal;
            }
        }
    }
}
