/*
 * Starts an artillery strike from graph inputs. The area type is fixed per node from its stored
 * EnumValue. Counts and timings are read from linked inputs each time Begin runs and handed to the
 * artillery controller singleton, and the node ends right after without waiting for the strike.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class CallArtilleryNode : ActionNode
	{
		public CallArtilleryNode(NodeData data) : base(data)
		{
			// The stored integer is cast straight to the enum, so it must match one of its values.
			this.areaType = (ArtilleryArea.ArtilleryAreaType)data.GetInt("EnumValue");
		}

		public override void Begin()
		{
			base.Begin();
			this.GetLinkedString("strikeRegion");
			// The integer inputs are truncated by the casts, so 2.9 salves becomes 2.
			int cpAffected = (int)this.GetLinkedNumber("CPAffected");
			int salves = (int)this.GetLinkedNumber("salves");
			float duration = this.GetLinkedNumber("duration");
			int shellsPerSalve = (int)this.GetLinkedNumber("BGShellsPerSalve");
			float salveDelay = this.GetLinkedNumber("BGSalveDelay");
			// With no controller instance the strike is skipped, but the node still ends.
			if (MonoSingleton<ArtilleryAttackController>.Instance != null)
			{
				MonoSingleton<ArtilleryAttackController>.Instance.InitializeAtrilleryAttack(this.areaType, cpAffected, duration, salves, shellsPerSalve, salveDelay);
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
				list.Add(new KeyValuePair<string, Type>("CPAffected", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("duration", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("salves", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("BGShellsPerSalve", typeof(int)));
				list.Add(new KeyValuePair<string, Type>("BGSalveDelay", typeof(float)));
				return list;
			}
		}

		private static Type EnumPicker
		{
			get
			{
				return typeof(ArtilleryArea.ArtilleryAreaType);
			}
		}

		private ArtilleryArea.ArtilleryAreaType areaType;
	}
}
