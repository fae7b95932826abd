// Stand-in for FMODUnity (FMOD for Unity integration): no sound; one-shots and emitters create event instances that hold their playing state and parameters.
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        public bool IsNull => string.IsNullOrEmpty(Path) && Guid.Data1 == 0 && Guid.Data2 == 0 && Guid.Data3 == 0 && Guid.Data4 == 0;
    }

    public static class RuntimeManager
    {
        private static readonly Dictionary<FMOD.GUID, string> paths = new Dictionary<FMOD.GUID, string>();

        /// <summary>
        /// This gives a new default struct on every call, unlike FMOD for Unity, which returns the
        /// live studio system; all parameter state here is static, so every copy sees the same
        /// values.
        /// </summary>
        public static FMOD.Studio.System StudioSystem => default(FMOD.Studio.System);

        // No banks are loaded: an event's id is derived from its path, so the same path always gives the same id.
        public static FMOD.GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return default(FMOD.GUID);
            }
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(path));
            FMOD.GUID guid = new FMOD.GUID
            {
                Data1 = System.BitConverter.ToInt32(hash, 0),
                Data2 = System.BitConverter.ToInt32(hash, 4),
                Data3 = System.BitConverter.ToInt32(hash, 8),
                Data4 = System.BitConverter.ToInt32(hash, 12)
            };
            paths[guid] = path;
            return guid;
        }

        internal static string GUIDToPath(FMOD.GUID guid)
        {
            return paths.TryGetValue(guid, out string path) ? path : null;
        }

        public static EventInstance CreateInstance(FMOD.GUID guid)
        {
            return EventInstance.Create(guid);
        }

        public static void PlayOneShot(string path, Vector3 position = default(Vector3))
        {
            EventInstance instance = CreateInstance(PathToGUID(path));
            instance.SetPosition(position);
            instance.start();
            instance.release();
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform)
        {
            // The position is copied once; FMOD for Unity keeps the instance following the
            // transform as it moves.
            instance.SetPosition(transform.position);
        }
    }

    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        /// <summary>
        /// Only stored; FMOD for Unity loads the event's sample data ahead of play when this is
        /// set.
        /// </summary>
        public bool Preload;

        [System.NonSerialized]
        private EventInstance instance;
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        public EventInstance EventInstance => instance;

        public string Event
        {
            get => EventReference.Path ?? RuntimeManager.GUIDToPath(EventReference.Guid);
            set => EventReference = new EventReference { Path = value, Guid = RuntimeManager.PathToGUID(value) };
        }

        private FMOD.GUID EventGuid => string.IsNullOrEmpty(EventReference.Path) ? EventReference.Guid : RuntimeManager.PathToGUID(EventReference.Path);

        public void Play()
        {
            if (EventReference.IsNull)
            {
                return;
            }
            FMOD.GUID guid = EventGuid;
            if (instance.isValid() && !instance.EventGuid.Equals(guid))
            {
                instance.stop(STOP_MODE.IMMEDIATE);
                instance.release();
            }
            if (!instance.isValid())
            {
                instance = RuntimeManager.CreateInstance(guid);
                foreach (KeyValuePair<string, float> parameter in parameters)
                {
                    instance.setParameterByName(parameter.Key, parameter.Value);
                }
            }
            instance.SetPosition(transform.position);
            instance.start();
        }

        public void Stop()
        {
            if (instance.isValid())
            {
                instance.stop(STOP_MODE.ALLOWFADEOUT);
                instance.release();
            }
            instance = default(EventInstance);
        }

        public bool IsPlaying()
        {
            instance.getPlaybackState(out PLAYBACK_STATE state);
            return instance.isValid() && state != PLAYBACK_STATE.STOPPED;
        }

        public void Pause()
        {
            instance.setPaused(true);
        }

        public void Unpause()
        {
            instance.setPaused(false);
        }

        public void SetParameter(string name, float value, bool ignoreseekspeed = false)
        {
            parameters[name] = value;
            if (instance.isValid())
            {
                instance.setParameterByName(name, value, ignoreseekspeed);
            }
        }

        public void SetParameter(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            SetParameter(FMOD.Studio.System.NameOf(id), value, ignoreseekspeed);
        }

        private void OnDestroy()
        {
            Stop();
        }
    }
}
