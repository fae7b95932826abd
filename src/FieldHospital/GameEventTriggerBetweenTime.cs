/*
 * Completes at a random minute between two dates, becoming more likely as the end date nears. If
 * the current date is already at or past dateEnd, AutoComplete sets Progress to 1 and no minute
 * handler is added.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


namespace FieldHospital
{
    public class GameEventTriggerBetweenTime : GameEventTrigger
    {
        private int _startDate;
        private int _endDate;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.BetweenTime;

        protected override void InitializeInner(ITriggerSource source)
        {
            _startDate  = DayTimeController.FullDate;
            _startDate  = source.GetInt("dateStart");
            _endDate    = source.GetInt("dateEnd");

            if(!AutoComplete())
                Events.Gameplay.Time.OnMinutePass   += OnTimePass;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Time.OnMinutePass -= OnTimePass;
        }

        protected override bool AutoComplete(int count = 1)
        {
            if(DayTimeController.FullDate >= _endDate)
                return base.AutoComplete(count);

            return false;
        }

        private void OnTimePass(int hour, int minute)
        {
            // t runs from 0 at dateStart to 1 at dateEnd and is clamped. The chance per minute is
            // t squared: halfway gives 0.25, and at or past the end every minute adds a step.
            float t = Mathf.InverseLerp(_startDate, _endDate, DayTimeController.FullDate);

            if(UnityEngine.Random.Range(0f, 1f) < (t*t))
                ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("dateStart", typeof(int)));
                list.Add(new KeyValuePair<string, Type>("dateEnd", typeof(int)));
                return list;
            }
        }
    }
}
