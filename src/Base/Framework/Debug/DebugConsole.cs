/*
 * Runs typed debug commands. OnCommand splits a line into tokens, honouring quotes. It then tries
 * a cheat toggle, then a macro stored in PlayerPrefs, and finally a [DebugCommand] method of a
 * registered DebugConsoleCommands set whose name and argument count match, with the string
 * arguments converted to the parameter types. Cheats are a static name-to-int table that game code
 * reads with GetCheat. Awake registers the instance, seeds the cheats and calls InitializeCommands
 * and InitializeDefaultMacros, which subclasses override to add command sets and macros. While the
 * console is open, clicks raycast from GameCamera and select objects, which UsesSelection commands
 * receive as their first argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Base
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DebugCommandAttribute : Attribute
    {
        public string Description { get; }

        /// <summary>
        /// When true, the method's first parameter receives the console's selected GameObject and
        /// is not counted among the typed arguments.
        /// </summary>
        public bool UsesSelection { get; }

        public DebugCommandAttribute(string description, bool usesSelection = false)
        {
            Description = description;
            UsesSelection = usesSelection;
        }
    }

    /// <summary>A set of console commands: its [DebugCommand] methods, called with the typed arguments as strings.</summary>
    public class DebugConsoleCommands
    {
        protected readonly DebugConsole _console;

        public DebugConsoleCommands(DebugConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// Tries an invariant-culture integer first; any other text is parsed as a float by
        /// SerializationHelper and rounded to the nearest int.
        /// </summary>
        protected static int GetIntValue(string value)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return Mathf.RoundToInt(GetFloatValue(value));
        }

        protected static float GetFloatValue(string value)
        {
            return SerializationHelper.DeserializeFloat(value);
        }

        /// <summary>
        /// Accepts 1, true, on, yes, t or y in any case; anything else, null or empty included, is
        /// false.
        /// </summary>
        protected static bool GetBoolValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            value = value.ToLowerInvariant();
            return value == "1" || value == "true" || value == "on" || value == "yes" || value == "t" || value == "y";
        }

        /// <summary>
        /// Private methods are found because CommandMethods also searches non-public members. "MAdd
        /// boot god on" has three arguments for two parameters, so the join-rest pass sets sMacro
        /// to "boot" and sCommand to "god on".
        /// </summary>
        [DebugCommand("Adds a command line to a macro: MAdd <macro> <command line>", false)]
        private void MAdd(string sMacro, string sCommand)
        {
            _console.AddToMacro(sMacro, sCommand);
        }
    }

    /// <summary>
    /// The debug console: a typed line "Name arg1 arg2" runs a cheat toggle, a macro, or the [DebugCommand] method of that
    /// name (and argument count) of the registered command sets; the output is kept as lines.
    /// </summary>
    public class DebugConsole : MonoBehaviour
    {
        /// <summary>
        /// Once more lines than this are kept, the oldest is dropped.
        /// </summary>
        private const int MaxLines = 200;

        /// <summary>
        /// A macro is stored in PlayerPrefs under this prefix plus its name, one command line per
        /// '\n'-separated line, so it persists between sessions.
        /// </summary>
        private const string MacroPrefix = "macro_";

        /// <summary>
        /// Static, so values outlive the console; only names in this table toggle when typed alone,
        /// and a value above 0 counts as on.
        /// </summary>
        private static readonly Dictionary<string, int> _cheats = new Dictionary<string, int>();

        /// <summary>
        /// Searched in order by RunCommand; the first set holding a matching method wins.
        /// </summary>
        protected readonly List<DebugConsoleCommands> commands = new List<DebugConsoleCommands>();

        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Passed as the first argument to UsesSelection commands, and may be null.
        /// </summary>
        public GameObject selected;

        public static DebugConsole Instance { get; private set; }

        public bool IsOpen { get; private set; }

        public IReadOnlyList<string> Lines => _lines;

        /// <summary>
        /// Overridable camera for click selection; SelectAt does nothing while it is null.
        /// </summary>
        public virtual Camera GameCamera => Camera.main;

        public static int GetCheat(string cheat)
        {
            return _cheats.TryGetValue(cheat, out int value) ? value : 0;
        }

        public static void SetCheat(string cheat, int value)
        {
            _cheats[cheat] = value;
        }

        /// <summary>
        /// Replaces any earlier Instance. Cheats already in the table keep their values, and new
        /// names from GetInitialCheats start at 0.
        /// </summary>
        protected virtual void Awake()
        {
            Instance = this;
            foreach (var cheat in GetInitialCheats())
            {
                if (!_cheats.ContainsKey(cheat))
                {
                    _cheats[cheat] = 0;
                }
            }
            InitializeCommands();
            InitializeDefaultMacros();
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        protected virtual void InitializeCommands()
        {
            commands.Add(new DebugConsoleCommands(this));
        }

        protected virtual string[] GetInitialCheats()
        {
            return new string[0];
        }

        public virtual void InitializeDefaultMacros()
        {
        }

        public void AddLine(string line)
        {
            _lines.Add(line);
            if (_lines.Count > MaxLines)
            {
                _lines.RemoveAt(0);
            }
            Debug.Log("[Console] " + line);
        }

        public void Toggle()
        {
            IsOpen = !IsOpen;
        }

        /// <summary>
        /// WaitForSecondsRealtime uses unscaled time, so the delay also elapses while timeScale is
        /// 0.
        /// </summary>
        public void ToggleDelayed(float delay)
        {
            StartCoroutine(ToggleAfter(delay));
        }

        private IEnumerator ToggleAfter(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            Toggle();
        }

        public void Select(GameObject target)
        {
            selected = target;
            AddLine(target == null ? "Selection cleared" : "Selected " + target.name);
        }

        /// <summary>
        /// Hits arrive nearest first; clicking the current selection again clears it.
        /// </summary>
        protected virtual void ProcessSelection(RaycastHit[] hits, int hitsCount)
        {
            var item = hits[0].transform.gameObject;
            Select(selected == item ? null : item);
        }

        // While open, a click selects the object under the mouse.
        protected virtual void Update()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (IsOpen && mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                SelectAt(mouse.position.ReadValue());
            }
        }

        /// <summary>
        /// Casts up to 1000 units and sorts the hits by distance, because RaycastAll returns them
        /// in no set order.
        /// </summary>
        public void SelectAt(Vector3 screenPosition)
        {
            var camera = GameCamera;
            if (camera == null)
            {
                return;
            }
            var hits = Physics.RaycastAll(camera.ScreenPointToRay(screenPosition), 1000f);
            if (hits.Length > 0)
            {
                ProcessSelection(hits.OrderBy(h => h.distance).ToArray(), hits.Length);
            }
        }

        /// <summary>
        /// Appends to the stored macro instead of replacing it.
        /// </summary>
        public void AddToMacro(string macro, string commandLine)
        {
            string key = MacroPrefix + macro;
            string current = PlayerPrefs.GetString(key, "");
            PlayerPrefs.SetString(key, string.IsNullOrEmpty(current) ? commandLine : current + "\n" + commandLine);
            PlayerPrefs.SetInt(macro, 1);
            AddLine("Macro " + macro + ": " + commandLine);
        }

        /// <summary>
        /// Walks from the set's type up through its base types, taking the methods each level
        /// declares. The commands of DebugConsoleCommands itself, such as MAdd, are taken only when
        /// the set is exactly that type, so they are found once, through the plain set that
        /// InitializeCommands adds.
        /// </summary>
        private static IEnumerable<(MethodInfo, DebugCommandAttribute)> CommandMethods(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && (t != typeof(DebugConsoleCommands) || type == t); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<DebugCommandAttribute>();
                    if (attribute != null)
                    {
                        yield return (method, attribute);
                    }
                }
            }
        }

        /// <summary>
        /// Splits on unquoted whitespace; a double quote toggles quoting and is dropped. For
        /// example, say "a b" c gives say, a b and c, and an empty "" pair adds no token.
        /// </summary>
        private static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
            }
            return tokens;
        }

        /// <summary>
        /// A cheat name typed alone toggles before macros and methods are checked, and a macro runs
        /// only when no arguments follow its name. Each macro line goes through OnCommand again, so
        /// a macro may toggle cheats, run commands or call other macros.
        /// </summary>
        public void OnCommand(string line)
        {
            var tokens = Tokenize(line ?? "");
            // A blank line is neither echoed nor run.
            if (tokens.Count == 0)
            {
                return;
            }
            string name = tokens[0];
            var args = tokens.Skip(1).ToList();
            AddLine("> " + line);
            if (_cheats.ContainsKey(name) && args.Count == 0)
            {
                // Any positive value switches to 0; zero or a negative value switches to 1.
                _cheats[name] = _cheats[name] > 0 ? 0 : 1;
                AddLine(name + (_cheats[name] > 0 ? " on" : " off"));
                return;
            }
            string macro = PlayerPrefs.GetString(MacroPrefix + name, "");
            if (macro.Length > 0 && args.Count == 0)
            {
                foreach (var macroLine in macro.Split('\n'))
                {
                    OnCommand(macroLine);
                }
                return;
            }
            if (!RunCommand(name, args))
            {
                AddLine("Unknown command " + name + " with " + args.Count + " argument(s)");
            }
        }

        // An overload taking exactly the typed arguments wins over one whose last string takes the rest of the line.
        private bool RunCommand(string name, List<string> args)
        {
            return RunCommand(name, args, false) || RunCommand(name, args, true);
        }

        private bool RunCommand(string name, List<string> args, bool allowJoinRest)
        {
            foreach (var set in commands)
            {
                foreach (var (method, attribute) in CommandMethods(set.GetType()))
                {
                    if (!string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var parameters = method.GetParameters();
                    // A UsesSelection method taking (GameObject, int) has offset 1 and one typed
                    // parameter.
                    int offset = attribute.UsesSelection ? 1 : 0;
                    int typed = parameters.Length - offset;
                    // Join-rest needs at least one typed parameter, more arguments than typed
                    // parameters and a string last parameter. With two typed parameters and four
                    // arguments, the last value becomes args 1 to 3 joined by spaces.
                    bool joinRest = allowJoinRest && typed > 0 && args.Count > typed && parameters[parameters.Length - 1].ParameterType == typeof(string);
                    if (typed != args.Count && !joinRest)
                    {
                        continue;
                    }
                    var values = new object[parameters.Length];
                    if (attribute.UsesSelection)
                    {
                        values[0] = selected;
                    }
                    for (int i = 0; i < typed; i++)
                    {
                        string raw = joinRest && i == typed - 1 ? string.Join(" ", args.Skip(i)) : args[i];
                        // A failed conversion throws here, outside the try below, and leaves
                        // OnCommand without a console line.
                        values[offset + i] = ConvertArgument(raw, parameters[offset + i].ParameterType);
                    }
                    try
                    {
                        // Instance methods run on the set that declares them; a non-null return
                        // value is printed as a line.
                        object result = method.Invoke(method.IsStatic ? null : set, values);
                        if (method.ReturnType != typeof(void) && result != null)
                        {
                            AddLine(result.ToString());
                        }
                    }
                    catch (TargetInvocationException e)
                    {
                        // The exception thrown by the command is unwrapped from the reflection
                        // wrapper before it is printed and logged.
                        AddLine("Error in " + name + ": " + (e.InnerException ?? e).Message);
                        Debug.LogException(e.InnerException ?? e);
                    }
                    // True even when the command threw, so no "Unknown command" line follows its
                    // error.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For bool, only "1" or "true" in any case count as true, which is narrower than
        /// GetBoolValue. Other types go through Convert.ChangeType with the invariant culture, so a
        /// dot is the decimal separator in every locale.
        /// </summary>
        private static object ConvertArgument(string raw, Type type)
        {
            if (type == typeof(string))
            {
                return raw;
            }
            if (type == typeof(bool))
            {
                return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
            }
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }
    }
}
