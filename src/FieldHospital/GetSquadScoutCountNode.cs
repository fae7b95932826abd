/*
 * Reads a squad's scout count for a node graph: GetNumber takes the Actor linked on the squad
 * input and returns its ScoutsCount parameter as a float for other nodes to use.
 */
using System;
using System.Collections.Generic;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class GetSquadScoutCountNode : ValueNodeBase
	{
		private static string EditorType
		{
			get
			{
				return "FSM.ValueNodeEditorBase";
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("squad", typeof(Actor)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("count", typeof(float)));
				return list;
			}
		}

		private static bool SimpleConnectors
		{
			get
			{
				return true;
			}
		}

		public GetSquadScoutCountNode(NodeData data)
			: base(data)
		{
		}

		public override float GetNumber(string name = "")
		{
			Actor actor = GetLinkedObject("squad") as Actor;
			// Only a squad object that passes this check is queried; a link that is missing or not
			// an Actor falls through, and the count then reads as 0.
			if ((bool)actor)
			{
				return actor.GetParam("ScoutsCount");
			}
			return 0f;
		}
	}
}
