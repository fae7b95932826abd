/*
 * Switches a target's cutscene camera on or off and, when a positive time is given, switches it
 * back after that time. Begin applies the state, stores the target, state and remaining time in
 * node storage, and starts ticking. Tick counts the time down each frame; on expiry it applies the
 * opposite state, stops ticking and raises finish. Begin itself always ends straight away.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class CameraFollowNode : ActionNode, ITickableNode
	{
		public CameraFollowNode(NodeData data) : base(data)
		{
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			this._events["finish"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			ICutsceneCameraContainer cutsceneCameraContainer = this.GetLinkedObject("target") as ICutsceneCameraContainer;
			bool state = this.GetLinkedFlag("state");
			float time = this.GetLinkedNumber("time");
			if (cutsceneCameraContainer != null && cutsceneCameraContainer.CutsceneCamera != null)
			{
				cutsceneCameraContainer.CutsceneCamera.SetEnabled(state, true);
				// With a time of 0 or less the change is permanent and finish is never raised.
				if (time > 0f)
				{
					// Each value goes under the empty key through a different Save overload, and
					// Tick reads them back with the matching Load calls.
					base.Save(cutsceneCameraContainer, "");
					base.SaveFlag(state, "");
					base.Save(time, "");
					NodeThread.Current.StartTicking(this);
				}
			}
			this.End();
		}

		public void Tick()
		{
			float remaining;
			base.Load(out remaining, "");
			// Example: with 2 seconds left and a 0.5 second frame, 1.5 remains and is saved for
			// the next tick.
			remaining -= Time.deltaTime;
			if (remaining > 0f)
			{
				base.Save(remaining, "");
				return;
			}
			ICutsceneCameraContainer cutsceneCameraContainer;
			base.Load<ICutsceneCameraContainer>(out cutsceneCameraContainer, "");
			bool state;
			base.LoadFlag(out state, "");
			cutsceneCameraContainer.CutsceneCamera.SetEnabled(!state, true);
			NodeThread.Current.StopTicking(this);
			this.RaiseEvent("finish");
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
				list.Add(new KeyValuePair<string, Type>("target", typeof(object)));
				list.Add(new KeyValuePair<string, Type>("state", typeof(bool)));
				list.Add(new KeyValuePair<string, Type>("time", typeof(float)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				return new List<KeyValuePair<string, Type>>
				{
					new KeyValuePair<string, Type>("finish", typeof(Action))
				};
			}
		}
	}
}
