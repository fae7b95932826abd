// Stand-in for UnityEngine (Unity engine core): Debug, Application, PlayerPrefs, Screen and Cursor services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public class Logger
    {
        public bool logEnabled { get; set; } = true;

        // Writes one message to the console as Unity's player log would.
        public void Log(LogType logType, object message, Object context)
        {
            if (!logEnabled)
            {
                return;
            }
            string text = message == null ? "Null" : message.ToString();
            switch (logType)
            {
                case LogType.Warning:
                    Console.Out.WriteLine("[Warning] " + text);
                    break;
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    Console.Out.WriteLine("[" + logType + "] " + text);
                    break;
                default:
                    Console.Out.WriteLine(text);
                    break;
            }
        }
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        public static void Log(object message) => unityLogger.Log(LogType.Log, message, null);
        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message, context);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message, context);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message, null);
        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message, context);
        public static void LogException(Exception exception) => unityLogger.Log(LogType.Exception, exception, null);
    }

    public static class Application
    {
        private static string persistentPath;

        public static bool isPlaying => true;
        public static bool isFocused { get; private set; } = true;

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                // Unity builds this path from the company and product names under the user's data
                // folder; here it comes from an environment variable, or else a folder under the
                // temp path, and is created on first read.
                if (persistentPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("FH_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Path.GetTempPath(), "FieldHospital");
                    }
                    Directory.CreateDirectory(path);
                    persistentPath = path;
                }
                return persistentPath;
            }
        }

        public static void Quit()
        {
            // Unlike Unity, which sends OnApplicationQuit and shuts the player down, this only
            // raises the flag and writes PlayerPrefs if they were read; calls after the first do
            // nothing.
            if (StandIn.PlayerLoop.QuitRequested)
            {
                return;
            }
            StandIn.PlayerLoop.QuitRequested = true;
            PlayerPrefs.SaveIfLoaded();
        }

        internal static void SetFocus(bool focus)
        {
            if (isFocused == focus)
            {
                return;
            }
            isFocused = focus;
            StandIn.PlayerLoop.SendToAll("OnApplicationFocus", focus);
        }
    }

    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static Dictionary<string, object> values;

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, object>();
                    Load();
                }
                return values;
            }
        }

        /// <summary>
        /// Unity keeps preferences in a platform store such as the registry; here they live in a
        /// JSON file in persistentDataPath, each entry tagged i, f or s beside its value.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        private static void Load()
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            try
            {
                JsonObject root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
                if (root == null)
                {
                    return;
                }
                foreach (KeyValuePair<string, JsonNode> pair in root)
                {
                    JsonObject entry = pair.Value as JsonObject;
                    if (entry == null)
                    {
                        continue;
                    }
                    string type = (string)entry["t"];
                    JsonNode v = entry["v"];
                    if (type == "i")
                    {
                        values[pair.Key] = (int)v;
                    }
                    else if (type == "f")
                    {
                        values[pair.Key] = (float)v;
                    }
                    else
                    {
                        values[pair.Key] = (string)v;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs could not be read: " + e.Message);
            }
        }

        public static void Save()
        {
            JsonObject root = new JsonObject();
            foreach (KeyValuePair<string, object> pair in Values)
            {
                JsonObject entry = new JsonObject();
                switch (pair.Value)
                {
                    case int i:
                        entry["t"] = "i";
                        entry["v"] = i;
                        break;
                    case float f:
                        entry["t"] = "f";
                        entry["v"] = f;
                        break;
                    default:
                        entry["t"] = "s";
                        entry["v"] = (string)pair.Value;
                        break;
                }
                root[pair.Key] = entry;
            }
            File.WriteAllText(FilePath, root.ToJsonString());
        }

        // Unity writes the preferences when the application quits.
        internal static void SaveIfLoaded()
        {
            if (values != null)
            {
                Save();
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void DeleteAll() => Values.Clear();

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static string GetString(string key) => GetString(key, string.Empty);

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the current window or display
        /// size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored here; no pointer is shown or hidden, unlike Unity.
        /// </summary>
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        // Set by Application.Quit; the host stops running frames when it sees it.
        public static bool QuitRequested { get; set; }

        public static void SetApplicationFocus(bool focus)
        {
            Application.SetFocus(focus);
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        // A new session starts with the log on, a mouse and a keyboard with nothing held, and no gamepad.
        static partial void ResetModules()
        {
            Debug.unityLogger.logEnabled = true;
            new UnityEngine.InputSystem.Mouse().MakeCurrent();
            new UnityEngine.InputSystem.Keyboard().MakeCurrent();
            UnityEngine.InputSystem.Gamepad.Unplug();
        }
    }
}
