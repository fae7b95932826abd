/*
 * Base of every FSM graph node. It resolves named inputs in order: a cached copy first, then the
 * first linked node's output, then the node's own NodeData. By default its outputs pass its inputs
 * straight through. Its per-run state lives in the current NodeThread under keys of the form
 * "SerializationPath|key"; the save container writes these keys out and finds nodes again by that
 * path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FSM
{
    public abstract class Node
    {
        /// <summary>
        /// Holds the fixed port names "param0" to "param31" and "paramOut0" to "paramOut31".
        /// </summary>
        public static readonly string[] PARAM = CreatePortNames("param", 32);
        public static readonly string[] PARAM_OUT = CreatePortNames("paramOut", 32);

        private readonly NodeData _data;
        private readonly Dictionary<string, List<KeyValuePair<Node, string>>> _inputs = new Dictionary<string, List<KeyValuePair<Node, string>>>();
        private Dictionary<string, object> _cache;

        public string Name { get; private set; }
        public string ParentName { get; internal set; }
        public string SerializationPath { get; private set; }
        protected NodeData Data { get { return _data; } }

        protected virtual bool AutoCacheLinkedData { get { return false; } }

        protected Node(NodeData data)
        {
            // A null NodeData becomes an empty one, and the name falls back to the type name, so
            // Name is never null.
            _data = data ?? new NodeData();
            Name = _data.name ?? GetType().Name;
            SerializationPath = Name;
        }

        private static string[] CreatePortNames(string prefix, int count)
        {
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = prefix + i;
            }
            return names;
        }

        public virtual void SetSerializationPath(string prefix, Dictionary<string, Node> references = null)
        {
            string parent = string.IsNullOrEmpty(ParentName) ? "" : ParentName + "/";
            // With prefix "Quest", ParentName "Group" and Name "Wait", the path is
            // "Quest/Group/Wait"; with empty prefix and parent it is just "Wait". Each path should
            // be unique, because registering a second node under the same path replaces the first
            // in references.
            SerializationPath = (string.IsNullOrEmpty(prefix) ? "" : prefix + "/") + parent + Name;
            if (references != null)
            {
                references[SerializationPath] = this;
            }
        }

        internal void Initialize()
        {
            OnInitialize();
        }

        protected virtual void OnInitialize()
        {
        }

        internal void AddInputLink(string input, Node source, string output)
        {
            if (!_inputs.TryGetValue(input, out List<KeyValuePair<Node, string>> list))
            {
                list = new List<KeyValuePair<Node, string>>();
                _inputs[input] = list;
            }
            // Several links can feed one input, kept in the order they were added. Scalar reads
            // use only the first link, while GetLinkedObject uses all of them.
            list.Add(new KeyValuePair<Node, string>(source, output));
        }

        protected bool IsLinked(string input)
        {
            return _inputs.ContainsKey(input);
        }

        public virtual void Dispose()
        {
            // Drops the cached input values, so later reads are resolved live again.
            _cache = null;
        }

        #region Outputs (what a linked node reads from this one; by default a port passes its own input through)
        public virtual float GetNumber(string name = "")
        {
            // By default an output reads this node's own input of the same name. For example,
            // GetNumber("x") returns whatever input "x" resolves to, so a node that does not
            // override this passes values through.
            return GetLinkedNumber(name);
        }

        public virtual string GetString(string name = "")
        {
            return GetLinkedString(name);
        }

        public virtual bool GetFlag(string name = "")
        {
            return GetLinkedFlag(name);
        }

        public virtual object GetObject(string name = "")
        {
            return GetLinkedObject(name);
        }

        public virtual Vector3 GetVector(string name = "")
        {
            return GetLinkedVector(name);
        }
        #endregion

        #region Inputs
        public float GetLinkedNumber(string input)
        {
            if (TryGetCached(input, out object cached))
            {
                return ((CachedInput)cached).number;
            }
            KeyValuePair<Node, string> link;
            if (TryGetLink(input, out link))
            {
                // ReadOutput runs on the source node before its output is read, letting it refresh
                // its cache.
                return link.Key.ReadOutput().GetNumber(link.Value);
            }
            // An unlinked input falls back to the value stored in NodeData.
            return _data.GetFloat(input);
        }

        public string GetLinkedString(string input)
        {
            if (TryGetCached(input, out object cached))
            {
                return ((CachedInput)cached).text;
            }
            KeyValuePair<Node, string> link;
            if (TryGetLink(input, out link))
            {
                return link.Key.ReadOutput().GetString(link.Value);
            }
            // A missing string is returned as "", never null.
            return _data.GetString(input) ?? "";
        }

        public bool GetLinkedFlag(string input)
        {
            if (TryGetCached(input, out object cached))
            {
                return ((CachedInput)cached).flag;
            }
            KeyValuePair<Node, string> link;
            if (TryGetLink(input, out link))
            {
                return link.Key.ReadOutput().GetFlag(link.Value);
            }
            return _data.GetBool(input);
        }

        public Vector3 GetLinkedVector(string input)
        {
            if (TryGetCached(input, out object cached))
            {
                return ((CachedInput)cached).vector;
            }
            KeyValuePair<Node, string> link;
            if (TryGetLink(input, out link))
            {
                return link.Key.ReadOutput().GetVector(link.Value);
            }
            return _data.GetVector(input);
        }

        public Color GetLinkedColor(string input)
        {
            object value = null;
            KeyValuePair<Node, string> link;
            if (TryGetCached(input, out object cached))
            {
                value = ((CachedInput)cached).obj;
            }
            else if (TryGetLink(input, out link))
            {
                value = link.Key.ReadOutput().GetObject(link.Value);
            }
            // A linked or cached value that is not a Color is ignored, and the NodeData colour is
            // used instead.
            return value is Color c ? c : _data.GetColor(input);
        }

        // Several links into one port come as a List<object>, one entry per link (a List<string> when all are strings);
        // so does one link into a port the node declares as a list (IList in its InConnectors), unless it gives a list itself.
        public object GetLinkedObject(string input)
        {
            if (TryGetCached(input, out object cached))
            {
                return ((CachedInput)cached).obj;
            }
            // An input with no links returns null; NodeData is not consulted for objects.
            if (!_inputs.TryGetValue(input, out List<KeyValuePair<Node, string>> links))
            {
                return null;
            }
            List<object> all = new List<object>(links.Count);
            for (int i = 0; i < links.Count; i++)
            {
                all.Add(links[i].Key.ReadOutput().GetObject(links[i].Value));
            }
            // For example, two links giving "a" and "b" return List<string>{"a","b"}; "a" and 3
            // return a List<object>. One link giving "a" into a port declared as List<string>
            // returns List<string>{"a"}.
            if (all.Count == 1 && (all[0] == null || all[0] is IList || !DeclaresList(input)))
            {
                return all[0];
            }
            if (all.TrueForAll(value => value is string))
            {
                return all.ConvertAll(value => (string)value);
            }
            return all;
        }

        private bool DeclaresList(string input)
        {
            // Reads the static InConnectors property of the concrete node type by reflection,
            // whether public or private, and casts it to a list of name/type pairs.
            PropertyInfo connectors = GetType().GetProperty("InConnectors", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return connectors != null && ((List<KeyValuePair<string, Type>>)connectors.GetValue(null)).Exists(port => port.Key == input && typeof(IList).IsAssignableFrom(port.Value));
        }

        private bool TryGetLink(string input, out KeyValuePair<Node, string> link)
        {
            if (_inputs.TryGetValue(input, out List<KeyValuePair<Node, string>> links) && links.Count > 0)
            {
                link = links[0];
                return true;
            }
            link = default(KeyValuePair<Node, string>);
            return false;
        }

        private bool TryGetCached(string input, out object value)
        {
            value = null;
            return _cache != null && _cache.TryGetValue(input, out value);
        }

        // A node with AutoCacheLinkedData keeps the values of its linked inputs from the last time it was read
        // in a thread, so they can be read later outside of it (quest triggers read a TriggerNode's inputs).
        private Node ReadOutput()
        {
            if (AutoCacheLinkedData && NodeThread.Current != null)
            {
                // The cache is cleared before it is rebuilt so that CachedInput reads live values
                // rather than the previous cache, and it is only assigned once complete.
                _cache = null;
                Dictionary<string, object> cache = new Dictionary<string, object>();
                foreach (KeyValuePair<string, List<KeyValuePair<Node, string>>> input in _inputs)
                {
                    // Every linked input is read five ways, through all of its upstream nodes,
                    // each time this node's output is read in a thread.
                    cache[input.Key] = new CachedInput(this, input.Key);
                }
                _cache = cache;
            }
            return this;
        }

        private class CachedInput
        {
            public readonly string text;
            public readonly float number;
            public readonly bool flag;
            public readonly object obj;
            public readonly Vector3 vector;

            public CachedInput(Node node, string input)
            {
                text = Try(() => node.GetLinkedString(input));
                number = Try(() => node.GetLinkedNumber(input));
                flag = Try(() => node.GetLinkedFlag(input));
                obj = Try(() => node.GetLinkedObject(input));
                vector = Try(() => node.GetLinkedVector(input));
            }

            private static T Try<T>(Func<T> read)
            {
                try
                {
                    // A read that throws, for example a failed cast on an input that does not hold
                    // that type, is stored as the type's default.
                    return read();
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
        }
        #endregion

        #region Per-thread state (kept by NodeThread.Current, keyed by this node, the value's type and the key)
        private string SaveKey(string key)
        {
            // A null key is treated like "", so for example the default key on path "Quest/Wait"
            // saves under "Quest/Wait|".
            return SerializationPath + "|" + (key ?? "");
        }

        private static NodeThread Thread
        {
            get
            {
                NodeThread thread = NodeThread.Current;
                if (thread == null)
                {
                    // Without a running thread the error is logged and null is returned, so Save
                    // calls do nothing and Load calls give defaults.
                    Debug.LogError("FSM: node state used outside of a running thread");
                }
                return thread;
            }
        }

        protected void Save(string value, string key = "")
        {
            Thread?.SaveValue(NodeThread.ValueKind.String, SaveKey(key), value);
        }

        protected void Save(float value, string key = "")
        {
            Thread?.SaveValue(NodeThread.ValueKind.Number, SaveKey(key), value);
        }

        protected void Save(Vector3 value, string key = "")
        {
            Thread?.SaveValue(NodeThread.ValueKind.Vector, SaveKey(key), value);
        }

        protected void Save(object value, string key = "")
        {
            Thread?.SaveValue(NodeThread.ValueKind.Object, SaveKey(key), value);
        }

        protected void SaveFlag(bool value, string key = "")
        {
            Thread?.SaveValue(NodeThread.ValueKind.Flag, SaveKey(key), value);
        }

        protected void Load(out string value, string key = "")
        {
            value = Thread?.LoadValue(NodeThread.ValueKind.String, SaveKey(key)) as string;
        }

        protected void Load(out float value, string key = "")
        {
            object raw = Thread?.LoadValue(NodeThread.ValueKind.Number, SaveKey(key));
            // A missing value, or one of another type, loads as 0.
            value = raw is float f ? f : 0f;
        }

        protected void Load(out int value, string key = "")
        {
            Load(out float f, key);
            // The saved float is rounded, so 2.6 loads as 3.
            value = Mathf.RoundToInt(f);
        }

        protected void Load(ref Vector3 value, string key = "")
        {
            object raw = Thread?.LoadValue(NodeThread.ValueKind.Vector, SaveKey(key));
            if (raw is Vector3 v)
            {
                // If nothing is saved, value keeps whatever the caller passed in, so callers set
                // their default beforehand.
                value = v;
            }
        }

        protected void Load<T>(out T value, string key = "")
        {
            object raw = Thread?.LoadValue(NodeThread.ValueKind.Object, SaveKey(key));
            // A missing value, or one of another type, gives default(T).
            value = raw is T t ? t : default(T);
        }

        protected void LoadFlag(out bool value, string key = "")
        {
            object raw = Thread?.LoadValue(NodeThread.ValueKind.Flag, SaveKey(key));
            value = raw is bool b && b;
        }

        // An empty key clears every object this node saved in the thread.
        protected void ClearSavedObject(string key = "")
        {
            if (string.IsNullOrEmpty(key))
            {
                // Passes the node's "path|" prefix, covering every object key this node used.
                Thread?.ClearValues(NodeThread.ValueKind.Object, SerializationPath + "|");
            }
            else
            {
                // A single key is overwritten with null rather than removed; the save skips null
                // objects, so the key is not written.
                Thread?.SaveValue(NodeThread.ValueKind.Object, SaveKey(key), null);
            }
        }
        #endregion

        public override string ToString()
        {
            // For example, a LoadSceneNode at path "Menu/Load" prints "LoadSceneNode Menu/Load".
            return GetType().Name + " " + SerializationPath;
        }
    }
}
