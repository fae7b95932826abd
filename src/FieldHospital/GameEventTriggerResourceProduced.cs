/*
 * Adds up the amount of one resource produced by workers. Each creation-progress event whose
 * resource id matches adds its float count to progress, and events for other resources are
 * ignored. The handler is attached on initialization with no initial check or auto-completion, and
 * it is detached in Dispose after the base cleanup.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts amount of resource produced.
    /// </summary>
    public class GameEventTriggerResourceProduced : GameEventTrigger
    {
        private string resource;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.ResourceProduced; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("resource", typeof(string)),
                    new KeyValuePair<string, Type>("count", typeof(int))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            resource = source.GetString("resource");

            Events.Gameplay.Workers.OnResourceCreationProgress += OnResourceCreationProgress;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Workers.OnResourceCreationProgress -= OnResourceCreationProgress;
        }

        private void OnResourceCreationProgress(string res, float count)
        {
            // Ids are compared with string equality, so only an exact match of the configured
            // resource counts.
            if (resource != res)
            {
                return;
            }
            // The event's float amount is passed directly as the delta, so one event can move
            // progress by more or less than one.
            ChangeProgress(count);
        }
    }
}
