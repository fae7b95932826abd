using System;
using System.Collections.Generic;
using Base;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.AI;

namespace FieldHospital
{
    // Extra cost of walking over each kind of ground, per nav mesh area.
    [Serializable]
    public struct AreaCost
    {
        public float Grass;
        public float Dirt;
        public float DirtHard;
        public float DirtRoad;
        public float Field;
    }

    // Navigation settings shared by all agents; SamplePosition snaps a point onto the nav mesh.
    public class NavigationConfig : ScriptableObject
    {
        private static NavigationConfig _current;

        [SerializeField] private float defaultSampleDistance = 2f;

        public static NavigationConfig Current
        {
            get
            {
                // Loaded once and cached. Without a NavigationConfig asset in Resources, a default
                // instance with a 2-unit sample distance is created.
                if (_current == null)
                {
                    _current = Resources.Load<NavigationConfig>("NavigationConfig");
                    if (_current == null)
                    {
                        _current = CreateInstance<NavigationConfig>();
                    }
                }
                return _current;
            }
        }

        public bool SamplePosition(ref Vector3 position, int areaMask, float maxDistance = -1f)
        {
            NavMeshHit hit;
            // A maxDistance of zero or less, including the default of -1, falls back to
            // defaultSampleDistance.
            if (!NavMesh.SamplePosition(position, out hit, maxDistance > 0f ? maxDistance : defaultSampleDistance, areaMask))
            {
                return false;
            }
            // Position is only changed on a hit. On a miss, it keeps the caller's value.
            position = hit.position;
            return true;
        }
    }

    // Keys of the game's data used by code.
    public static class GameAssetData
    {
        public static class DataBuildingState
        {
            public const string cadaver = "cadaver";
        }

        public static class DataBuildingType
        {
            public const string cemetery = "cemetery";
            public const string staff_lodging = "staff_lodging";
        }
    }

    // Props an actor holds during animations, hidden together when the actor is culled or dies.
    public class AnimationObjectToggler : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty array, so DisableAll does nothing when unassigned. Null entries are
        /// skipped.
        /// </summary>
        [SerializeField] private GameObject[] objects = new GameObject[0];

        public void DisableAll()
        {
            foreach (GameObject prop in objects)
            {
                if (prop != null)
                {
                    prop.SetActive(false);
                }
            }
        }
    }

    // Moves a transform to the position set for the screen aspect closest to the current one.
    [Serializable]
    public class PerAspectTransformContainer
    {
        [SerializeField] private Transform target;
        [SerializeField] private Vector3 position1609;
        [SerializeField] private Vector3 position1610;
        [SerializeField] private Vector3 position2109;

        public void UpdatePosition()
        {
            if (target == null)
            {
                return;
            }
            // Aspects not listed here leave the transform where it is.
            switch (CanvasUtility.GetClosestScreenAspect())
            {
                case CanvasUtility.ScreenAspect.SixteenToNine:
                    target.localPosition = position1609;
                    break;
                case CanvasUtility.ScreenAspect.SixteenToTen:
                    target.localPosition = position1610;
                    break;
                case CanvasUtility.ScreenAspect.TwentyOneToNine:
                    target.localPosition = position2109;
                    break;
            }
        }
    }

    // Receives "Play" animation events and plays the named sound.
    public class SFXAnimationEvent : MonoBehaviour
    {
        public virtual void Play(string sound)
        {
            RuntimeManager.PlayOneShot(sound);
        }
    }

    // A singleton that voices dialogue lines: one line at a time, each verse played on the given FMOD event.
    public abstract class VOSoundBase<T> : MonoSingleton<T> where T : VOSoundBase<T>
    {
        private EventInstance _current;

        public string CurrentVerse { get; private set; }

        public static void StopDialogue()
        {
            // Instance is only reached when Exists is true.
            if (Exists)
            {
                Instance.StopCurrent();
            }
        }

        public void PlayDialogue(string verse, string eventPath)
        {
            // An empty verse or event path is ignored, and the current line keeps playing.
            if (string.IsNullOrEmpty(verse) || string.IsNullOrEmpty(eventPath))
            {
                return;
            }
            // Stopped before the new instance is created, so at most one line is held at a time.
            StopCurrent();
            CurrentVerse = verse;
            _current = RuntimeManager.CreateInstance(RuntimeManager.PathToGUID(eventPath));
            RuntimeManager.AttachInstanceToGameObject(_current, transform);
            _current.start();
        }

        private void StopCurrent()
        {
            if (_current.isValid())
            {
                // The fade-out is allowed, and release frees the instance once it has stopped.
                _current.stop(STOP_MODE.ALLOWFADEOUT);
                _current.release();
            }
            CurrentVerse = null;
        }
    }

    public class VOSoundManager : VOSoundBase<VOSoundManager>
    {
    }

    public static class DistanceExtensions
    {
        // True when self is closer to the point than other (or other is missing).
        public static bool IsCloserTo<T>(this T self, Vector3 point, T other) where T : Component
        {
            if (other == null)
            {
                return true;
            }
            // Squared distances give the same ordering without square roots. A tie returns false.
            return (self.transform.position - point).sqrMagnitude < (other.transform.position - point).sqrMagnitude;
        }
    }
}
