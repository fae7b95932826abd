/*
 * Keeps one global time scale from three pieces of shared static state: a bit mask of pause
 * reasons, the chosen preset and a table of lockers. Every mutator changes its piece and then
 * calls Apply, which recomputes Time.timeScale from scratch and reports changes through
 * Events.Generic.Time. Pause markers are independent bits, so time resumes only after every reason
 * that paused it has been cleared, or after UnpauseTotal wipes them all together with the locks.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using UnityEngine;

namespace Base
{
    /// <summary>
    /// Sets Time.timeScale: 0 while any pause marker is set, else the speed of a forcing block, else of the chosen preset.
    /// </summary>
    public static class GameSpeedManager
    {
        [Flags]
        public enum PauseType
        {
            /// <summary>
            /// Each value is a distinct bit, so PauseMask can hold several pause reasons at once;
            /// several values can also be OR'd into one PauseType argument.
            /// </summary>
            MANUAL = 1 << 0,
            UI = 1 << 1,
            CommonUI = 1 << 2,
            DecisionView = 1 << 3,
            DialogueUI = 1 << 4,
            GameEvent = 1 << 5,
            GameStart = 1 << 6,
            Cinematic = 1 << 7,
            HardCinematic = 1 << 8,
            IMPORTANT = 1 << 9,
            Menu = 1 << 10,
            Selection = 1 << 11,
            SpeedControl = 1 << 12,
            Tutorial = 1 << 13,
            UIStartTask = 1 << 14,
            nestedMenus = 1 << 15,
            APPLICATION_UNFOCUS = 1 << 16
        }

        public enum Preset
        {
            /// <summary>
            /// Speeds maps Preset.Pause to 0, so a forcing block with this preset stops time
            /// without setting any pause marker or raising the pause events.
            /// </summary>
            Pause = -1,
            NORMAL = 0,
            FASTER = 1,
            FASTEST = 2
        }

        private static readonly Dictionary<Preset, float> Speeds = new Dictionary<Preset, float>
        {
            { Preset.Pause, 0f },
            { Preset.NORMAL, 1f },
            { Preset.FASTER, 2f },
            { Preset.FASTEST, 3f }
        };

        private static Preset _timePreset = Preset.NORMAL;

        // Lockers freeze the preset; a locker with a preset also forces that speed.
        private static readonly Dictionary<object, Preset?> _locks = new Dictionary<object, Preset?>();

        public static int PauseMask { get; private set; }

        public static bool IsPaused => PauseMask != 0;

        public static Preset TimePreset
        {
            get => _timePreset;
            set
            {
                // While any locker is registered, forcing or not, a new preset is dropped rather
                // than queued, and it is not applied after the locks are released.
                if (_locks.Count > 0 || _timePreset == value)
                {
                    return;
                }
                _timePreset = value;
                Apply();
            }
        }

        public static void Pause(PauseType type, bool showPause = true)
        {
            // Captured before the bit is set, so OnPause fires only on the change from running to
            // paused; pausing again for another reason only adds the bit.
            bool wasPaused = IsPaused;
            PauseMask |= (int)type;
            Apply();
            Generic.Time.OnPauseMaskChanged.Invoke();
            if (!wasPaused)
            {
                Generic.Time.OnPause.Invoke(showPause);
            }
        }

        public static void Unpause(PauseType type)
        {
            // Unpausing a reason that is not set returns before any event; when type holds several
            // bits, all of them are cleared if any one of them was set.
            if ((PauseMask & (int)type) == 0)
            {
                return;
            }
            PauseMask &= ~(int)type;
            Apply();
            Generic.Time.OnPauseMaskChanged.Invoke();
            if (!IsPaused)
            {
                Generic.Time.OnUnpause.Invoke(false);
            }
        }

        public static void UnpauseTotal()
        {
            bool wasPaused = IsPaused;
            PauseMask = 0;
            // Clearing the locks also lifts any forcing block and lets TimePreset be set again.
            _locks.Clear();
            Apply();
            Generic.Time.OnPauseMaskChanged.Invoke();
            if (wasPaused)
            {
                Generic.Time.OnUnpause.Invoke(false);
            }
        }

        public static bool CheckPauseMarker(PauseType type) => (PauseMask & (int)type) != 0;

        /// <summary>
        /// True when a reason outside type holds the pause. Example: mask UI|Menu with type UI
        /// gives true, so clearing UI alone would not resume time.
        /// </summary>
        public static bool HasOtherPauseMarkers(PauseType type) => (PauseMask & ~(int)type) != 0;

        public static void Lock(object locker)
        {
            // A null value registers a plain lock, which freezes TimePreset but leaves the speed
            // alone; calling Lock with a locker that had a forcing block turns it into a plain
            // lock.
            _locks[locker] = null;
            Apply();
        }

        public static void Unlock(object locker)
        {
            if (_locks.Remove(locker))
            {
                Apply();
            }
        }

        public static void BlockTime(object locker, Preset preset = Preset.NORMAL)
        {
            // Registering the same locker again replaces its earlier preset.
            _locks[locker] = preset;
            Apply();
        }

        public static void UndoBlock(object locker) => Unlock(locker);

        // Raises OnScaleChange whenever the applied time scale changes (a preset, a pause, a forcing block).
        private static void Apply()
        {
            float before = Time.timeScale;
            // Example: preset FASTER gives 2 and a forcing block with NORMAL turns that into 1; a
            // non-empty pause mask then overrides both with 0.
            float scale = Speeds[_timePreset];
            foreach (var forced in _locks.Values)
            {
                // If several lockers force a preset, the one enumerated last in the dictionary
                // wins.
                if (forced.HasValue)
                {
                    scale = Speeds[forced.Value];
                }
            }
            Time.timeScale = IsPaused ? 0f : scale;
            if (before != Time.timeScale)
            {
                Generic.Time.OnScaleChange.Invoke();
            }
        }
    }
}
