/*
 * Action node that passes its linked locomotive to TrainController.DespawnTrain and ends
 * immediately.
 */
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class DespawnTrainNode : ActionNode
	{
		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("locomotive", typeof(TrainCart))
		};

		public DespawnTrainNode(NodeData data)
			: base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			// The as-cast gives null when the linked object is not a TrainCart.
			TrainController.DespawnTrain(GetLinkedObject("locomotive") as TrainCart);
			End();
		}
	}
}
