/*
 * Adds one step each time an actor matching the "job" filter becomes idle. IsValidActor does the
 * filtering, matching buildings by type and movable actors by job. The handler is subscribed in
 * InitializeInner and removed in Dispose.
 */
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class GameEventTriggerActorBecomeIdle : GameEventTrigger
    {
        private string actorFilter;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.ActorBecameIdle;

        protected override void InitializeInner(ITriggerSource source)
        {
            actorFilter = source.GetString("job");
            Events.Actors.States.OnBecomeIdle += OnBecameIdle;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnBecomeIdle -= OnBecameIdle;
        }

        private void OnBecameIdle(Actor actor)
        {
            if(!IsValidActor(actor, actorFilter))
                return;

            ChangeProgress(1);
        }

        /// <summary>
        /// Names and types of the settings this trigger reads, matching the key used in
        /// InitializeInner.
        /// </summary>
        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("job", typeof(string)));
                return list;
            }
        }
    }
}
