/*
 * Schedule tab of the train station. On refresh it clears the scroll view and builds one pooled
 * entry per arrival time from TrainController's events, merging events that share a time into the
 * existing entry. Activation finds the parent station view once, marks this tab as current and
 * shows the current date.
 */
using Base;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDTrainStationScheduleView : HUDView
    {
        [SerializeField] private string entryPool;
        [SerializeField] private HUDScrollView scrollView;
        [SerializeField] private TMP_Text currentDate;
        
        private CUITrainStation _parentView;

        protected override void OnActivate()
        {
            if (_parentView == null)
                _parentView = gameObject.GetComponentInParent<CUITrainStation>();

            _parentView.ToggleChildviewTab(this);

            RealTimeUtility.FillTimestampIntoTMPText(currentDate, DayTimeController.FullDate);
        }

        protected override void OnDeactivate()
        {
            scrollView.ClearContents();
        }

        protected override void OnRefresh()
        {
            scrollView.ClearContents();
            PopulateEntries();
        }

        private void PopulateEntries()
        {
            IEnumerable<TrainController.TrainArrivalEvent> allEvents = TrainController.AllEvents;
            int i = 1;

            foreach (TrainController.TrainArrivalEvent e in allEvents)
            {
                int time = e.ArrivalTime;
                int currentTime = DayTimeController.FullDate;

                // On-time, non-cancelled events far from now are skipped. Integer division means a
                // difference of 2940 gives 49 and is skipped, while 2939 gives 48 and is kept.
                // Delayed or cancelled events are always listed.
                if (e.delay == 0 && !e.cancelled && Mathf.Abs(time - currentTime) / 60 > 48)
                    continue;

                HUDTrainStationScheduleEntry entry = FindEntryAtTime(time);

                // A new time gets a fresh pooled entry with the next number, so merged events use
                // no number; a later non-cancelled event at an existing time only adds its cargo.
                if (entry == null)
                {
                    entry = ObjectPool.GetFromPool(entryPool).GetComponent<HUDTrainStationScheduleEntry>();
                    entry.FillData(i++, e);
                    scrollView.AddElement(entry, false);
                    entry.InitializeHUDParent(this);
                }
                else if (!e.cancelled)
                    entry.AddData(e);
            }

            scrollView.RefreshNavigation();
        }

        private HUDTrainStationScheduleEntry FindEntryAtTime(int time)
        {
            foreach (HUDScrollElement e in scrollView.Elements)
            {
                HUDTrainStationScheduleEntry element = e as HUDTrainStationScheduleEntry;

                // Linear search by arrival time; the cast expects every element in the scroll view
                // to be a schedule entry.
                if (element.Time == time)
                    return element;
            }

            return null;
        }

    }
}
