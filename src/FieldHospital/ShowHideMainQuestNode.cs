/*
 * Shows or hides the main-quest HUD from a node graph: Begin reads the linked Show flag, passes it
 * to the HUDMainQuestManager singleton and ends immediately.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
	public class ShowHideMainQuestNode : ActionNode
	{
		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("Show", typeof(bool)));
				return list;
			}
		}

		private static bool EditorOnly
		{
			get
			{
				return true;
			}
		}

		public ShowHideMainQuestNode(NodeData data)
			: base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			bool linkedFlag = GetLinkedFlag("Show");
			MonoSingleton<HUDMainQuestManager>.Instance.ShowHide(linkedFlag);
			End();
		}
	}
}
