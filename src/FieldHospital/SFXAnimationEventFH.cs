/*
 * Plays sounds from animation events. It plays a 2D sound by emitter name, or a random voice verse
 * when a dummy actor is assigned, and stops the last 2D sound when the component is disabled.
 * Play3D fires a one-shot FMOD event attached to this transform.
 */
namespace FieldHospital
{
	using Base;
	using FMOD.Studio;
	using FMODUnity;
	using UnityEngine;
	using UnityEngine.Events;

	public class SFXAnimationEventFH : SFXAnimationEvent
	{
		/// <summary>
		/// The last 2D emitter is remembered so OnDisable can stop it.
		/// </summary>
		private string emitterName;		// For 2D sounds only

		public DummyActor dummyActor;


		public override void Play(string emitter)
		{
			if (dummyActor != null)
			{
				VOSoundVerse.PlayVerse(dummyActor.voiceType, dummyActor.GetRandomVerse());
				return;
			}
			
			SceneAudioManager.Play2DSound(emitter);
			emitterName = emitter;
		}
		
		public void Play3D(string ev)
		{
			var em = RuntimeManager.CreateInstance(RuntimeManager.PathToGUID(ev));
			RuntimeManager.AttachInstanceToGameObject(em, transform);
			em.start();
			// Releasing right after start lets FMOD free the instance once playback ends.
			em.release();
		}

		private void OnDisable()
		{
			if (string.IsNullOrEmpty(emitterName))
			{
				return;
			}
			
			SceneAudioManager.Stop2DSound(emitterName);
			emitterName = "";
		}
	}
}
