// Stand-in for UnityEngine.Video, UnityEngine.Playables and UnityEngine.VFX (Unity video, timeline and visual-effect modules): no decoder, so playback is a clock run by the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3,
        APIOnly = 4
    }

    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public sealed class VideoClip : Object
    {
        public VideoClip()
        {
        }

        // A clip stands for its length and frame size only.
        public VideoClip(double length, uint width, uint height)
        {
            this.length = length;
            this.width = width;
            this.height = height;
        }

        public double length { get; set; }
        public uint width { get; set; } = 1920;
        public uint height { get; set; } = 1080;
        public double frameRate { get; set; } = 30.0;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        public string originalPath { get; set; } = string.Empty;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private VideoClip m_Clip;
        private string m_Url = string.Empty;
        private bool m_Preparing;
        private bool m_Playing;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public Camera targetCamera { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;
        public double time { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPlaying => m_Playing && !isPaused;

        public VideoClip clip
        {
            get => m_Clip;
            set
            {
                if (m_Clip == value)
                {
                    return;
                }
                m_Clip = value;
                source = VideoSource.VideoClip;
                Reset();
            }
        }

        public string url
        {
            get => m_Url;
            set
            {
                m_Url = value ?? string.Empty;
                source = VideoSource.Url;
                Reset();
            }
        }

        public double length => source == VideoSource.VideoClip && m_Clip != null ? m_Clip.length : 0.0;
        public long frame => (long)(time * (m_Clip != null ? m_Clip.frameRate : 30.0));

        private bool HasSource => source == VideoSource.VideoClip ? m_Clip != null : !string.IsNullOrEmpty(m_Url);

        private void Reset()
        {
            m_Playing = false;
            isPaused = false;
            isPrepared = false;
            m_Preparing = false;
            time = 0.0;
        }

        public void Prepare()
        {
            if (!isPrepared && HasSource)
            {
                m_Preparing = true;
            }
        }

        public void Play()
        {
            if (!HasSource)
            {
                errorReceived?.Invoke(this, "No video clip or url to play.");
                return;
            }
            if (!isPrepared)
            {
                m_Preparing = true;
            }
            bool resumed = m_Playing && isPaused;
            m_Playing = true;
            isPaused = false;
            if (!resumed && isPrepared)
            {
                started?.Invoke(this);
            }
        }

        public void Pause()
        {
            if (m_Playing)
            {
                isPaused = true;
            }
            else
            {
                Prepare();
            }
        }

        public void Stop()
        {
            Reset();
        }

        private void OnEnable()
        {
            if (playOnAwake && HasSource)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            Reset();
        }

        // Preparing takes a frame; a playing clip ends (or loops) once its length has run.
        private void Update()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (m_Playing)
                {
                    started?.Invoke(this);
                }
                return;
            }
            if (!m_Playing || isPaused || !isPrepared)
            {
                return;
            }
            time += Time.unscaledDeltaTime * playbackSpeed;
            if (time >= length)
            {
                if (isLooping)
                {
                    time = length > 0.0 ? time % length : 0.0;
                }
                else
                {
                    time = length;
                    m_Playing = false;
                }
                loopPointReached?.Invoke(this);
            }
        }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }

    public enum DirectorWrapMode
    {
        Hold = 0,
        Loop = 1,
        None = 2
    }

    public class PlayableDirector : Behaviour
    {
        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        public PlayState state { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public double time { get; set; }

        // Unity reads it from the timeline asset; here it is set by whoever builds the director.
        public double duration { get; set; }

        public void Play()
        {
            state = PlayState.Playing;
            played?.Invoke(this);
        }

        public void Pause()
        {
            state = PlayState.Paused;
            paused?.Invoke(this);
        }

        public void Resume()
        {
            state = PlayState.Playing;
        }

        public void Stop()
        {
            bool wasPlaying = state == PlayState.Playing;
            state = PlayState.Paused;
            time = 0.0;
            if (wasPlaying)
            {
                stopped?.Invoke(this);
            }
        }

        private void OnEnable()
        {
            if (playOnAwake)
            {
                Play();
            }
        }

        private void Update()
        {
            if (state != PlayState.Playing)
            {
                return;
            }
            time += Time.deltaTime;
            if (time < duration)
            {
                return;
            }
            if (extrapolationMode == DirectorWrapMode.Loop && duration > 0.0)
            {
                time %= duration;
            }
            else if (extrapolationMode == DirectorWrapMode.Hold)
            {
                time = duration;
            }
            else
            {
                Stop();
            }
        }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool pause { get; set; }
        public float playRate { get; set; } = 1f;
        public int aliveParticleCount { get; private set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void Reinit()
        {
            aliveParticleCount = 0;
        }

        public void SetFloat(string name, float f) => values[Shader.PropertyToID(name)] = f;
        public void SetFloat(int nameID, float f) => values[nameID] = f;
        public void SetInt(string name, int i) => values[Shader.PropertyToID(name)] = i;
        public void SetBool(string name, bool b) => values[Shader.PropertyToID(name)] = b;
        public void SetVector3(string name, Vector3 v) => values[Shader.PropertyToID(name)] = v;
        public void SetVector4(string name, Vector4 v) => values[Shader.PropertyToID(name)] = v;
        public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public bool HasFloat(string name) => values.ContainsKey(Shader.PropertyToID(name));
    }
}
