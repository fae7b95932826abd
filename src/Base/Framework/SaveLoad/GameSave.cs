/*
 * Reads and writes save files as plain text in a Saves folder under Unity's persistent data path,
 * always with the .sav extension whatever name the caller passes. A game-state save asks each
 * container registered on the worker to gather its data and serialize its elements. It then writes
 * a one-line header followed by a JSON object holding the active scene name and those element
 * strings keyed by container type. Loading parses that object and hands each container its
 * elements before the saved scene loads; once the scene's pre-finish event fires, it runs every
 * container's SetData coroutine side by side on a persistent host object and then raises the load
 * event. Static flags and counters let other code see whether a save, a state load or chapter
 * operations are in progress, and the worker must be assigned on the GameSave singleton before
 * either path runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Base.Events;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Base
{
    /// <summary>
    /// Save files under Application.persistentDataPath/Saves. A game-state file holds its header on the first line
    /// (made by the worker) and on the second the JSON of the scene and of every container's elements.
    /// </summary>
    public class GameSave
    {
        /// <summary>
        /// Result of GetSaveInfo: name holds the full resolved path rather than the slot name, and
        /// saveDate is the file's UTC last-write time, left at its default when the file does not
        /// exist.
        /// </summary>
        public struct SaveFileInfo
        {
            public bool exists;

            public DateTime saveDate;

            public string name;
        }

        /// <summary>
        /// Empty component that exists only so the static code below has a MonoBehaviour to start
        /// coroutines on.
        /// </summary>
        private class CoroutineHost : MonoBehaviour
        {
        }

        public const string Extension = ".sav";

        public static string SaveStateFileName = "state";

        private static CoroutineHost _coroutineHost;

        /// <summary>
        /// Chapter saves and loads started but not yet finished; the Started/Finished methods below
        /// keep it balanced and never let it drop below zero.
        /// </summary>
        private static int _chapterOperations;

        private GameSaveWorker _worker;

        /// <summary>
        /// Set for a whole game-state load, from just before the scene loads until every
        /// container's SetData has completed.
        /// </summary>
        private static bool _stateLoadPending;

        private static int _chapterLoads;

        // A game state or a chapter state is being applied: actors keep their saved indices (Actor.SetIndex) meanwhile.
        public static bool LoadPending
        {
            get { return _stateLoadPending || _chapterLoads > 0; }
            private set { _stateLoadPending = value; }
        }

        /// <summary>
        /// True only around the synchronous file write inside Save.
        /// </summary>
        public static bool SavePending { get; private set; }

        public static bool SerializerBusy => SavePending || _chapterOperations > 0;

        /// <summary>
        /// Created on first use and marked DontDestroyOnLoad, so coroutines started on it keep
        /// running across the scene change that LoadGameState triggers.
        /// </summary>
        public static MonoBehaviour CoroutineDummy
        {
            get
            {
                if (_coroutineHost == null)
                {
                    var go = new GameObject("GameSave coroutines");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _coroutineHost = go.AddComponent<CoroutineHost>();
                }
                return _coroutineHost;
            }
        }

        public static string SaveDirectory => Path.Combine(Application.persistentDataPath, "Saves");

        /// <summary>
        /// Null until AssignWorker has been called on the GameSave singleton; the save and load
        /// paths check for this.
        /// </summary>
        private static GameSaveWorker Worker => Singleton<GameSave>.Instance._worker;

        public void AssignWorker(GameSaveWorker worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// Drops any directory and extension from the name, so "slots/state2.txt" becomes
        /// SaveDirectory/state2.sav.
        /// </summary>
        private static string PathOf(string fileName)
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
            return Path.Combine(SaveDirectory, fileName + Extension);
        }

        /// <summary>Paths of the game-state slots (state1, state2...), newest slot number last.</summary>
        public static string[] GetSaveFiles()
        {
            if (!Directory.Exists(SaveDirectory))
            {
                return new string[0];
            }
            // The pattern "state*.sav" also matches names like "stateBackup.sav", so only names
            // whose rest after the prefix parses as an int are kept. These are sorted numerically,
            // so state2 comes before state10, and a bare "state.sav" is excluded.
            return Directory.GetFiles(SaveDirectory, SaveStateFileName + "*" + Extension)
                .Where(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(SaveStateFileName.Length), out _))
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(SaveStateFileName.Length)))
                .ToArray();
        }

        /// <summary>
        /// Runs the callback synchronously, before returning.
        /// </summary>
        public static void GetSaveInfo(string fileName, Action<SaveFileInfo> callback)
        {
            string path = PathOf(fileName);
            var info = new SaveFileInfo { name = path, exists = File.Exists(path) };
            if (info.exists)
            {
                info.saveDate = File.GetLastWriteTimeUtc(path);
            }
            callback?.Invoke(info);
        }

        /// <summary>
        /// Gives the text before the first newline, e.g. "Level1#0\n{...}" gives "Level1#0"; null,
        /// empty or single-line input gives "".
        /// </summary>
        public static string GetSaveHeader(string rawData)
        {
            if (string.IsNullOrEmpty(rawData))
            {
                return "";
            }
            int end = rawData.IndexOf('\n');
            return end < 0 ? "" : rawData.Substring(0, end);
        }

        /// <summary>
        /// If the write throws, the finally clears SavePending, the exception propagates, and
        /// onSaved is not called.
        /// </summary>
        public static void Save(string fileName, string data, Action onSaved)
        {
            SavePending = true;
            try
            {
                Directory.CreateDirectory(SaveDirectory);
                File.WriteAllText(PathOf(fileName), data ?? "");
            }
            finally
            {
                SavePending = false;
            }
            onSaved?.Invoke();
        }

        /// <summary>Reads a save file; the callback gets "" when it does not exist.</summary>
        public static void Load(string fileName, Action<string> onLoaded)
        {
            string path = PathOf(fileName);
            onLoaded?.Invoke(File.Exists(path) ? File.ReadAllText(path) : "");
        }

        /// <summary>
        /// A missing file, an empty file or an IOException (which is logged) all lead to onFailed;
        /// other exceptions, such as UnauthorizedAccessException, are not caught here.
        /// </summary>
        public static void TryLoad(string fileName, Action<string> onLoaded, Action onFailed)
        {
            string path = PathOf(fileName);
            string data = null;
            try
            {
                if (File.Exists(path))
                {
                    data = File.ReadAllText(path);
                }
            }
            catch (IOException e)
            {
                Debug.LogError("GameSave: cannot read " + path + ": " + e.Message);
            }
            if (string.IsNullOrEmpty(data))
            {
                onFailed?.Invoke();
            }
            else
            {
                onLoaded?.Invoke(data);
            }
        }

        public static void Delete(string fileName)
        {
            string path = PathOf(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>The game state as it would be written: header line, then the containers' data.</summary>
        public static string GetSaveRawData()
        {
            // Returns "" without a worker, which SaveGameState treats as nothing to save.
            var worker = Worker;
            if (worker == null)
            {
                Debug.LogError("GameSave: no worker assigned");
                return "";
            }
            var containers = new Dictionary<string, string>();
            // Containers are keyed by full type name, so two registered containers of the same
            // type overwrite each other's entry, and the last one wins.
            foreach (var container in worker.Containers)
            {
                container.GatherData();
                containers[container.GetType().FullName] = container.SerializeElements();
            }
            var file = new Dictionary<string, object> { { "scene", SceneManager.GetActiveScene().name }, { "containers", containers } };
            // Newlines in the header become spaces so the header stays on the first line, which
            // GetSaveHeader and LoadGameState split on. Each container's JSON is stored as a
            // string value, so it appears escaped inside the outer object.
            return worker.BuildSaveHeader().Replace('\n', ' ') + "\n" + JsonSerializer.Serialize(file, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static void SaveGameState(string fileName)
        {
            string raw = GetSaveRawData();
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }
            // The OnSave event fires only after the write succeeded.
            Save(fileName, raw, () => Generic.SaveState.OnSave.Invoke());
        }

        /// <summary>Reads a game state, loads its scene and, once the scene is built, lets every container set its data.</summary>
        public static void LoadGameState(string fileName)
        {
            var worker = Worker;
            string raw = null;
            // Load is synchronous, so raw is already set when the next line runs.
            Load(fileName, data => raw = data);
            if (worker == null || string.IsNullOrEmpty(raw))
            {
                Debug.LogError("GameSave: cannot load state " + fileName);
                return;
            }
            // Skips the header line; if there is no newline, IndexOf gives -1 and the whole text
            // is parsed as JSON.
            string json = raw.Substring(raw.IndexOf('\n') + 1);
            string scene;
            var containers = new Dictionary<string, string>();
            if (!TryReadState(json, out scene, containers))
            {
                Debug.LogError("GameSave: state " + fileName + " is corrupt");
                return;
            }
            // Containers get their data before the scene loads: the stage is reset and the
            // elements are replaced, and a container with no saved entry receives null and ends up
            // empty.
            foreach (var container in worker.Containers)
            {
                container.ResetStage();
                container.DeserializeElements(containers.TryGetValue(container.GetType().FullName, out var elements) ? elements : null);
            }
            // Set before the scene load so code running while the scene is built already sees
            // LoadPending.
            LoadPending = true;
            // With no scene name, the data is applied in the current scene without loading one.
            if (string.IsNullOrEmpty(scene))
            {
                CoroutineDummy.StartCoroutine(SetAllData());
                return;
            }
            // The handler unsubscribes itself, so it runs only for this scene load.
            Events.Scene.OnLoadPreFinish += OnStateSceneLoaded;
            SceneLoader.LoadScene(scene);
        }

        // The body of a state file: its scene and the JSON of each container's elements.
        private static bool TryReadState(string json, out string scene, Dictionary<string, string> containers)
        {
            // Returns false for invalid JSON, a non-object root, a missing field, or a non-object
            // "containers". A scene or container value that is neither a string nor null makes
            // GetString throw InvalidOperationException, which also gives false.
            scene = null;
            try
            {
                using (var document = JsonDocument.Parse(json))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object
                        || !document.RootElement.TryGetProperty("scene", out var sceneName)
                        || !document.RootElement.TryGetProperty("containers", out var parts)
                        || parts.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }
                    scene = sceneName.GetString();
                    foreach (var property in parts.EnumerateObject())
                    {
                        containers[property.Name] = property.Value.GetString();
                    }
                    return true;
                }
            }
            catch (JsonException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static void OnStateSceneLoaded()
        {
            Events.Scene.OnLoadPreFinish -= OnStateSceneLoaded;
            CoroutineDummy.StartCoroutine(SetAllData());
        }

        private static IEnumerator SetAllData()
        {
            // Waits one frame before any container's SetData starts.
            yield return null;
            var worker = Worker;
            // All containers' SetData coroutines run at the same time. Each one decrements this
            // counter when it ends, and LoadPending is cleared and OnLoad raised only once the
            // counter reaches zero; with no containers, this happens right away.
            int running = worker.Containers.Count;
            foreach (var container in worker.Containers)
            {
                CoroutineDummy.StartCoroutine(RunSetData(container, () => running--));
            }
            while (running > 0)
            {
                yield return null;
            }
            LoadPending = false;
            Generic.SaveState.OnLoad.Invoke();
        }

        private static IEnumerator RunSetData(GameSaveContainerBase container, Action done)
        {
            // Yielding the enumerator runs the container's SetData as a nested coroutine to
            // completion before done is called.
            yield return container.SetData();
            done();
        }

        public static void SaveChapterStateStarted()
        {
            _chapterOperations++;
        }

        public static void OnChapterSaveFinished()
        {
            // Clamped at zero, so an unmatched finish call cannot push the counter negative.
            _chapterOperations = Math.Max(0, _chapterOperations - 1);
        }

        public static void LoadChapterStateStarted()
        {
            // A chapter load raises both counters, making both SerializerBusy and LoadPending true
            // until OnChapterLoadFinished.
            _chapterOperations++;
            _chapterLoads++;
        }

        public static void OnChapterLoadFinished()
        {
            _chapterOperations = Math.Max(0, _chapterOperations - 1);
            _chapterLoads = Math.Max(0, _chapterLoads - 1);
        }
    }

    /// <summary>
    /// Holds the containers in registration order, which is the order they are gathered on save and
    /// started on load.
    /// </summary>
    public abstract class GameSaveWorker
    {
        private readonly List<GameSaveContainerBase> _containers = new List<GameSaveContainerBase>();

        public IReadOnlyList<GameSaveContainerBase> Containers => _containers;

        /// <summary>
        /// Sets the back-reference; there is no duplicate check, so a container added twice is
        /// gathered and applied twice.
        /// </summary>
        public void AddContainer(GameSaveContainerBase container)
        {
            container.Worker = this;
            _containers.Add(container);
        }

        /// <summary>
        /// Returns the first container whose runtime type is T or derives from it, or null if there
        /// is none.
        /// </summary>
        public T FindContainer<T>() where T : GameSaveContainerBase
        {
            foreach (var container in _containers)
            {
                if (container is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Internal wrapper that lets GameSave reach the protected, overridable header builder.
        /// </summary>
        internal string BuildSaveHeader() => GetSaveHeader();

        protected virtual string GetSaveHeader()
        {
            return SceneManager.GetActiveScene().name + "#0";
        }
    }

    /// <summary>
    /// Non-generic base, so the worker can hold containers of different data and stage types in one
    /// list.
    /// </summary>
    public abstract class GameSaveContainerBase
    {
        public GameSaveWorker Worker { get; internal set; }

        public abstract void GatherData();

        public abstract IEnumerator SetData();

        internal abstract string SerializeElements();

        internal abstract void DeserializeElements(string json);

        internal abstract void ResetStage();
    }

    /// <summary>One part of the game state: GatherData fills Elements on save; SetData applies them on load, stage by stage.</summary>
    public abstract class GameSaveContainer<TData, TStage> : GameSaveContainerBase where TStage : struct, Enum
    {
        public List<TData> Elements { get; } = new List<TData>();

        /// <summary>
        /// Starts at the enum's default value and is reset to it by ResetStage before each load.
        /// </summary>
        public TStage Stage { get; private set; }

        protected void ProgressStage()
        {
            // Advances by numeric value through int, so Stage moves from 2 to 3 even if no enum
            // member has the value 3.
            Stage = (TStage)Enum.ToObject(typeof(TStage), Convert.ToInt32(Stage) + 1);
        }

        internal override void ResetStage()
        {
            Stage = default(TStage);
        }

        internal override string SerializeElements()
        {
            return SaveJson.ToJson(Elements.ToArray(), typeof(TData[]));
        }

        internal override void DeserializeElements(string json)
        {
            // The list is cleared first, so null, empty or "null" JSON leaves the container with
            // no elements.
            Elements.Clear();
            if (!string.IsNullOrEmpty(json) && SaveJson.FromJson(json, typeof(TData[])) is TData[] elements)
            {
                Elements.AddRange(elements);
            }
        }
    }
}
