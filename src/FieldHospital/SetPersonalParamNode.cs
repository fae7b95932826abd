/*
 * Sets or adjusts a named parameter modifier on a linked human actor, then ends. A non-empty
 * customParam names the modifier; otherwise actorModifier does. The modify flag picks
 * ChangeParamModifer over SetParamModifier.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class SetPersonalParamNode : ActionNode
	{
		public SetPersonalParamNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			ActorHuman actorHuman = this.GetLinkedObject("actor") as ActorHuman;
			string customParam = this.GetLinkedString("customParam");
			string actorModifier = this.GetLinkedString("actorModifier");
			// The cast truncates toward zero, so 2.7 gives 2 and -1.5 gives -1.
			int value = (int)this.GetLinkedNumber("value");
			bool modify = this.GetLinkedFlag("modify");
			// The connector accepts any Actor, but only an ActorHuman passes the as-cast; missing
			// links and other actors are skipped.
			if (actorHuman)
			{
				if (modify)
				{
					actorHuman.ChangeParamModifer(string.IsNullOrEmpty(customParam) ? actorModifier : customParam, value);
				}
				else
				{
					actorHuman.SetParamModifier(string.IsNullOrEmpty(customParam) ? actorModifier : customParam, value);
				}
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
				list.Add(new KeyValuePair<string, Type>("customParam", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("actorModifier", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("value", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("modify", typeof(bool)));
				return list;
			}
		}
	}
}
