/*
 * Picks one of three admission-tent dialogue event paths by voice type and plays the verse through
 * the shared voice-over singleton. Any other voice type passes a null path.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
	class VOSoundVerse : VOSoundBase<VOSoundVerse>
	{
		public static void PlayVerse(int voiceType, string verse)
		{
			string soundName = voiceType switch
			{
				0 => "event:/Dialogues/AdmissionTent/AdmissionTentSetA",
				1 => "event:/Dialogues/AdmissionTent/AdmissionTentSetB",
				2 => "event:/Dialogues/AdmissionTent/AdmissionTentSetC",
				_ => null,
			};

			Instance.PlayDialogue(verse, soundName);
		}
	}
}
