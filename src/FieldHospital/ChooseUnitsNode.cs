/*
 * Value node that, when its output is read, gathers the first player's units with a given job for
 * a requested count. The list is kept in a field and passed by reference to the actor lookup,
 * which fills it. The node returns whatever list that call leaves there.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
	public class ChooseUnitsNode : ValueNodeBase
	{
		public ChooseUnitsNode(NodeData data) : base(data)
		{
			this.foundUnits = new List<ActorHuman>();
		}

		public override object GetObject(string name = "")
		{
			string job = this.GetLinkedString("job");
			// Fractional counts are truncated, so 2.5 becomes 2.
			int count = (int)this.GetLinkedNumber("Number");
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			// Medic requests are doubled, so a Number of 3 asks for 6 units.
			if (job == "medic")
			{
				count *= 2;
			}
			playerGameAgent.Actors.GetRightAmountActorsWithJob(job, ref this.foundUnits, count);
			return this.foundUnits;
		}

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
				list.Add(new KeyValuePair<string, Type>("job", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("Number", typeof(float)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("Units", typeof(List<ActorHuman>)));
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

		private List<ActorHuman> foundUnits;
	}
}
