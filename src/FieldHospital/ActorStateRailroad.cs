/*
 * Keeps per-track delays on a building actor, each active between a start and an end time measured
 * in DayTimeController.FullDate units. AddDelay adds entries and the queries sum the delays for
 * one track. Each rare update prunes expired delays and ends the state once none remain. Saving
 * stores the delays as indexed keys.
 */
using System.Collections.Generic;
using Base;

namespace FieldHospital
{
	public class ActorStateRailroad : ActorStateEffect
	{
		private struct RailroadDelay
		{
			public int track;

			public int delay;

			public int startTime;

			public int endTime;
		}

		public override string Type => "delayedRailroad";

		private ActorBuilding building => Actor as ActorBuilding;

		public ActorStateRailroad()
		{
		}

		protected override void OnFire(List<string> parameters)
		{
		}

		protected override void OnDispose()
		{
		}

		protected override void OnRareUpdate(int count)
		{
			CheckDelays();
		}

		private List<RailroadDelay> railroadDelays = new List<RailroadDelay>();

		public void AddDelay(int track, int delay, int startTime, int endTime)
		{
			railroadDelays.Add(new RailroadDelay
			{
				track = track,
				delay = delay,
				startTime = startTime,
				endTime = endTime
			});
		}

		public int GetDelayForTrack(int trackId)
		{
			// Passes the current date as both bounds, so a delay counts only if it started
			// strictly before now and ends strictly after. A delay from 10 to 20 counts at 15 but
			// not at 10 or at 20.
			return GetDelayForTrackInDate(trackId, DayTimeController.FullDate, DayTimeController.FullDate);
		}

		public int GetDelayForTrackInDate(int trackId, int startDate, int endDate)
		{
			int totalDelay = 0;
			foreach (RailroadDelay railroadDelay in railroadDelays)
			{
				if (railroadDelay.startTime < startDate && railroadDelay.endTime > endDate && railroadDelay.track == trackId)
				{
					totalDelay += railroadDelay.delay;
				}
			}
			return totalDelay;
		}

		private void CheckDelays()
		{
			// The empty check runs before pruning, so the state is disposed on the rare update
			// after its last delay is removed.
			if (railroadDelays.Count == 0)
			{
				ShouldBeDisposed = true;
				return;
			}
			// Iterates backwards so that RemoveAt does not shift entries that have not been
			// visited yet.
			for (int index = railroadDelays.Count - 1; index >= 0; index--)
			{
				if (railroadDelays[index].endTime < DayTimeController.FullDate)
				{
					railroadDelays.RemoveAt(index);
				}
			}
		}

		public override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["delaysCount"] = railroadDelays.Count.ToString();
			for (int i = 0; i < railroadDelays.Count; i++)
			{
				container["track" + i] = railroadDelays[i].track.ToString();
				container["delay" + i] = railroadDelays[i].delay.ToString();
				container["startTime" + i] = railroadDelays[i].startTime.ToString();
				container["endTime" + i] = railroadDelays[i].endTime.ToString();
			}
		}

		/// <summary>
		/// Appends to the existing list rather than replacing it. Each indexed key below
		/// delaysCount must exist and parse, while an unparsable delaysCount loads nothing.
		/// </summary>
		public override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			if (int.TryParse(container["delaysCount"], out var delaysCount))
			{
				for (int i = 0; i < delaysCount; i++)
				{
					railroadDelays.Add(new RailroadDelay
					{
						track = int.Parse(container["track" + i]),
						delay = int.Parse(container["delay" + i]),
						startTime = int.Parse(container["startTime" + i]),
						endTime = int.Parse(container["endTime" + i])
					});
				}
			}
		}
	}
}
