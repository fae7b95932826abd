/*
 * Swaps a video clip for the variant that fits the current input device. The static lookup scans
 * the serialized packages in order and takes the first package that holds the given clip in any of
 * its three slots, then returns that package's PC, Xbox or PlayStation clip. With no instance or
 * no matching package, the clip comes back unchanged.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

using Base;
using UnityEngine.InputSystem.DualShock;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "CompendiumVideosLinker", menuName = "Singleton/CompendiumVideosLinker")]
    public class CompendiumVideosLinker : ScriptableSingleton<CompendiumVideosLinker> {
		[Serializable]
		private struct VideosPackage {
			public VideoClip pcVideo;

			public VideoClip xboxVideo;

			public VideoClip psVideo;


			public bool IsClipCompatible(VideoClip clip) {
				return clip == pcVideo || clip == xboxVideo || clip == psVideo;
			}

			public VideoClip FindBestFittingVariant() {
				if (PlayerAgentBase.GamepadInUse) {
					// Any gamepad that is not a DualShock gets the Xbox clip.
					if (UnityEngine.InputSystem.Gamepad.current is DualShockGamepad) {
						return psVideo;
					}
					return xboxVideo;
				}

				return pcVideo;
			}
		}


		[SerializeField] private VideosPackage[] videos;

		public static VideoClip FindBestFittingVariant(VideoClip clip) {
			if (Instance == null) {
				return clip;
			}

			foreach (VideosPackage package in Instance.videos) {
				if (package.IsClipCompatible(clip)) {
					return package.FindBestFittingVariant();
				}
			}

			return clip;
		}
	}
}
