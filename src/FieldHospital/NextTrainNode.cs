/*
 * Value node that describes the next train arrival, working out each output on demand from the
 * event list that TrainController.FindNextTrain returns. Arrival time and track come from the
 * first event. Wounded count and train type combine every event in the list.
 */
using Base;
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class NextTrainNode : ValueNodeBase
	{
		private static string EditorType => "FSM.ValueNodeEditorBase";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>();

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("arrivalTime", typeof(int)),
			new KeyValuePair<string, Type>("woundedCount", typeof(int)),
			new KeyValuePair<string, Type>("trainType", typeof(int)),
			new KeyValuePair<string, Type>("tracks", typeof(int))
		};

		public NextTrainNode(NodeData data)
			: base(data)
		{
		}

		public override float GetNumber(string name = "")
		{
			List<TrainController.TrainArrivalEvent> list = MonoSingleton<TrainController>.Instance.FindNextTrain();
			// When no arrival is upcoming, every output is 0.
			if (list == null || list.Count == 0)
			{
				return 0f;
			}
			switch (name)
			{
			case "arrivalTime":
			{
				TrainController.TrainArrivalEvent trainArrivalEvent = list[0];
				return trainArrivalEvent.ArrivalTime;
			}
			case "woundedCount":
			{
				int woundedCount = 0;
				foreach (TrainController.TrainArrivalEvent arrivalEvent in list)
				{
					// Only Wounded events add their intArgs; events of other types add nothing.
					woundedCount += ((arrivalEvent.effect.type == TrainController.TrainArrivalEvent.Type.Wounded) ? arrivalEvent.effect.intArgs : 0);
				}
				return woundedCount;
			}
			case "trainType":
			{
				TrainController.TrainArrivalEvent.Type type = list[0].effect.type;
				// Mixed types collapse to Generic. For example, Wounded followed by Resources
				// becomes Generic and returns 2, while a list of only Resources events returns 1.
				for (int i = 1; i < list.Count; i++)
				{
					if (list[i].effect.type != type)
					{
						type = TrainController.TrainArrivalEvent.Type.Generic;
					}
				}
				switch (type)
				{
				// Personel and Wounded share the output value 0.
				case TrainController.TrainArrivalEvent.Type.Personel:
				case TrainController.TrainArrivalEvent.Type.Wounded:
					return 0f;
				case TrainController.TrainArrivalEvent.Type.Resources:
					return 1f;
				case TrainController.TrainArrivalEvent.Type.Generic:
				default:
					return 2f;
				}
			}
			case "tracks":
				return list[0].track;
			default:
				// Unknown output names give 0.
				return 0f;
			}
		}
	}
}
