/*
 * Counts wounded arrivals: the train's wounded-arrival event is wired directly to ChangeProgress.
 * Each raised event passes its value into progress, and nothing is checked at initialization.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerWoundedArrival : GameEventTrigger
	{
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.WoundedArrival; } }
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			Events.Gameplay.Train.OnWoundedCome += ChangeProgress;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Train.OnWoundedCome -= ChangeProgress;
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("count", typeof(int)));
				return inConnectors;
			}
		}
	}
}
