/*
 * Waits until the camera enters the global map custom state, then ends. Begin subscribes without
 * ending, so the node stays active. Each state change is checked against "GlobalMap", and any
 * other state is ignored.
 */
using System;
using static Base.Events.Generic;
using FSM;

namespace FieldHospital
{
	public class OnGlobalMapCameraToggleNode : ActionNode, IEventNode
	{
		public OnGlobalMapCameraToggleNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			NodeThread.Current.SubscribeToEvent(Camera.OnCameraCustomStateChange, this, new Action(this.OnCameraCustomStateChange));
		}

		private void OnCameraCustomStateChange()
		{
			if (Camera.OnCameraCustomStateChange.lastParam != "GlobalMap")
			{
				return;
			}
			NodeThread.Current.UnsubscribeFromEvent(Camera.OnCameraCustomStateChange, this);
			this.End();
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
			// Repeats the subscription from Begin, so a node loaded while waiting keeps listening.
			NodeThread.Current.SubscribeToEvent(Camera.OnCameraCustomStateChange, this, new Action(this.OnCameraCustomStateChange));
		}

		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}
	}
}
