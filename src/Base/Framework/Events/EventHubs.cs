/*
 * Static hubs of global events and delegates, grouped by subsystem: a publisher raises a field and
 * every subscribed listener is reached without either side holding a reference to the other. In
 * the code shown, SceneLoader raises the Scene load events, GameSpeedManager the Time events,
 * GameOptions OnOptionsChanged, AchievementManager OnAchievementUnlocked and PlayerAgent
 * OnControllerStateChange. The fields are static and writable, so the whole program shares them
 * and any code can replace a delegate.
 */
using System;
using Base.GenericEvents;
using UnityEngine;
using UnityEngine.Video;

namespace Base.Events
{
    // Members that callers also call like methods are plain delegates (never null); the others are Event objects.
    public static class Scene
    {
        /// <summary>
        /// SceneLoader.LoadScene raises this with the AsyncOperation's progress each frame, then
        /// with 1 once loading is done; LoadSceneSimple never raises it.
        /// </summary>
        public static Event<float> OnLoadProgress = new Event<float>();

        /// <summary>
        /// Raised after the load completes and after SceneLoader has cleared IsLoadingScene, so a
        /// listener can start another load from here.
        /// </summary>
        public static Event OnLoadPreFinish = new Event();

        public static Event OnPrePoolRequest = new Event();

        public static Event OnResetDueToUserChangeRequest = new Event();
    }

    public static class Sound
    {
        public static class VO
        {
            public static Event<string> OnVOEnded = new Event<string>();
        }
    }

    public static class Generic
    {
        public static Event OnLanguageChanged = new Event();

        /// <summary>
        /// Raised when PlayerAgent switches its input between gamepad and keyboard &amp; mouse;
        /// PlayerAgentBase.GamepadInUse already holds the new state when it fires.
        /// </summary>
        public static Event OnControllerStateChange = new Event();

        /// <summary>
        /// Carries the key of the option that GameOptions set; ResetDefaults raises it once for
        /// every registered key.
        /// </summary>
        public static Event<string> OnOptionsChanged = new Event<string>();

        public static Event<string> OnTempParamChange = new Event<string>();

        /// <summary>
        /// Carries the achievement name, and is raised only the first time that name is unlocked.
        /// </summary>
        public static Event<string> OnAchievementUnlocked = new Event<string>();

        public static class UI
        {
            public static Event<bool> OnToggle = new Event<bool>();

            public static Action<bool> OnToggleSimple = delegate { };

            public static Action<bool> OnToggleClock = delegate { };

            public static Event<bool> OnToggleBuildingView = new Event<bool>();

            public static Action<GameObject> OnFadeUIOn = delegate { };

            public static Action<GameObject> OnFadeUIOff = delegate { };
        }

        public static class ChoicePrompt
        {
            public static Event<ICommunicateChoiceCallback, bool, bool> OnOpen = new Event<ICommunicateChoiceCallback, bool, bool>();

            public static Event<ChoicePromptHolder.CommunicateChoiceInfo> OnAddChoice = new Event<ChoicePromptHolder.CommunicateChoiceInfo>();

            public static Action<string, ICommunicateChoiceCallback, int> OnOption = delegate { };

            public static Event ForceClose = new Event();
        }

        public static class ImagePrompt
        {
            public static Action<string, ImagePromptHolder.ImagePromptData> OnOpen = delegate { };

            public static Action<string> OnClose = delegate { };

            public static Action OnLettersShown = delegate { };

            public static Action OnPromptsStacked = delegate { };
        }

        public static class Info
        {
            public static Event<string, string, Sprite, VideoClip> OnQueue = new Event<string, string, Sprite, VideoClip>();

            public static Action OnClose = delegate { };
        }

        public static class Communicate
        {
            public static Action<ICommunicateCallback> OnIssue = delegate { };

            public static Event<string, ICommunicateCallback> OnFinish = new Event<string, ICommunicateCallback>();
        }

        public static class Camera
        {
            public static Event<int> OnCameraBoundsChange = new Event<int>();

            public static Event<string> OnCameraCustomStateChange = new Event<string>();
        }

        public static class Cinematics
        {
            public static Event<VideoPlayer> OnCinematicStarted = new Event<VideoPlayer>();

            public static Event<VideoPlayer> OnCinematicEnded = new Event<VideoPlayer>();
        }

        public static class Subtitles
        {
            public static Event<SubtitlesResource> OnPrepareSubtitles = new Event<SubtitlesResource>();

            public static Event OnStartDisplayingSubtitles = new Event();

            public static Event OnStopDisplayingSubtitles = new Event();
        }

        public static class Sounds
        {
            public static Event<string> OnPlay2DSound = new Event<string>();

            public static Event<string> OnStop2DSound = new Event<string>();
        }

        public static class Visual
        {
            public static Event<Vector3, float> OnDesaturateViewOn = new Event<Vector3, float>();

            public static Event OnDesaturateViewOff = new Event();

            public static Event<bool> OnTogglePP = new Event<bool>();
        }

        public static class Overlay
        {
            public static Event<bool, float> OnToggle = new Event<bool, float>();
        }

        public static class SaveState
        {
            public static Event OnSave = new Event();

            public static Event OnLoad = new Event();

            public static Event OnChapterSave = new Event();

            public static Event OnChapterLoad = new Event();

            public static Event OnChapterLoadFailed = new Event();
        }

        public static class Time
        {
            /// <summary>
            /// GameSpeedManager.Pause raises this only when the mask goes from empty to non-empty;
            /// the bool is the caller's showPause.
            /// </summary>
            public static Event<bool> OnPause = new Event<bool>();

            /// <summary>
            /// GameSpeedManager raises this with false when the last pause marker is cleared,
            /// whether by Unpause or by UnpauseTotal.
            /// </summary>
            public static Event<bool> OnUnpause = new Event<bool>();

            /// <summary>
            /// Raised on every Pause call, on Unpause only when the given marker was set, and on
            /// every UnpauseTotal, even when the mask did not change.
            /// </summary>
            public static Event OnPauseMaskChanged = new Event();

            /// <summary>
            /// Raised by GameSpeedManager.Apply only when Time.timeScale really ends up different,
            /// so setting the same preset or adding a second pause marker stays silent.
            /// </summary>
            public static Event OnScaleChange = new Event();
        }
    }
}
