/*
 * Counts soldiers sent out of rehabilitation to a chosen destination. Each actor sent from rehab
 * adds one when the event's decision equals the configured destination, or for any decision when
 * the destination is 4. The handler is attached on initialization and removed in Dispose.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts amount of soldiers sent to the front.
    /// </summary>
    public class GameEventTriggerSendSoldiers : GameEventTrigger
    {
        private int destination;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.SendSoldiers; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("count", typeof(int)),
                    new KeyValuePair<string, Type>("destination", typeof(RehabTableManager.CardBoxType))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            // The input is typed as RehabTableManager.CardBoxType but read with GetInt, so it is
            // compared with decisions as a plain number.
            destination = source.GetInt("destination");
            Events.Actors.States.OnActorSentFromRehab += ActorSentFromRehab;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnActorSentFromRehab -= ActorSentFromRehab;
        }

        private void ActorSentFromRehab(ActorHuman actor, int decision)
        {
            // For example, destination 2 counts only decision 2, while destination 4 counts every
            // send.
            if (destination == decision || destination == 4)
            {
                ChangeProgress(1);
            }
        }
    }
}
