/*
 * Counts time spent in one season using the time-counter base, with FinishWhenTimerPasses
 * overridden to true. The season comes from an int input cast to TimeOfYear. If the game is
 * already in that season at initialization, a snapshot is registered at once. After that, each
 * season change registers a snapshot when it enters the target season and resets the snapshots
 * otherwise.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts time spent in season <code>season</code>.
    /// </summary>
    public class GameEventTriggerSeason : GameEventTriggerTimeCounter
    {
        private DayTimeController.TimeOfYear season;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.Season; }
        }

        protected override bool FinishWhenTimerPasses
        {
            get { return true; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("timer", typeof(int)),
                    new KeyValuePair<string, Type>("season", typeof(DayTimeController.TimeOfYear))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            base.InitializeInner(source);
            // The input is read as an int and cast, so it must hold the enum's numeric value.
            season = (DayTimeController.TimeOfYear)source.GetInt("season");

            // Without this check, a trigger created mid-season would not count until the next
            // change into the season.
            if (DayTimeController.timeOfYear == season)
            {
                RegisterSnapshot(null);
            }
            Events.Gameplay.Map.OnSeasonChanged += OnSeasonChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Map.OnSeasonChanged -= OnSeasonChanged;
        }

        private void OnSeasonChanged(DayTimeController.TimeOfYear season)
        {
            // Any change into another season clears the snapshots, so a later return to the target
            // season starts over.
            if (this.season != season)
            {
                ResetSnapshots();
                return;
            }
            RegisterSnapshot(null);
        }
    }
}
