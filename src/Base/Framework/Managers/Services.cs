/*
 * Holds the framework's small services: scene loading, persisted achievements, random actor
 * details and the options store. SceneLoader allows one asynchronous load at a time and reports it
 * through Events.Scene. Achievements and options live in static collections; achievements load
 * lazily and are written back on each change, while options are read and written on request, and
 * both raise Events.Generic notifications. Option values are typed OptionInstance objects that
 * turn themselves into and out of text, which GameOptions stores as one key=value line each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Base.Events;
using FieldHospital;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Base
{
    /// <summary>Loads scenes through SceneManager, raising Events.Scene progress and OnLoadPreFinish once the scene is built.</summary>
    public static class SceneLoader
    {
        /// <summary>
        /// Set before the coroutine starts and cleared on failure or on completion; while it is
        /// set, every further load request is dropped with a warning.
        /// </summary>
        public static bool IsLoadingScene { get; private set; }

        public static bool CheckIfCanLoadScene() => !IsLoadingScene;

        public static void LoadScene(string sceneName)
        {
            Load(sceneName, true);
        }

        public static void LoadSceneSimple(string sceneName)
        {
            Load(sceneName, false);
        }

        private static void Load(string sceneName, bool reportProgress)
        {
            if (IsLoadingScene)
            {
                Debug.LogWarning("SceneLoader: already loading a scene, " + sceneName + " ignored");
                return;
            }
            IsLoadingScene = true;
            GameSave.CoroutineDummy.StartCoroutine(LoadRoutine(sceneName, reportProgress));
        }

        private static IEnumerator LoadRoutine(string sceneName, bool reportProgress)
        {
            // A null operation means the load could not start; the flag is cleared first so that
            // later loads are not blocked for good.
            var operation = SceneManager.LoadSceneAsync(sceneName);
            if (operation == null)
            {
                IsLoadingScene = false;
                Debug.LogError("SceneLoader: no scene " + sceneName);
                yield break;
            }
            while (!operation.isDone)
            {
                if (reportProgress)
                {
                    // Reported each frame until isDone, so the last value seen may be below 1; the
                    // explicit 1f after the loop covers that.
                    Events.Scene.OnLoadProgress.Invoke(operation.progress);
                }
                yield return null;
            }
            if (reportProgress)
            {
                Events.Scene.OnLoadProgress.Invoke(1f);
            }
            // Cleared before OnLoadPreFinish so that listeners of that event may start the next
            // load.
            IsLoadingScene = false;
            Events.Scene.OnLoadPreFinish.Invoke();
        }
    }

    public interface ISceneTerrain
    {
    }

    public static class SceneTerrain
    {
        public static void AssignSceneTerrain(ISceneTerrain terrain)
        {
            // The real one hands the level's terrain to the framework; no line of the game reads it back.
        }
    }

    /// <summary>Unlocked achievements, kept in PlayerPrefs (Steam is offline on this host).</summary>
    public class AchievementManager
    {
        private const string PrefsKey = "Achievements";

        // The game's achievements are achievement_1 to achievement_29.
        private const int TotalAchievements = 29;

        private static HashSet<string> _unlocked;

        /// <summary>
        /// Read from PlayerPrefs on first access; RemoveEmptyEntries makes a missing or empty entry
        /// give an empty set rather than one empty name.
        /// </summary>
        private static HashSet<string> Unlocked
        {
            get
            {
                if (_unlocked == null)
                {
                    _unlocked = new HashSet<string>();
                    foreach (var name in PlayerPrefs.GetString(PrefsKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        _unlocked.Add(name);
                    }
                }
                return _unlocked;
            }
        }

        public static void UnlockAchievement(string name)
        {
            // HashSet.Add returns false for a name already held, so both duplicates and empty
            // names return without saving or raising the event.
            if (string.IsNullOrEmpty(name) || !Unlocked.Add(name))
            {
                return;
            }
            // The whole set is rewritten each time. Example: {"achievement_1", "achievement_5"}
            // becomes "achievement_1;achievement_5", in whatever order the set enumerates.
            PlayerPrefs.SetString(PrefsKey, string.Join(";", Unlocked));
            PlayerPrefs.Save();
            Debug.Log("Achievement unlocked: " + name);
            Generic.OnAchievementUnlocked.Invoke(name);
        }

        /// <summary>
        /// Counts every stored name, independent of TotalAchievements.
        /// </summary>
        public static int CountUnlockedAchievements() => Unlocked.Count;

        public static int GetTotalAchievementsCount() => TotalAchievements;
    }

    /// <summary>Rolls an actor's additional information (birthday, unit, history...) from the AdInformation sheet.</summary>
    public class AdditionalInformationManager
    {
        public enum AdditionalInfType
        {
            normalView,
            shortView,
            bio
        }

        private const int MinAge = 18;

        private const int MaxAge = 40;

        /// <summary>
        /// Fills only the sheet keys that info does not already hold, so calling it again keeps
        /// earlier rolls and adds only new keys.
        /// </summary>
        public void InitializeAdditionalInformation(int owner, Dictionary<string, int> info, string unitBaseId, string gender, List<ActorTrait> traits)
        {
            foreach (var key in GameData.AdInformation.Keys)
            {
                if (info.ContainsKey(key))
                {
                    continue;
                }
                var row = GameData.AdInformation[key];
                if (key == "ad_birthday")
                {
                    int today = RealTimeUtility.GetDateInDays(DayTimeController.FullDate);
                    // Stores a day number. Int Random.Range excludes its upper bound, so ages run
                    // from 18 to 40 and the offset from 0 to 364 days. Example: today 20000, age
                    // 25 and offset 100 give 20000 - 9125 - 100 = 10775.
                    info[key] = today - UnityEngine.Random.Range(MinAge, MaxAge + 1) * 365 - UnityEngine.Random.Range(0, 365);
                }
                else if (row.possible_keys_int > 0)
                {
                    // Picks one of the sheet's possible entries, from 1 to possible_keys_int
                    // inclusive.
                    info[key] = UnityEngine.Random.Range(1, row.possible_keys_int + 1);
                }
                else
                {
                    // With no count in the sheet, the roll runs from 1 to 299.
                    info[key] = UnityEngine.Random.Range(1, 300);
                }
            }
        }
    }

    /// <summary>
    /// Base of one typed option: each subclass keeps a default and a current value and converts the
    /// value to and from the text stored in options.cfg.
    /// </summary>
    public abstract class OptionInstance
    {
        public string Key { get; }

        protected OptionInstance(string key)
        {
            Key = key;
        }

        public abstract void Reset();

        public abstract string Write();

        public abstract void Read(string value);
    }

    public class BoolOptionInstance : OptionInstance
    {
        public bool DefaultValue { get; }

        public bool Value { get; set; }

        public BoolOptionInstance(string key, bool defaultValue) : base(key)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public override void Reset() => Value = DefaultValue;

        public override string Write() => Value ? "1" : "0";

        /// <summary>
        /// Any text other than "1", including an empty value, reads as false.
        /// </summary>
        public override void Read(string value) => Value = value == "1";
    }

    public class IntOptionInstance : OptionInstance
    {
        public int DefaultValue { get; }

        public int Value { get; set; }

        public IntOptionInstance(string key, int defaultValue) : base(key)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public override void Reset() => Value = DefaultValue;

        public override string Write() => Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Unparsable text falls back to the default rather than keeping the current value.
        /// </summary>
        public override void Read(string value) => Value = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : DefaultValue;
    }

    public class FloatOptionInstance : OptionInstance
    {
        public float DefaultValue { get; }

        public float MinValue { get; }

        public float MaxValue { get; }

        private float _value;

        public float Value
        {
            get => _value;
            // Every write through Value is clamped. Example: 1.3 with the default 0..1 range
            // stores 1.
            set => _value = Mathf.Clamp(value, MinValue, MaxValue);
        }

        public FloatOptionInstance(string key, float defaultValue, float minValue = 0f, float maxValue = 1f) : base(key)
        {
            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
            // The default is stored directly, without the clamp; Reset and Read go through the
            // clamping setter.
            _value = defaultValue;
        }

        public override void Reset() => Value = DefaultValue;

        /// <summary>
        /// The "R" round-trip format and the invariant culture let Read get back the same float
        /// whatever the system locale.
        /// </summary>
        public override string Write() => Value.ToString("R", CultureInfo.InvariantCulture);

        public override void Read(string value) => Value = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : DefaultValue;
    }

    /// <summary>The player's options, saved as key=value lines in Application.persistentDataPath/options.cfg.</summary>
    public class GameOptions
    {
        /// <summary>
        /// Shared by every GameOptions instance; keys are unique, so registering a key again
        /// replaces its option.
        /// </summary>
        private static readonly Dictionary<string, OptionInstance> _options = new Dictionary<string, OptionInstance>();

        /// <summary>
        /// These options exist before any file is read, so LoadOptions can fill them and
        /// SaveOptions writes them even if nothing ever touched them.
        /// </summary>
        static GameOptions()
        {
            Add(new BoolOptionInstance("Tutorials", true));
            Add(new IntOptionInstance("ShadowQuality", 2));
            Add(new FloatOptionInstance("MasterVolume", 1f));
            Add(new FloatOptionInstance("MusicVolume", 0.8f));
            Add(new FloatOptionInstance("SFXVolume", 0.8f));
            Add(new FloatOptionInstance("CameraSpeed", 0.5f));
        }

        private static void Add(OptionInstance option)
        {
            _options[option.Key] = option;
        }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "options.cfg");

        public static T FindInstance<T>(string key) where T : OptionInstance
        {
            // Returns null both for an unknown key and for a key held by another option type.
            return _options.TryGetValue(key, out var option) ? option as T : null;
        }

        private static T Get<T>(string key, Func<T> create) where T : OptionInstance
        {
            // An unknown key creates and registers a new option, which is then saved with the
            // rest; an option of another type under the same key is replaced.
            var option = FindInstance<T>(key);
            if (option == null)
            {
                option = create();
                Add(option);
            }
            return option;
        }

        public static bool GetBoolOption(string key) => Get(key, () => new BoolOptionInstance(key, false)).Value;

        public static int GetIntOption(string key) => Get(key, () => new IntOptionInstance(key, 0)).Value;

        /// <summary>
        /// An option created here keeps the 0..1 range, so SetFloatOption on a new key clamps its
        /// value. Example: 5 is stored as 1.
        /// </summary>
        public static float GetFloatOption(string key) => Get(key, () => new FloatOptionInstance(key, 0f)).Value;

        public static void SetBoolOption(string key, bool value)
        {
            Get(key, () => new BoolOptionInstance(key, false)).Value = value;
            Generic.OnOptionsChanged.Invoke(key);
        }

        public static void SetIntOption(string key, int value)
        {
            Get(key, () => new IntOptionInstance(key, 0)).Value = value;
            Generic.OnOptionsChanged.Invoke(key);
        }

        public static void SetFloatOption(string key, float value)
        {
            Get(key, () => new FloatOptionInstance(key, 0f)).Value = value;
            Generic.OnOptionsChanged.Invoke(key);
        }

        public void LoadOptions()
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int split = line.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='. Lines with no key,
                // and keys that aren't registered, are skipped, and loaded values don't raise
                // OnOptionsChanged.
                if (split > 0 && _options.TryGetValue(line.Substring(0, split), out var option))
                {
                    option.Read(line.Substring(split + 1));
                }
            }
        }

        public void SaveOptions()
        {
            var lines = new List<string>();
            foreach (var option in _options.Values)
            {
                lines.Add(option.Key + "=" + option.Write());
            }
            // Creates the folder first so that the write does not fail when the folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>
        /// Raises OnOptionsChanged once per option, even for values already at their default;
        /// nothing is written to disk until SaveOptions.
        /// </summary>
        public void ResetDefaults()
        {
            foreach (var option in _options.Values)
            {
                option.Reset();
                Generic.OnOptionsChanged.Invoke(option.Key);
            }
        }
    }
}
