/*
 * Sets a global-map region to a state chosen in the node's data: the constructor reads the stored
 * integer once, and Begin looks the region up by its linked name, applies that state and ends.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
	public class GlobalMapChangeRegionStateNode : ActionNode
	{
		private static readonly string CommunicateNewLocationDiscovered = "Communicate_NewLocationDiscovered";
		private GlobalMapRegion.State enumValue;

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
				list.Add(new KeyValuePair<string, Type>("region", typeof(string)));
				return list;
			}
		}

		private static Type EnumPicker
		{
			get
			{
				return typeof(GlobalMapRegion.State);
			}
		}

		public GlobalMapChangeRegionStateNode(NodeData data)
			: base(data)
		{
			enumValue = (GlobalMapRegion.State)data.GetInt("EnumValue");
		}

		public override void Begin()
		{
			base.Begin();
			GlobalMapRegion globalMapRegion = GlobalMapManager.FindRegion(GetLinkedString("region"));
			// A region name that finds nothing is skipped without error, and End still runs so the
			// graph moves on.
			if ((bool)globalMapRegion)
			{
				globalMapRegion.SetState(enumValue);
			}
			End();
		}
	}
}
