/*
 * Lists upcoming train arrivals, one row per distinct arrival time and up to eight rows, using
 * elements taken from the object pool named by elementPool. Every refresh returns all rows to the
 * pool and rebuilds them, and deactivation returns them too. The action input and the two extra
 * inputs open the schedule, personnel and ordering child views of "cui_trains".
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
	public class HUDBuildingTrainStationView : HUDView
	{
		[SerializeField] private string elementPool;

		[SerializeField] private GameObject trainScheduleParent;

		[SerializeField] private List<HUDTrainStationScheduleElement> trainScheduleList;

		private const int MaxListCount = 8;

		protected override void OnActivate()
		{
		}

		protected override void OnRefresh()
		{
			IEnumerable<TrainController.TrainArrivalEvent> allEvents = TrainController.AllEvents;
			int i = trainScheduleList.Count - 1;
			// Every row goes back to the pool before the list is rebuilt from scratch.
			for (int index = i; index >= 0; index--)
			{
				ObjectPool.ReturnToPool(trainScheduleList[index]);
			}
			trainScheduleList.Clear();
			int num = 1;
			foreach (TrainController.TrainArrivalEvent item in allEvents)
			{
				if (trainScheduleList.Count >= 8)
				{
					break;
				}
				int arrivalTime = item.ArrivalTime;
				int fullDate = DayTimeController.FullDate;
				// On-time, uncancelled arrivals more than 48 whole hours from now, in either
				// direction, are skipped; delayed or cancelled ones are kept. With integer
				// division a gap of 2939 minutes gives 48 and is kept, while 2940 gives 49 and is
				// skipped.
				if (item.delay == 0 && !item.cancelled && Mathf.Abs(arrivalTime - fullDate) / 60 > 48)
				{
					continue;
				}
				HUDTrainStationScheduleElement hUDTrainStationScheduleElement = null;
				// Arrivals that share the same time are merged into one row through AddData.
				foreach (HUDTrainStationScheduleElement trainSchedule in trainScheduleList)
				{
					if (trainSchedule.Time == arrivalTime)
					{
						hUDTrainStationScheduleElement = trainSchedule;
					}
				}
				if (hUDTrainStationScheduleElement == null)
				{
					HUDTrainStationScheduleElement component = ObjectPool.GetFromPool(elementPool).GetComponent<HUDTrainStationScheduleElement>();
					// The row number advances only for new rows, so merged arrivals share one
					// number.
					component.FillData(num++, item);
					Transform transform = component.transform;
					transform.SetParent(trainScheduleParent.transform);
					// Scale is reset to one after reparenting.
					transform.localScale = Vector3.one;
					trainScheduleList.Add(component);
				}
				else
				{
					hUDTrainStationScheduleElement.AddData(item);
				}
			}
		}

		protected override void OnDeactivate()
		{
			int i = trainScheduleList.Count - 1;
			for (int index = i; index >= 0; index--)
			{
				ObjectPool.ReturnToPool(trainScheduleList[index]);
			}
			trainScheduleList.Clear();
		}

		public override void OnOtherInput1(InputAction.CallbackContext context)
		{
			base.OnOtherInput1(context);
			// Other input 1 opens personnel, other input 2 opens ordering, and the action input
			// opens the schedule.
			OpenPersonel();
		}

		public void OpenSchedule()
		{
			Events.UI.Other.OnCallCUIChildview.Invoke("cui_trains", "cui_trainSchedule");
		}

		public override void OnOtherInput2(InputAction.CallbackContext context)
		{
			base.OnOtherInput2(context);
			OpenOrdering();
		}

		public override void OnAction(InputAction.CallbackContext context)
		{
			base.OnAction(context);
			OpenSchedule();
		}

		public void OpenOrdering()
		{
			Events.UI.Other.OnCallCUIChildview.Invoke("cui_trains", "cui_order");
		}

		public void OpenPersonel()
		{
			Events.UI.Other.OnCallCUIChildview.Invoke("cui_trains", "cui_personel");
		}
	}
}
