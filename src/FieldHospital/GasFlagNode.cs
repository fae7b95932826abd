/*
 * Broadcasts the gas combat flag: Begin sends the linked GasEnabled value through the OnGasAttack
 * event and ends immediately, with no other state or waiting.
 */
using System;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
	public class GasFlagNode : ActionNode
	{
		public GasFlagNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			Events.Gameplay.Combat.OnGasAttack.Invoke(this.GetLinkedFlag("GasEnabled"));
			this.End();
		}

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
				return new List<KeyValuePair<string, Type>>
				{
					new KeyValuePair<string, Type>("GasEnabled", typeof(bool))
				};
			}
		}
	}
}
