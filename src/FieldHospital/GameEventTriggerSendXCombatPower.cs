/*
 * Sums the combat power of actors sent from rehabilitation. Only sends with decision 1 count. Each
 * qualifying actor's "CombatPower" parameter, cast to int, is added to progress, so progress
 * measures total power rather than head count.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts combat power sent from hospital to the trenches.
    /// </summary>
    public class GameEventTriggerSendXCombatPower : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.SendXCombatPowerToTrenches; }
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
            Events.Actors.States.OnActorSentFromRehab += ActorSentFromRehab;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnActorSentFromRehab -= ActorSentFromRehab;
        }

        private void ActorSentFromRehab(ActorHuman actor, int decision)
        {
            if (decision != 1)
            {
                // Every other decision leaves progress unchanged.
                return;
            }

            int combatPower = (int)actor.GetParam("CombatPower");
            // For example, three soldiers with power 4, 5 and 6 raise progress by 15.
            ChangeProgress(combatPower);
        }
    }
}
