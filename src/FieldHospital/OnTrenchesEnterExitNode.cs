/*
 * Waits until the camera switches to a chosen set of bounds, then unsubscribes and ends. Begin
 * subscribes without ending, and OnGameLoaded repeats that subscription after a load.
 */
using System;
using System.Collections.Generic;
using static Base.Events.Generic;
using FSM;

namespace FieldHospital
{
	public class OnTrenchesEnterExitNode : ActionNode, IEventNode
	{
		public OnTrenchesEnterExitNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			NodeThread.Current.SubscribeToEvent(Camera.OnCameraBoundsChange, this, new Action(this.OnCameraBoundsChange));
		}

		private void OnCameraBoundsChange()
		{
			// "Exit" waits for bounds index 0. Any other value, including an empty one, waits for
			// index 1. These are the indexes ForceCameraStateNode applies for City and Trench.
			int boundsIndex = (this.GetString("actionType") == "Exit") ? 0 : 1;
			if (Camera.OnCameraBoundsChange.lastParam != boundsIndex)
			{
				return;
			}
			NodeThread.Current.UnsubscribeFromEvent(Camera.OnCameraBoundsChange, this);
			this.End();
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
			NodeThread.Current.SubscribeToEvent(Camera.OnCameraBoundsChange, this, new Action(this.OnCameraBoundsChange));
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
				list.Add(new KeyValuePair<string, Type>("actionType", typeof(string)));
				return list;
			}
		}
	}
}
