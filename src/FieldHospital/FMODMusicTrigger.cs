/*
 * Music zone that hands itself to SceneAudioManager when a collider enters its trigger. Initialize
 * must run first to cache the emitter, and a default-music trigger requests itself straight away.
 */
using UnityEngine;
using UnityEngine.Serialization;
using FMODUnity;

namespace FieldHospital
{
	[RequireComponent(typeof(StudioEventEmitter))]
	public class FMODMusicTrigger : MonoBehaviour
	{
		[SerializeField] private bool isDefaultMusic;

		private StudioEventEmitter _emitter;

		public StudioEventEmitter Emitter => _emitter;

		public void Initialize()
		{
			_emitter = GetComponent<StudioEventEmitter>();

			if(isDefaultMusic)
			{
				SceneAudioManager.TriggerMusic(this);
			}
		}

		private void OnTriggerEnter(Collider other)
		{
			SceneAudioManager.TriggerMusic(this);
		}
	}
}
