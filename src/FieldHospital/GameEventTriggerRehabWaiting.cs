/*
 * Keeps a running count of human actors waiting after rehabilitation. Each actor reported by the
 * waiting event is added once to a pooled list and raises progress by one. The rehab-finished
 * event removes a listed actor and lowers progress by one. The list comes from the generic object
 * pool on initialization and goes back to it in Dispose, after both handlers are unsubscribed, so
 * it must not be touched after disposal.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Liczy aktorów w [RehabWaiting] lub skończony proces rehabilitacji [RehabFinished].
    /// </summary>
    public class GameEventTriggerRehabWaiting : GameEventTrigger
    {
        /// <summary>
        /// Pooled list of the actors counted so far. It is filled only by the waiting handler and
        /// only shrinks in the finished handler.
        /// </summary>
        private List<ActorHuman> _actorsInRehab;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.RehabWaiting; }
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
            _actorsInRehab = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Events.Gameplay.Wounded.OnWaitingAfterRehab += OnActorWaiting;
            Events.Gameplay.Wounded.OnRehabFinished += OnRehabFinished;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Wounded.OnWaitingAfterRehab -= OnActorWaiting;
            Events.Gameplay.Wounded.OnRehabFinished -= OnRehabFinished;
            Base.ObjectPool.ReturnToGenericPool(_actorsInRehab);
        }

        private void OnActorWaiting(ActorHuman actor)
        {
            // A repeated waiting report for an actor already in the list is ignored, so one actor
            // adds at most one to progress while listed.
            if (_actorsInRehab.Contains(actor))
            {
                return;
            }
            _actorsInRehab.Add(actor);
            ChangeProgress(1);
        }

        private void OnRehabFinished(ActorHuman actor)
        {
            // A finish for an actor that was never counted here is ignored, so progress is lowered
            // only for actors that raised it.
            if (!_actorsInRehab.Contains(actor))
            {
                return;
            }
            _actorsInRehab.Remove(Events.Gameplay.Wounded.OnRehabFinished.lastParam);
            ChangeProgress(-1);
        }
    }
}
