/*
 * Gives the stamp and file animations one component to call. Its methods forward to the assigned
 * HUDGoverningActions and HUDGoverningFile, or play a 2D sound by event id.
 */
using UnityEngine;
using UnityEngine.UI;
using Base;

namespace FieldHospital
{
	public class HUDGoverningAnimationHelper : MonoBehaviour
	{
		[SerializeField]
		private HUDGoverningActions actions;

		[SerializeField]
		private HUDGoverningFile file;

		void Awake()
		{
		}

		public void StampOperate()
		{
			actions.TriggerStampOperation();
		}

		public void StampDeny()
		{
			actions.TriggerStampDeny();
		}

		public void StampAmputate()
		{
			actions.TriggerStampAmputate();
		}

		public void OpenFile()
		{
			file.ToggleVisuals(true);
		}

		public void CloseFile()
		{
			file.ToggleVisuals(false);
		}

		public void PlaySFX(string eventID)
		{
			SceneAudioManager.Play2DSound(eventID);
		}
	}
}
