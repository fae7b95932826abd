/*
 * Counts production events for one resource through the snapshot mechanism of
 * GameEventTriggerTimeCounter. The base initialization runs first. The handler is then subscribed
 * under the resource id, and Dispose unsubscribes it with the same id after the base cleanup. Each
 * creation registers one snapshot no matter how many units it created.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts productions of resource <code>resource</code>.
    /// </summary>
    public class GameEventTriggerResourcesProduced : GameEventTriggerTimeCounter
    {
        private string resource;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.ResourcesProduced; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("resource", typeof(string)),
                    new KeyValuePair<string, Type>("count", typeof(int)),
                    new KeyValuePair<string, Type>("timer", typeof(int))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            base.InitializeInner(source);
            resource = source.GetString("resource");

            // Keyed by the resource id, so the handler itself does no id filtering.
            Events.Gameplay.Workers.OnResourceCreated.Subscribe(resource, OnResourceCreated);
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Workers.OnResourceCreated.Unsubscribe(resource, OnResourceCreated);
        }

        private void OnResourceCreated(string resource, int count)
        {
            // Neither the id nor the count is read: a batch of five units registers the same
            // single snapshot as one unit.
            RegisterSnapshot(null);
        }
    }
}
