/*
 * Plays a pooled cutscene by taking over the camera. Begin takes the cutscene from the pool, hides
 * the RTS camera and HUD, and hands the cutscene camera to the vegetation and day-time systems. It
 * also disables player input, blocks game time at the pause preset, listens for skip, starts
 * ticking, and then ends at once. Tick feeds the cutscene camera's pose to audio until the
 * director stops playing, then raises finish and calls OnFinished. OnFinished returns the instance
 * and restores the camera, game time, input and skip subscription. The instance, director and
 * camera are kept in node storage under keys built from the node name.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using Melravex.Vegetation;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Video;

namespace FieldHospital
{
	public class ToggleCinemachineCutsceneCameraNode : ActionNode, ITickableNode, IEventNode
	{
		public ToggleCinemachineCutsceneCameraNode(NodeData data) : base(data)
		{
			// Prefixing with the node name means nodes with different names use different storage
			// keys.
			this.directorCache = base.Name + "_director";
			this.instanceCache = base.Name + "_instance";
			this.cameraCache = base.Name + "_camera";
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			this._events["finish"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			PoolableObject cutsceneInstance = ObjectPool.GetFromPool(this.GetLinkedString("cutsceneName"));
			base.Save(cutsceneInstance, this.instanceCache);
			RTSCamera.ToggleCustomState("");
			MonoSingleton<RTSCamera>.Instance.cam.gameObject.SetActive(false);
			Base.Events.Generic.Camera.OnCameraCustomStateChange.Invoke("");
			if (HUDView.Current)
			{
				HUDView.Current.Deactivate();
			}
			Base.Events.Generic.UI.OnToggleSimple.Invoke(false);
			PlayableDirector director = cutsceneInstance.GetComponentInChildren<PlayableDirector>();
			base.Save(director, this.directorCache);
			Camera cutsceneCamera = cutsceneInstance.GetComponentInChildren<Camera>();
			// NameToLayer returns -1 for an unknown layer, hence the check. For layer 8, the mask
			// gains bit 1 << 8 = 256.
			int actorLayer = LayerMask.NameToLayer("Actor");
			if (actorLayer >= 0)
			{
				cutsceneCamera.cullingMask |= 1 << actorLayer;
			}
			base.Save(cutsceneCamera, this.cameraCache);
			VegetationSystem.AssignCamera(cutsceneCamera);
			MonoSingleton<DayTimeController>.Instance.SetCamera(cutsceneCamera);
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			// The earlier input state is kept so that OnFinished restores it rather than forcing
			// input back on.
			this.wasInputDisabled = playerGameAgent.InputsDisabled;
			playerGameAgent.InputsDisabled = true;
			GameSpeedManager.BlockTime(typeof(ToggleCinemachineCutsceneCameraNode), GameSpeedManager.Preset.Pause);
			NodeThread.Current.SubscribeToEvent(Events.Player.Input.OnSkipCinematic, this, new Action(this.OnSkip));
			NodeThread.Current.StartTicking(this);
			Base.Events.Generic.Cinematics.OnCinematicStarted.Invoke((VideoPlayer)null);
			this.End();
		}

		public void Tick()
		{
			PlayableDirector playableDirector;
			base.Load<PlayableDirector>(out playableDirector, this.directorCache);
			Camera camera;
			base.Load<Camera>(out camera, this.cameraCache);
			Transform transform = camera.transform;
			RTSCamera.SetAudioListener(transform.position, transform.rotation);
			// The height is divided by 300, the MaxHeight value, and capped at 1: y 150 gives 0.5
			// and y 450 gives 1. Only the upper end is capped.
			RTSCamera.SetCameraHeightAudioParameter(Mathf.Min(transform.position.y / 300f, 1f));
			// A skip stops the director, so the next tick sees a non-playing state and finishes
			// the same way as a natural end.
			if (playableDirector.state == PlayState.Playing)
			{
				return;
			}
			NodeThread.Current.StopTicking(this);
			this.RaiseEvent("finish");
			this.OnFinished();
		}

		private void OnSkip()
		{
			// A skip needs two presses: the first only sets firstClick, and the second stops the
			// director and clears the flag.
			if (!this.firstClick)
			{
				this.firstClick = true;
				return;
			}
			PlayableDirector playableDirector;
			base.Load<PlayableDirector>(out playableDirector, this.directorCache);
			playableDirector.Stop();
			this.firstClick = false;
		}

		public void OnFinished()
		{
			PoolableObject poolableObject;
			base.Load<PoolableObject>(out poolableObject, this.instanceCache);
			ObjectPool.ReturnToPool(poolableObject);
			GameSpeedManager.Unlock(typeof(ToggleCinemachineCutsceneCameraNode));
			Camera cam = MonoSingleton<RTSCamera>.Instance.cam;
			cam.gameObject.SetActive(true);
			VegetationSystem.AssignCamera(cam);
			MonoSingleton<DayTimeController>.Instance.SetCamera(cam);
			Base.Events.Generic.UI.OnToggleSimple.Invoke(true);
			Base.Events.Generic.Cinematics.OnCinematicEnded.Invoke((VideoPlayer)null);
			NodeThread.Current.UnsubscribeFromEvent(Events.Player.Input.OnSkipCinematic, this);
			(PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).InputsDisabled = this.wasInputDisabled;
		}

		public override void Dispose()
		{
			// With no current thread, disposal is skipped entirely, including the pool return.
			if (NodeThread.Current == null)
			{
				return;
			}
			PoolableObject poolableObject;
			base.Load<PoolableObject>(out poolableObject, this.instanceCache);
			// ReferenceEquals tests for a true null, not for Unity's destroyed-object state.
			if (!ReferenceEquals(poolableObject, null))
			{
				ObjectPool.ReturnToPool(poolableObject);
			}
			NodeThread.Current.UnsubscribeFromEvent(Events.Player.Input.OnSkipCinematic, this);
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
				list.Add(new KeyValuePair<string, Type>("cutsceneName", typeof(string)));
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

		private static bool EditorOnly
		{
			get
			{
				return true;
			}
		}

		private bool wasInputDisabled;

		/// <summary>
		/// Set by the first skip press and cleared once the director is stopped.
		/// </summary>
		private bool firstClick;

		private readonly string instanceCache;

		private readonly string directorCache;

		private readonly string cameraCache;

		private const int MaxHeight = 300;
	}
}
