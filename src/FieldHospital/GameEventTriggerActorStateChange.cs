/*
 * Adds one step each time a human actor of the configured job gains a state equal to restState.
 * Non-human actors and other states are ignored. The handler stays subscribed from InitializeInner
 * until Dispose.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    public class GameEventTriggerActorStateChange : GameEventTrigger
    {
        private string              restState;
        private string              job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OnChangeRestState;

        protected override void InitializeInner(ITriggerSource source)
        {
            restState  = source.GetString("restState");
            job         = source.GetString("job");

            Events.Actors.States.OnStateAdded += OnStateAdded;
        }

        public override void Dispose()
        {
            base.Dispose();

            Events.Actors.States.OnStateAdded -= OnStateAdded;
        }

        private void OnStateAdded(string state, Actor actor)
        {
            // The actor and job are checked before the state; the state needs an exact string
            // match with restState.
            if(!(actor is ActorHuman actorHuman) || !actorHuman.IsJob(job))
                return;

            if(restState != state)
                return;

            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("restState", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("job", typeof(string)));
                return list;
            }
        }
    }
}
