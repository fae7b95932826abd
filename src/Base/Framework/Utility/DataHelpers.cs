/*
 * General helpers. Serializable string-keyed pair structs come with extension methods that turn
 * dictionaries into pair arrays and back. There are random draw helpers and a cache that stores
 * them by name, a nearest-neighbour list of components, a comparer by hierarchy order, a static
 * key-value matcher per type, and a by-name lookup of scene objects. The file also declares
 * inspector attributes that store none of their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Base
{
    /// <summary>
    /// Key-value structs that can be stored as arrays where a dictionary field cannot be
    /// serialized; the extension methods below convert between the two forms.
    /// </summary>
    [Serializable]
    public struct StringIntPair
    {
        public string key;

        public int value;

        public StringIntPair(string key, int value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [Serializable]
    public struct StringStringPair
    {
        public string key;

        public string value;

        public StringStringPair(string key, string value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [Serializable]
    public struct StringFloatPair
    {
        public string key;

        public float value;

        public StringFloatPair(string key, float value)
        {
            this.key = key;
            this.value = value;
        }
    }

    [Serializable]
    public struct StringDoublePair
    {
        public string key;

        public double value;

        public StringDoublePair(string key, double value)
        {
            this.key = key;
            this.value = value;
        }
    }

    public static class SpecificPairUtility
    {
        public static StringIntPair[] FromDictionary(this Dictionary<string, int> dictionary)
        {
            // A null dictionary gives an empty array; pair order follows the dictionary's
            // enumeration order.
            return dictionary == null ? new StringIntPair[0] : dictionary.Select(p => new StringIntPair(p.Key, p.Value)).ToArray();
        }

        public static StringStringPair[] FromDictionary(this Dictionary<string, string> dictionary)
        {
            return dictionary == null ? new StringStringPair[0] : dictionary.Select(p => new StringStringPair(p.Key, p.Value)).ToArray();
        }

        public static StringFloatPair[] FromDictionary(this Dictionary<string, float> dictionary)
        {
            return dictionary == null ? new StringFloatPair[0] : dictionary.Select(p => new StringFloatPair(p.Key, p.Value)).ToArray();
        }

        public static StringDoublePair[] FromDictionary(this Dictionary<string, double> dictionary)
        {
            return dictionary == null ? new StringDoublePair[0] : dictionary.Select(p => new StringDoublePair(p.Key, p.Value)).ToArray();
        }

        public static Dictionary<string, int> ToDictionary(this StringIntPair[] pairs)
        {
            var dictionary = new Dictionary<string, int>();
            // A null array gives an empty dictionary, and a repeated key keeps the last value
            // seen.
            foreach (var pair in pairs ?? new StringIntPair[0])
            {
                dictionary[pair.key] = pair.value;
            }
            return dictionary;
        }

        public static Dictionary<string, string> ToDictionary(this StringStringPair[] pairs)
        {
            var dictionary = new Dictionary<string, string>();
            foreach (var pair in pairs ?? new StringStringPair[0])
            {
                dictionary[pair.key] = pair.value;
            }
            return dictionary;
        }

        public static Dictionary<string, double> ToDictionary(this StringDoublePair[] pairs)
        {
            var dictionary = new Dictionary<string, double>();
            foreach (var pair in pairs ?? new StringDoublePair[0])
            {
                dictionary[pair.key] = pair.value;
            }
            return dictionary;
        }
    }

    /// <summary>Draws its items in random order without repeats; reshuffles once all are drawn.</summary>
    public class RandomDeck<T>
    {
        private readonly List<T> _items;

        /// <summary>
        /// Items not yet drawn in the current round; it is refilled from _items when it runs out.
        /// </summary>
        private readonly List<T> _remaining = new List<T>();

        public RandomDeck(IEnumerable<T> items)
        {
            // Copies the items, so later changes to the source collection do not affect the deck.
            _items = new List<T>(items);
        }

        public T Next()
        {
            if (_items.Count == 0)
            {
                // An empty deck returns default(T) instead of throwing.
                return default(T);
            }
            if (_remaining.Count == 0)
            {
                _remaining.AddRange(_items);
            }
            // Random.Range with ints excludes the upper bound, so index is always a valid
            // position.
            int index = UnityEngine.Random.Range(0, _remaining.Count);
            T item = _remaining[index];
            // The last item is moved into the drawn slot and the tail is removed, e.g. [a,b,c]
            // drawing index 0 returns a and leaves [c,b]. Because a round is refilled whole, its
            // first draw can repeat the last draw of the previous round.
            _remaining[index] = _remaining[_remaining.Count - 1];
            _remaining.RemoveAt(_remaining.Count - 1);
            return item;
        }
    }

    public static class RandomDeckUtilities
    {
        public static List<int> CreateRange(int count)
        {
            // CreateRange(3) gives [0,1,2]; a count of zero gives an empty list.
            var list = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(i);
            }
            return list;
        }
    }

    /// <summary>A chance roll whose odds rise after each miss and fall back after a hit, so long streaks are rare.</summary>
    public class RandomChanceDynamic
    {
        private float _probability;

        private float _bonus;

        public RandomChanceDynamic(float probability)
        {
            _probability = probability;
        }

        public void UpdateProbability(float probability)
        {
            // Keeps the bonus built up from earlier misses.
            _probability = probability;
        }

        public bool Next()
        {
            // With probability 0.2, the chance is 0.2 on the first roll and rises to 0.25 and then
            // 0.3 after one and two misses, since each miss adds a quarter of the base. A hit
            // resets the bonus, and the sum is clamped to [0,1].
            bool hit = UnityEngine.Random.value < Mathf.Clamp01(_probability + _bonus);
            _bonus = hit ? 0f : _bonus + _probability * 0.25f;
            return hit;
        }
    }

    public class RandomDecksCache : Singleton<RandomDecksCache>
    {
        /// <summary>
        /// Holds decks of any kind by name; Register and RegisterChanceDynamic replace an existing
        /// entry with the same name.
        /// </summary>
        private readonly Dictionary<string, object> _decks = new Dictionary<string, object>();

        public bool IsRegistered(string name) => _decks.ContainsKey(name);

        public bool IsRegistered<T>(string name) => _decks.TryGetValue(name, out var deck) && deck is T;

        public void Register(string name, object deck)
        {
            _decks[name] = deck;
        }

        public T GetDeck<T>(string name) where T : class
        {
            // Gives null when the name is unknown or the stored object is not a T.
            return _decks.TryGetValue(name, out var deck) ? deck as T : null;
        }

        public RandomChanceDynamic RegisterChanceDynamic(string name, float probability)
        {
            var deck = new RandomChanceDynamic(probability);
            _decks[name] = deck;
            return deck;
        }
    }

    /// <summary>Components by position for nearest-neighbour queries (positions are taken at Rebuild).</summary>
    public class KDTreeCache<T> where T : Component
    {
        private readonly List<T> _items = new List<T>();

        private readonly List<Vector3> _positions = new List<Vector3>();

        /// <summary>
        /// When true, positions are re-read on every query; otherwise they stay as of the last
        /// Rebuild unless the item count has changed.
        /// </summary>
        private readonly bool _rebuildOnQuery;

        public KDTreeCache(bool rebuildOnQuery)
        {
            _rebuildOnQuery = rebuildOnQuery;
        }

        public void Add(T item)
        {
            // Null items and items already present are ignored.
            if (item != null && !_items.Contains(item))
            {
                _items.Add(item);
            }
        }

        public void Clear()
        {
            _items.Clear();
            _positions.Clear();
        }

        public void Rebuild()
        {
            _positions.Clear();
            foreach (var item in _items)
            {
                // Destroyed items get an infinite position so that _positions stays index-aligned
                // with _items.
                _positions.Add(item != null ? item.transform.position : Vector3.positiveInfinity);
            }
        }

        /// <summary>Fills result with up to k items nearest to position, nearest first; false if there are none.</summary>
        public bool QueryKNearest(Vector3 position, int k, List<T> result)
        {
            result.Clear();
            // A count mismatch, as after an Add, forces a rebuild even when _rebuildOnQuery is
            // false.
            if (_rebuildOnQuery || _positions.Count != _items.Count)
            {
                Rebuild();
            }
            var order = new List<int>();
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i] != null)
                {
                    order.Add(i);
                }
            }
            // Sorts every live item by squared distance, which gives the same order as distance
            // without a square root; the order among ties is not fixed.
            order.Sort((a, b) => (_positions[a] - position).sqrMagnitude.CompareTo((_positions[b] - position).sqrMagnitude));
            // A k of zero or less gives an empty result and false.
            for (int i = 0; i < order.Count && i < k; i++)
            {
                result.Add(_items[order[i]]);
            }
            return result.Count > 0;
        }
    }

    /// <summary>Orders components as they appear in the hierarchy under root (depth first, sibling order).</summary>
    public class HierarchyComparer<T> : IComparer<T> where T : Component
    {
        private readonly Transform _root;

        public HierarchyComparer(Transform root)
        {
            _root = root;
        }

        /// <summary>
        /// Sibling indices from the topmost ancestor below _root down to the transform, e.g. root →
        /// child 1 → child 0 gives [1,0]. If _root is not an ancestor, the walk goes up to the
        /// scene root.
        /// </summary>
        private List<int> Path(Transform transform)
        {
            var path = new List<int>();
            while (transform != null && transform != _root)
            {
                path.Insert(0, transform.GetSiblingIndex());
                transform = transform.parent;
            }
            return path;
        }

        public int Compare(T x, T y)
        {
            if (x == y)
            {
                return 0;
            }
            // Nulls, including destroyed components, sort before everything else.
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            var a = Path(x.transform);
            var b = Path(y.transform);
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            // When one path is a prefix of the other, the shorter one comes first, so a parent
            // sorts before its children: [1] against [1,0] gives -1.
            return a.Count.CompareTo(b.Count);
        }
    }

    /// <summary>A static one-to-one map from keys to values, one per matcher type.</summary>
    public class ObjectsMatcher<TKey, TValue, TSelf> where TSelf : ObjectsMatcher<TKey, TValue, TSelf>
    {
        /// <summary>
        /// The static field is separate for each closed generic type, so each TSelf has its own
        /// map. Keys are unique, and AddPair on an existing key replaces its value.
        /// </summary>
        private static readonly Dictionary<TKey, TValue> _pairs = new Dictionary<TKey, TValue>();

        public static void AddPair(TKey key, TValue value)
        {
            // Null keys are ignored because a Dictionary cannot hold them.
            if (key != null)
            {
                _pairs[key] = value;
            }
        }

        public static void RemovePair(TKey key)
        {
            if (key != null)
            {
                _pairs.Remove(key);
            }
        }

        public static bool GetMatch(TKey key, out TValue value)
        {
            value = default(TValue);
            // Gives false and default(TValue) for a null or unknown key.
            return key != null && _pairs.TryGetValue(key, out value);
        }
    }

    /// <summary>The scene's objects of one type, found by name.</summary>
    public class SceneObjectsCollection<T> : MonoSingleton<SceneObjectsCollection<T>>, IAutoCreatedSingleton where T : Component
    {
        /// <summary>
        /// Caches name lookups; an entry that is null or destroyed triggers a new scene search on
        /// the next lookup.
        /// </summary>
        private readonly Dictionary<string, T> _objects = new Dictionary<string, T>();

        public T FindObject(string objectName, bool mustBeFound = true)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return null;
            }
            if (!_objects.TryGetValue(objectName, out var found) || found == null)
            {
                found = null;
                // Takes the first object whose name matches exactly, case-sensitively, among the
                // objects FindObjectsOfType returns, which by default leaves out inactive ones.
                foreach (var candidate in FindObjectsOfType<T>())
                {
                    if (candidate.name == objectName)
                    {
                        found = candidate;
                        break;
                    }
                }
                _objects[objectName] = found;
            }
            // A missing object is logged only when mustBeFound is set; null is returned either
            // way.
            if (found == null && mustBeFound)
            {
                Debug.LogError("SceneObjectsCollection<" + typeof(T).Name + ">: no object named " + objectName);
            }
            return found;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomVector2Attribute : PropertyAttribute
    {
        /// <summary>
        /// The constructor arguments are not stored on the attribute.
        /// </summary>
        public CustomVector2Attribute(string label, string xLabel, string yLabel)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OneLinePairAttribute : PropertyAttribute
    {
        public OneLinePairAttribute(string first, string second)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMaskAttribute : PropertyAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NonEditableAttribute : PropertyAttribute
    {
    }
}
