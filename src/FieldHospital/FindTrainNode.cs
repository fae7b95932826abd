/*
 * Value node that asks TrainController.FindCurrentTrain for the train currently on a given track,
 * each time its output is read.
 */
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class FindTrainNode : ValueNodeBase
	{
		private static string EditorType => "FSM.ValueNodeEditorBase";

		private static bool SimpleConnectors => true;

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("tracks", typeof(TrainController.TrackId))
		};

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("train", typeof(TrainCart))
		};

		public FindTrainNode(NodeData data)
			: base(data)
		{
		}

		public override object GetObject(string name = "")
		{
			// The track input is declared as a TrackId but is read as a number and cast to int.
			// The requested output name is ignored.
			return TrainController.FindCurrentTrain((int)GetLinkedNumber("tracks"));
		}
	}
}
