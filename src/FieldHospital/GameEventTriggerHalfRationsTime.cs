/*
 * Specializes the rations base trigger for the "half_rations" type, supplying only its trigger
 * kind and the rations string. All timing and event handling is inherited, and its connector list
 * names only "timer".
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerHalfRationsTime : GameEventTriggerRationsBase {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.HalfRationsTime;
                return t;
            }
        }

        /// <summary>
        /// Value the base class reads through this RationsType override.
        /// </summary>
        protected override string RationsType {
            get {
                return "half_rations";
            }
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("timer", typeof(int)));
                return retVal;
            }
        }
    }
}
