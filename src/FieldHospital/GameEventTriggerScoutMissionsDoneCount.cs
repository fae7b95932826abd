/*
 * Counts finished scouting missions through the snapshot mechanism of GameEventTriggerTimeCounter.
 * After the base initializes, a handler on the scouting finish event registers one snapshot per
 * finished mission, whatever its name. Dispose runs the base cleanup and then removes the handler.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts scouting missions done. Based on Opportunity Now condition.
    /// </summary>
    public class GameEventTriggerScoutMissionsDoneCount : GameEventTriggerTimeCounter
    {
        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.ScoutMissionsDoneCount; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("count", typeof(int)),
                    new KeyValuePair<string, Type>("timer", typeof(int))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            base.InitializeInner(source);
            Events.Gameplay.Scouting.OnFinish += OnScoutingMissionFinished;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Scouting.OnFinish -= OnScoutingMissionFinished;
        }

        private void OnScoutingMissionFinished(string mission)
        {
            // The mission name is ignored, so every finished mission counts as one snapshot.
            RegisterSnapshot(null);
        }
    }
}
