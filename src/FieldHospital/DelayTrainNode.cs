/*
 * Action node that delays trains on one or both tracks by a linked amount within a date window. It
 * then stores TrainController's delayed-train count under a key built from the node name and ends.
 * GetNumber returns that stored count.
 */
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class DelayTrainNode : ActionNode
	{
		private string delayedTrainsCache;

		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("delay", typeof(int)),
			new KeyValuePair<string, Type>("tracks", typeof(int)),
			new KeyValuePair<string, Type>("dateStart", typeof(float)),
			new KeyValuePair<string, Type>("dateEnd", typeof(float)),
			new KeyValuePair<string, Type>("information", typeof(string))
		};

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("numberOfDelayedTrains", typeof(int))
		};

		public DelayTrainNode(NodeData data)
			: base(data)
		{
			delayedTrainsCache = base.Name + "_delayed";
		}

		public override void Begin()
		{
			base.Begin();
			int tracks = (int)GetLinkedNumber("tracks");
			int delay = (int)GetLinkedNumber("delay");
			int dateStart = (int)GetLinkedNumber("dateStart");
			int dateEnd = (int)GetLinkedNumber("dateEnd");
			GetLinkedString("information");
			// A track value of 2 means both tracks and is split into one event for track 0 and one
			// for track 1. The dates are truncated to ints and packed into a Vector2 as (start,
			// end).
			if (tracks != 2)
			{
				Events.Gameplay.Train.OnTrainsDelayed.Invoke(base.Name, tracks, new Vector2(dateStart, dateEnd), delay);
			}
			else
			{
				Events.Gameplay.Train.OnTrainsDelayed.Invoke(base.Name, 0, new Vector2(dateStart, dateEnd), delay);
				Events.Gameplay.Train.OnTrainsDelayed.Invoke(base.Name, 1, new Vector2(dateStart, dateEnd), delay);
			}
			Save(TrainController.DelayedTrains, delayedTrainsCache);
			End();
		}

		/// <summary>
		/// The same stored count is returned whatever output name is asked for.
		/// </summary>
		public override float GetNumber(string name = "")
		{
			Load(out int value, delayedTrainsCache);
			return value;
		}
	}
}
