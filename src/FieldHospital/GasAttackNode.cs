/*
 * Launches a gas attack from graph inputs and raises OnGasEnd when the game reports it finished.
 * Begin reads the wound weights, counts and fog timings and passes them, with the node's fixed
 * area type, to the gas controller. It then subscribes to the finish event and ends at once, so
 * the subscription outlives the node's run. The handler unsubscribes before raising OnGasEnd, so
 * the event fires once per Begin.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
	public class GasAttackNode : ActionNode, IEventNode
	{
		public GasAttackNode(NodeData data) : base(data)
		{
			// EnumPicker exposes the same artillery area enum that this stored value is cast to.
			this.areaType = (ArtilleryArea.ArtilleryAreaType)data.GetInt("EnumValue");
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			this._events["OnGasEnd"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			// The as-cast yields null when the linked object is not WoundedWeights, and null is
			// passed on as is.
			WoundedWeights wounds = this.GetLinkedObject("wounds") as WoundedWeights;
			int cpAffected = (int)this.GetLinkedNumber("cpAffected");
			bool affectEnemy = this.GetLinkedFlag("affectEnemy");
			float duration = this.GetLinkedNumber("duration");
			float minGasFogTime = this.GetLinkedNumber("minGasFogTime");
			float maxGasFogTime = this.GetLinkedNumber("maxGasFogTime");
			// cpAffected, salves and shellCountPerSalve are truncated by their casts, so 3.7 gives
			// 3.
			int salves = (int)this.GetLinkedNumber("salves");
			int shellCountPerSalve = (int)this.GetLinkedNumber("shellCountPerSalve");
			GasAttackController.InitializeAttack(this.areaType, wounds, cpAffected, affectEnemy, duration, minGasFogTime, maxGasFogTime, salves, shellCountPerSalve);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Map.OnGasAttackFinished, this, new Action(this.OnGasAttackFinished));
			this.End();
		}

		private void OnGasAttackFinished()
		{
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Map.OnGasAttackFinished, this);
			this.RaiseEvent("OnGasEnd");
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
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
				list.Add(new KeyValuePair<string, Type>("wounds", typeof(WoundedWeights)));
				list.Add(new KeyValuePair<string, Type>("cpAffected", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("affectEnemy", typeof(bool)));
				list.Add(new KeyValuePair<string, Type>("duration", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("minGasFogTime", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("maxGasFogTime", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("salves", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("shellCountPerSalve", typeof(int)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				return new List<KeyValuePair<string, Type>>
				{
					new KeyValuePair<string, Type>("OnGasEnd", typeof(Action))
				};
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
