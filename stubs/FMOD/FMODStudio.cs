// Stand-in for FMOD and FMOD.Studio (FMOD Studio low-level API): no sound; event instances and the studio system hold their playing state and parameter values.
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE,
        ERR_EVENT_NOTFOUND
    }

    public struct GUID
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public enum PLAYBACK_STATE
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING
    }

    public struct PARAMETER_ID
    {
        public uint data1;
        public uint data2;
    }

    public struct PARAMETER_DESCRIPTION
    {
        public string name;
        public PARAMETER_ID id;
    }

    // A handle on one playing (or stopped) event; copies share the same state, as FMOD handles do.
    public struct EventInstance
    {
        private sealed class State
        {
            public GUID eventGuid;
            public PLAYBACK_STATE playbackState = PLAYBACK_STATE.STOPPED;
            public bool paused;
            public bool released;
            public UnityEngine.Vector3 position;
            public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        }

        private State state;

        internal static EventInstance Create(GUID guid)
        {
            return new EventInstance { state = new State { eventGuid = guid } };
        }

        internal GUID EventGuid => state != null ? state.eventGuid : default(GUID);

        public bool isValid() => state != null && !state.released;

        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            // The state becomes PLAYING at once; FMOD would first report STARTING while the event
            // loads.
            state.playbackState = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            // The mode is ignored and the state goes straight to STOPPED, while FMOD with
            // ALLOWFADEOUT reports STOPPING until the fade ends.
            state.playbackState = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }

        // The handle goes away; an event still playing is left to finish on its own.
        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            // After release isValid is false at once, while an FMOD handle stays valid until the
            // released event stops.
            state.released = true;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE playbackState)
        {
            playbackState = isValid() ? state.playbackState : PLAYBACK_STATE.STOPPED;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPaused(bool paused)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.paused = paused;
            return RESULT.OK;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            // A name never set here fails with ERR_INVALID_HANDLE; FMOD would give the parameter's
            // default value, or ERR_EVENT_NOTFOUND for an unknown name.
            return isValid() && state.parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        internal void SetPosition(UnityEngine.Vector3 position)
        {
            if (isValid()) state.position = position;
        }
    }

    // The studio system: global parameters by name, each with an id handed out on first lookup (no banks are loaded, so any name is known).
    public struct System
    {
        private static readonly Dictionary<string, PARAMETER_ID> ids = new Dictionary<string, PARAMETER_ID>();
        private static readonly Dictionary<PARAMETER_ID, string> names = new Dictionary<PARAMETER_ID, string>();
        private static readonly Dictionary<string, float> values = new Dictionary<string, float>();

        internal static PARAMETER_ID IdOf(string name)
        {
            if (!ids.TryGetValue(name, out PARAMETER_ID id))
            {
                id = new PARAMETER_ID { data1 = (uint)ids.Count + 1, data2 = (uint)name.GetHashCode() };
                ids[name] = id;
                names[id] = name;
            }
            return id;
        }

        internal static string NameOf(PARAMETER_ID id)
        {
            return names.TryGetValue(id, out string name) ? name : id.data1 + ":" + id.data2;
        }

        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION { name = name, id = IdOf(name) };
            return RESULT.OK;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            IdOf(name);
            values[name] = value;
            return RESULT.OK;
        }

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            if (!names.TryGetValue(id, out string name))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            values[name] = value;
            return RESULT.OK;
        }
    }
}
