/*
 * Exposes shell impacts on the map as a graph event with a position output. Begin subscribes to
 * the impact event and ends at once, so the subscription outlives the node's own run. Each impact
 * stores its position and raises onShellImpact, and the stopImpact input is the only path here
 * that unsubscribes.
 */
using System;
using System.Collections.Generic;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class ArtilleryImpactNode : ActionNode, IEventNode
	{
		public ArtilleryImpactNode(NodeData data) : base(data)
		{
		}

		protected override void CreateActions()
		{
			base.CreateActions();
			this._actions["stopImpact"] = new Action(this.StopImpact);
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			this._events["onShellImpact"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Map.OnShellImpact, this, new Action(this.OnShellImpact));
			this.End();
		}

		private void OnShellImpact()
		{
			// The position is cached before the event is raised, so nodes that read impactPosition
			// from its handlers see this impact; before the first impact it is the default zero
			// vector.
			this.impactPosition = Events.Gameplay.Map.OnShellImpact.lastParam1;
			this.RaiseEvent("onShellImpact");
		}

		private void StopImpact()
		{
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Map.OnShellImpact, this);
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
		}

		/// <summary>
		/// Ignores name and returns the last impact position.
		/// </summary>
		public override Vector3 GetVector(string name = "")
		{
			return this.impactPosition;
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
					new KeyValuePair<string, Type>("stopImpact", typeof(Action))
				};
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				return new List<KeyValuePair<string, Type>>
				{
					new KeyValuePair<string, Type>("impactPosition", typeof(Vector3)),
					new KeyValuePair<string, Type>("onShellImpact", typeof(Action))
				};
			}
		}

		private Vector3 impactPosition;
	}
}
