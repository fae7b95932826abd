/*
 * Stores a node's authored settings as string key/value pairs and turns them into typed values on
 * request, always parsing with the invariant culture. GetNode resolves the type string to a Node
 * subclass by reflection and builds it through a constructor that takes this NodeData.
 * ParentNodeData skips the lookup and always builds a ParentNode. Type lookups are cached in one
 * static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Base;
using UnityEngine;

namespace FSM
{
    [Serializable]
    public class NodeValue
    {
        public string key;
        public string value;
    }

    [Serializable]
    public class NodeLink
    {
        public string from;
        public string output;
        public string to;
        public string input;
    }

    // The values a node was authored with, and the node class it builds ("type": full or short class name).
    [Serializable]
    public class NodeData
    {
        public string type;
        public string name;
        public List<NodeValue> values = new List<NodeValue>();

        /// <summary>
        /// Keyed by the type string exactly as written, and stores misses as null, so an unknown
        /// name is searched for only once.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        public bool HasValue(string key)
        {
            return FindValue(key) != null;
        }

        public string GetString(string key)
        {
            NodeValue v = FindValue(key);
            return v != null ? v.value : null;
        }

        public float GetFloat(string key)
        {
            return SerializationHelper.DeserializeFloat(GetString(key));
        }

        public int GetInt(string key)
        {
            // Tries a plain integer first. A decimal string fails TryParse and falls back to the
            // float parser, where the cast truncates toward zero: if that parser yields 2.7, the
            // result is 2.
            string raw = GetString(key);
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return (int)GetFloat(key);
        }

        public bool GetBool(string key)
        {
            string raw = GetString(key);
            // Only "1" or any casing of "true" count as true. "yes", "0", an empty string or a
            // missing key all give false.
            return raw != null && (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        public Vector3 GetVector(string key)
        {
            // A missing key gives a zero vector, and missing components are zero: "1,2" gives (1,
            // 2, 0).
            float[] f = GetFloats(key, 3);
            return new Vector3(f[0], f[1], f[2]);
        }

        public Color GetColor(string key)
        {
            float[] f = GetFloats(key, 4);
            // A missing key gives white rather than the zeroed array, while a key with only three
            // parts gets alpha 1 from GetFloats.
            return HasValue(key) ? new Color(f[0], f[1], f[2], f[3]) : Color.white;
        }

        private float[] GetFloats(string key, int count)
        {
            float[] result = new float[count];
            string raw = GetString(key);
            if (raw == null)
            {
                return result;
            }
            string[] parts = raw.Split(',');
            for (int i = 0; i < count && i < parts.Length; i++)
            {
                // A part that fails to parse is left at 0, because TryParse writes 0 on failure.
                // Parts beyond count are ignored.
                float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]);
            }
            // Alpha defaults to 1 only when fewer than four parts exist. A present but unparsable
            // fourth part still gives 0.
            if (count == 4 && parts.Length < 4)
            {
                result[3] = 1f;
            }
            return result;
        }

        private NodeValue FindValue(string key)
        {
            if (values == null)
            {
                return null;
            }
            for (int i = 0; i < values.Count; i++)
            {
                // Compares keys ordinally and returns the first match, so later entries with the
                // same key are never read.
                if (values[i].key == key)
                {
                    return values[i];
                }
            }
            return null;
        }

        public virtual Node GetNode()
        {
            Type nodeType = FindType(type);
            if (nodeType == null)
            {
                Debug.LogError("FSM: node type " + type + " not found (node " + name + ")");
                return null;
            }
            try
            {
                // The node type needs a constructor that accepts this NodeData. An exception
                // thrown inside that constructor arrives wrapped and is logged with its inner
                // exception. Other exceptions, such as a missing constructor, are not caught here.
                return (Node)Activator.CreateInstance(nodeType, this);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogError("FSM: node " + name + " (" + type + ") could not be built: " + e.InnerException);
                return null;
            }
        }

        public static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            // The lock guards the shared cache when lookups happen on more than one thread.
            lock (_types)
            {
                if (_types.TryGetValue(typeName, out Type found))
                {
                    return found;
                }
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Looks for a namespace-qualified name first. Only when that fails in an
                    // assembly does the code scan the assembly's Node subclasses by short name.
                    // The first assembly in load order that matches wins.
                    Type t = assembly.GetType(typeName);
                    if (t == null)
                    {
                        try
                        {
                            foreach (Type candidate in assembly.GetTypes())
                            {
                                if (candidate.Name == typeName && typeof(Node).IsAssignableFrom(candidate))
                                {
                                    t = candidate;
                                    break;
                                }
                            }
                        }
                        catch (System.Reflection.ReflectionTypeLoadException)
                        {
                        }
                    }
                    // A full-name match that is not a Node is rejected, and the search moves on to
                    // the next assembly.
                    if (t != null && typeof(Node).IsAssignableFrom(t))
                    {
                        found = t;
                        break;
                    }
                }
                _types[typeName] = found;
                return found;
            }
        }
    }

    // A graph: its nodes, their links, and the nodes that begin when it is fired ("start"; empty: every action node no flow link leads to).
    [Serializable]
    public class ParentNodeData : NodeData
    {
        public List<NodeData> nodes = new List<NodeData>();
        public List<NodeLink> links = new List<NodeLink>();
        public List<string> start = new List<string>();

        public override Node GetNode()
        {
            return new ParentNode(this);
        }
    }
}
