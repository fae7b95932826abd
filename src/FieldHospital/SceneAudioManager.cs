/*
 * Scene-wide audio singleton with four jobs. It plays named 2D emitters found under it, schedules
 * zone music from FMODMusicTrigger objects, and lets a priority track silence zone music until
 * that track is stopped. It also drives FMOD parameters from player metadata. Zone requests wait
 * in a pending slot until Update sees the delay expired and the current track past its minimum run
 * time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Base;
using FMOD;
using FMODUnity;
using PARAMETER_ID = FMOD.Studio.PARAMETER_ID;
using PARAMETER_DESCRIPTION = FMOD.Studio.PARAMETER_DESCRIPTION;

namespace FieldHospital
{
	public class SceneAudioManager : MonoSingleton<SceneAudioManager>
	{
		/// <summary>
		/// The first field is how many seconds the current zone track must run before a pending one
		/// can replace it. The second is the wait before a pending track starts, except for the
		/// first request, which waits 0.5 seconds.
		/// </summary>
		[SerializeField] private float musicMinimalDuration;
		[SerializeField] private float musicTriggerDelay;

		/// <summary>
		/// Maps one player metadata key to an FMOD global parameter. The parameter takes the
		/// passable value nearest the metadata value, but only when that distance is below
		/// passTreshold.
		/// </summary>
		[Serializable]
		private struct MusicMetaParamConfig
		{
			public string metaParam;
			public string fmodParam;
			public int passTreshold;
			public int[] passableValues;
		}

		[SerializeField] MusicMetaParamConfig[] musicParams;

		// FMOD refs
		[SerializeField] GameObject rainEmittersParent;

		/// <summary>
		/// Emitters under this object, keyed by GameObject name. With duplicate names, the last one
		/// found wins.
		/// </summary>
		private Dictionary<string, StudioEventEmitter> emitters;

		private FMODMusicTrigger _lastMusicTrigger;
		private FMODMusicTrigger _pendingMusic;
		private float _pendingMusicTimer;
		private float _lastMusicDuration;

		private StudioEventEmitter _priorityMusic;
		private MusicMetaParamController[] controllers;		

		public override void Awake()
		{
			base.Awake();

			var allEmitters = GetComponentsInChildren<StudioEventEmitter>(true);
			emitters = new Dictionary<string, StudioEventEmitter>(allEmitters.Length);
			foreach(var item in allEmitters)
			{
				emitters[item.name] = item;
			}

			// Initializing the triggers here caches their emitters and lets default music request
			// itself during Awake. Only active children are searched.
			var allMusic = GetComponentsInChildren<FMODMusicTrigger>();
			foreach(var item in allMusic)
			{
				item.Initialize();
			}

			if(rainEmittersParent)
			{
				rainEmittersParent.SetActive(false);
			}

			Base.Events.Generic.Sounds.OnPlay2DSound += Play2DSound;
			Base.Events.Generic.Sounds.OnStop2DSound += Stop2DSound;
		}

		private bool _firstMusicPlayed;

		private void Update()
		{
			if(_lastMusicTrigger != null)
			{
				_lastMusicDuration += Time.deltaTime;
			}

			if(_pendingMusic != null)
			{
				_pendingMusicTimer -= Time.deltaTime;
				// Both conditions must hold. With a delay of 2 and a minimal duration of 10, a
				// request made 3 seconds into a track starts about 7 seconds later.
				if(_pendingMusicTimer <= 0 && _lastMusicDuration >= musicMinimalDuration)
				{
					TriggerMusicInner();
				}
			}

			// Controllers are built on the first frame that has at least one player, then updated
			// every frame.
			TryInitialzeControllers();
			if(controllers == null)
			{
				return;
			}

			for(int i = 0; i < controllers.Length; ++i)
			{
				controllers[i].Update();
			}
		}

		public static void TriggerMusic(FMODMusicTrigger trigger)
		{
			if(Instance == null)
			{
				return;
			}

			// A repeated request for the pending track keeps its running countdown.
			if(Instance._pendingMusic == trigger)
			{
				return;
			}

			// Returning to the zone whose track is current cancels any pending switch, so briefly
			// stepping into another zone and back keeps the music.
			if(Instance._lastMusicTrigger == trigger)
			{
				Instance._pendingMusic = null;
				return;
			}			

			Instance._pendingMusic = trigger;
			Instance._pendingMusicTimer = Instance._firstMusicPlayed ? Instance.musicTriggerDelay : 0.5f;
			Instance._firstMusicPlayed = true;

			// With no track yet, the request plays at once instead of waiting for the timer.
			if(Instance._lastMusicTrigger == null)
			{
				Instance.TriggerMusicInner();
			}
		}

		public static void PlayPriorityMusic(string name)
		{
			if(Instance == null)
			{
				return;
			}

			var emitter = Instance.FindEmitter(name);
			if(emitter == null)
			{
				return;
			}

			if(Instance._priorityMusic == emitter)
			{
				return;
			}

			if(Instance._priorityMusic != null)
			{
				Instance._priorityMusic.Stop();
			}

			// Zone music is stopped but _lastMusicTrigger is kept, so StopPriorityMusic can resume
			// it.
			if(Instance._lastMusicTrigger != null && Instance._lastMusicTrigger.Emitter.IsPlaying())
			{
				Instance._lastMusicTrigger.Emitter.Stop();
			}

			emitter.Play();
			Instance._priorityMusic = emitter;
		}

		public static void StopPriorityMusic(string name)
		{
			if(Instance == null)
			{
				return;
			}

			var emitter = Instance.FindEmitter(name);
			if(emitter == null)
			{
				return;
			}

			// Only the priority track that is currently playing can be stopped by name; any other
			// name is ignored.
			if(Instance._priorityMusic == null || Instance._priorityMusic != emitter)
			{
				return;
			}

			Instance._priorityMusic.Stop();
			Instance._priorityMusic = null;

			if(Instance._lastMusicTrigger != null)
			{
				Instance._lastMusicTrigger.Emitter.Play();
			}
		}

		private void TriggerMusicInner()
		{
			if(_lastMusicTrigger != null && _lastMusicTrigger.Emitter.IsPlaying())
			{
				_lastMusicTrigger.Emitter.Stop();
			}

			// While a priority track is active the new zone track is not played, yet it is still
			// recorded so StopPriorityMusic will start it.
			if(_priorityMusic == null)
			{
				_pendingMusic.Emitter.Play();
			}

			_lastMusicTrigger = _pendingMusic;
			_lastMusicDuration = 0;
			_pendingMusic = null;
		}

		private void TryInitialzeControllers()
		{
			if(controllers != null)
			{
				return;
			}

			// MusicMetaParamController reads player 0 in its constructor, so creation waits until
			// a player exists.
			if(PlayersManager.PlayersCount == 0)
			{
				return;
			}

			controllers = new MusicMetaParamController[musicParams.Length];
			for(int i = 0; i < musicParams.Length; ++i)
			{
				controllers[i] = new MusicMetaParamController(musicParams[i]);
			}
		}

		public static void Play2DSound(string name)
		{
			if(Instance == null)
			{
				return;
			}

			var emitter = Instance.FindEmitter(name);
			if(emitter == null)
			{
				return;
			}

			emitter.Play();
		}

		public static void Stop2DSound(string name)
		{
			if(Instance == null)
			{
				return;
			}

			var emitter = Instance.FindEmitter(name);
			if(emitter == null)
			{
				return;
			}

			emitter.Stop();
		}

		private StudioEventEmitter FindEmitter(string name)
		{
			emitters.TryGetValue(name, out var emitter);
			return emitter;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			Base.Events.Generic.Sounds.OnPlay2DSound -= Play2DSound;
			Base.Events.Generic.Sounds.OnStop2DSound -= Stop2DSound;

			if(_lastMusicTrigger != null && _lastMusicTrigger.Emitter.IsPlaying())
			{
				_lastMusicTrigger.Emitter.Stop();
			}

			if(_priorityMusic != null)
			{
				_priorityMusic.Stop();
			}
		}

		public void SetRainIntensity(string parameterName, float intensity)
		{
			if(rainEmittersParent)
			{
				// Rain objects are active only for intensities above zero. The value itself goes
				// to the named FMOD global parameter.
				rainEmittersParent.SetActive(intensity > 0);
			}

			RuntimeManager.StudioSystem.setParameterByName(parameterName, intensity);
		}

		/// <summary>
		/// Watches one metadata key of player 0 and keeps one FMOD global parameter set to the
		/// configured value nearest it.
		/// </summary>
		private class MusicMetaParamController
		{
			private PlayerAgent _player;
			private string _metaParam;
			private PARAMETER_ID _param;

			private int[] values;
			private int _treshold;

			private int _metaValue;
			private int _currentID;

			public MusicMetaParamController(MusicMetaParamConfig config)
			{
				_metaParam = config.metaParam;
				_treshold = config.passTreshold;

				values = config.passableValues;
				RuntimeManager.StudioSystem.getParameterDescriptionByName(config.fmodParam, out PARAMETER_DESCRIPTION desc);
				_param = desc.id;

				_player = PlayersManager.GetPlayerAgent(0) as PlayerAgent;
				_metaValue = _player.Metadata[_metaParam];
				// -1 matches no index, so the first evaluation that passes the threshold always
				// sets the parameter.
				_currentID = -1;
				EvaluateClosest();
			}

			public void Update()
			{
				int newValue = _player.Metadata[_metaParam];
				if(newValue == _metaValue)
				{
					return;
				}

				_metaValue = newValue;
				EvaluateClosest();
			}

			private void EvaluateClosest()
			{
				// Finds the nearest passable value, keeping the earliest one on ties;
				// passableValues needs at least one entry. For example, with values {0, 50, 100}
				// and metadata 60, index 1 wins at distance 10.
				int bestID = 0;
				int minDist = Mathf.Abs(_metaValue - values[0]);

				for(int i = 1; i < values.Length; ++i)
				{
					int dist = Mathf.Abs(_metaValue - values[i]);
					if(dist < minDist)
					{
						bestID = i;
						minDist = dist;
					}
				}

				// If the nearest value is not within the threshold, the parameter keeps its
				// previous setting and is not reset.
				if(minDist < _treshold && bestID != _currentID)
				{
					SetValue(bestID);
				}
			}

			private void SetValue(int id)
			{
				_currentID = id;
				RuntimeManager.StudioSystem.setParameterByID(_param, values[id]);
			}
		}
	}
}
