/*
 * Counts sends of personnel to the front. ChangeProgress itself is subscribed to the train's
 * send-front event, so the event's argument goes straight through as the progress delta with no
 * filtering.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts actions of sending personell to front.
    /// </summary>
    public class GameEventTriggerSendFront : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.SendFront; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("count", typeof(int))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            Events.Gameplay.Train.OnSendFront += ChangeProgress;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Removing the same method group on this instance detaches exactly the delegate added
            // above, since delegate equality compares both target and method.
            Events.Gameplay.Train.OnSendFront -= ChangeProgress;
        }
    }
}
