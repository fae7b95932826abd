/*
 * Turns a numbered subselection on or off on a linked actor and ends at once. A missing link or an
 * object that is not an Actor is skipped. The node is marked EditorOnly.
 */
using System;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
	public class ToggleActorSubselectionNode : ActionNode
	{
		public ToggleActorSubselectionNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			Actor actor = this.GetLinkedObject("actor") as Actor;
			// The float input is truncated, so 1.9 selects subselection 1.
			int subsel = (int)this.GetLinkedNumber("subselection");
			bool state = this.GetLinkedFlag("state");
			if (actor)
			{
				actor.Selection.ToggleSubselection(subsel, state);
			}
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
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("actor", typeof(Actor)));
				list.Add(new KeyValuePair<string, Type>("subselection", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("state", typeof(bool)));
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
	}
}
