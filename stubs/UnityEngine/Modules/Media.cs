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
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private VideoClip m_Clip;
        private bool m_Preparing;
        private bool m_Playing;

        public event ErrorEventHandler errorReceived;

        public VideoRenderMode renderMode { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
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
                Reset();
            }
        }

        public double length => m_Clip != null ? m_Clip.length : 0.0;

        private bool HasSource => m_Clip != null;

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
                errorReceived?.Invoke(this, "No video clip to play.");
                return;
            }
            if (!isPrepared)
            {
                m_Preparing = true;
            }
            m_Playing = true;
            isPaused = false;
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

        // Preparing takes a frame; a playing clip ends once its length has run.
        private void Update()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                // Preparation completes here without raising any event, unlike Unity, where the
                // VideoPlayer's prepareCompleted event fires once preparation finishes.
                isPrepared = true;
                return;
            }
            if (!m_Playing || isPaused || !isPrepared)
            {
                return;
            }
            time += Time.unscaledDeltaTime;
            if (time >= length)
            {
                time = length;
                m_Playing = false;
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

    public class PlayableDirector : Behaviour
    {
        public PlayState state { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public double time { get; set; }

        // Unity reads it from the timeline asset; here it is set by whoever builds the director.
        public double duration { get; set; }

        public void Play()
        {
            state = PlayState.Playing;
        }

        public void Stop()
        {
            state = PlayState.Paused;
            time = 0.0;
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
            if (time >= duration)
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
        public bool isPlaying { get; private set; }

        // No particles are simulated: a playing effect has particles alive, a stopped one has none left (they die at once).
        public int aliveParticleCount => isPlaying ? 1 : 0;

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
