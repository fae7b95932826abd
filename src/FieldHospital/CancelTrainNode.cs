/*
 * Flow-graph action that cancels trains on one or both tracks within a date window, then keeps the
 * resulting cancellation counts for its outputs. Begin raises the cancel event, stores
 * TrainController's counters under keys built from the node name, and ends. GetNumber later reads
 * those stored values back.
 */
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class CancelTrainNode : ActionNode
	{
		private string canceledWoundedCache;

		private string canceledTrainsCache;

		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("dateStart", typeof(float)),
			new KeyValuePair<string, Type>("dateEnd", typeof(float)),
			new KeyValuePair<string, Type>("tracks", typeof(int))
		};

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("numberOfCanceledTrains", typeof(int)),
			new KeyValuePair<string, Type>("numberOfCanceledWoundeds", typeof(int))
		};

		public CancelTrainNode(NodeData data)
			: base(data)
		{
			// Both keys include the node name, so each node instance keeps its own pair of stored
			// counts.
			canceledWoundedCache = base.Name + "_wounded";
			canceledTrainsCache = base.Name + "_canceled";
		}

		public override void Begin()
		{
			base.Begin();
			int tracks = (int)GetLinkedNumber("tracks");
			// The date inputs are declared as floats but are truncated to whole numbers here.
			int dateStart = (int)GetLinkedNumber("dateStart");
			int dateEnd = (int)GetLinkedNumber("dateEnd");
			// A track value of 2 stands for both tracks and becomes two events, one for track 0
			// and one for track 1. Any other value is passed through unchanged.
			if (tracks != 2)
			{
				Events.Gameplay.Train.OnTrainsCanceled.Invoke(base.Name, tracks, dateStart, dateEnd);
			}
			else
			{
				Events.Gameplay.Train.OnTrainsCanceled.Invoke(base.Name, 0, dateStart, dateEnd);
				Events.Gameplay.Train.OnTrainsCanceled.Invoke(base.Name, 1, dateStart, dateEnd);
			}
			Save(TrainController.CanceledTrains, canceledTrainsCache);
			Save(TrainController.CanceledWoundeds, canceledWoundedCache);
			End();
		}

		public override float GetNumber(string name)
		{
			// Output names other than the two declared ones give 0.
			if (!(name == "numberOfCanceledTrains"))
			{
				if (name == "numberOfCanceledWoundeds")
				{
					Load(out int canceledWounded, canceledWoundedCache);
					return canceledWounded;
				}
				return 0f;
			}
			Load(out int canceledTrains, canceledTrainsCache);
			return canceledTrains;
		}
	}
}
