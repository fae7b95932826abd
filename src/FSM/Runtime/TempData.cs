/*
 * Keeps four separate dictionaries, one per value kind, so one name can hold a string, a number, a
 * flag and an object at once, and the change event does not say which changed. Getters return the
 * type default (null, 0, false, null) for an unknown name without adding it. Setters overwrite and
 * raise the event on every call, even when the value is the same. Strings, Numbers and Flags hand
 * out the live dictionaries: writes made through them raise no event, and objects have no such
 * property.
 */
using System.Collections.Generic;

namespace FSM
{
    // The game-wide blackboard graphs and game code share; every change raises Base.Events.Generic.OnTempParamChange(name).
    public static class TempData
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        private static readonly Dictionary<string, float> _numbers = new Dictionary<string, float>();
        private static readonly Dictionary<string, bool> _flags = new Dictionary<string, bool>();
        private static readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public static Dictionary<string, string> Strings { get { return _strings; } }
        public static Dictionary<string, float> Numbers { get { return _numbers; } }
        public static Dictionary<string, bool> Flags { get { return _flags; } }

        public static string GetString(string name)
        {
            // A null name throws, as Dictionary lookups do.
            _strings.TryGetValue(name, out string value);
            return value;
        }

        public static void SetString(string name, string value)
        {
            _strings[name] = value;
            Changed(name);
        }

        public static float GetNumber(string name)
        {
            _numbers.TryGetValue(name, out float value);
            return value;
        }

        public static void SetNumber(string name, float value)
        {
            _numbers[name] = value;
            Changed(name);
        }

        public static void ChangeNumber(string name, float delta)
        {
            // An unknown name counts as 0: ChangeNumber("gold", 5) on a missing entry stores 5,
            // with a single change event.
            SetNumber(name, GetNumber(name) + delta);
        }

        public static bool GetFlag(string name)
        {
            _flags.TryGetValue(name, out bool value);
            return value;
        }

        public static void SetFlag(string name, bool value)
        {
            _flags[name] = value;
            Changed(name);
        }

        public static object GetObject(string name)
        {
            _objects.TryGetValue(name, out object value);
            return value;
        }

        public static void SetObject(string name, object value)
        {
            _objects[name] = value;
            Changed(name);
        }

        /// <summary>
        /// Empties all four kinds at once and raises no change event.
        /// </summary>
        public static void Clear()
        {
            _strings.Clear();
            _numbers.Clear();
            _flags.Clear();
            _objects.Clear();
        }

        private static void Changed(string name)
        {
            Base.Events.Generic.OnTempParamChange.Invoke(name);
        }
    }
}
