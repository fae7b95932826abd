/*
 * Plays all listed FMOD emitters when a collider enters this trigger and stops them when one
 * leaves. A flag makes destruction stop them only if they were left playing.
 */
using UnityEngine;
using FMODUnity;

namespace FieldHospital
{
	public class FMODAudioVolumeTrigger : MonoBehaviour
	{
		[SerializeField] private StudioEventEmitter[] _emitters;

		// to track if OnDestroy should execute
		private bool _wasTriggered;

		private void OnTriggerEnter(Collider other)
		{
			_wasTriggered = true;
			foreach(var emitter in _emitters)
			{
				emitter.Play();
			}
		}

		private void OnTriggerExit(Collider other)
		{
			_wasTriggered = false;
			foreach(var emitter in _emitters)
			{
				emitter.Stop();
			}
		}

		private void OnDestroy()
		{
			if(!_wasTriggered)
			{
				return;
			}
			
			foreach(var emitter in _emitters)
			{
				emitter.Stop();
			}
		}
	}
}
