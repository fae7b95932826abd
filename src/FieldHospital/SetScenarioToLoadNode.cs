/*
 * Action node that stores its linked scenario string in TempData under the key LevelToLoad and
 * ends immediately. It loads nothing itself.
 */
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class SetScenarioToLoadNode : ActionNode
	{
		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("scenario", typeof(string))
		};

		public SetScenarioToLoadNode(NodeData data)
			: base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			TempData.SetString("LevelToLoad", GetLinkedString("scenario"));
			End();
		}
	}
}
