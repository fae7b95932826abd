/*
 * Keeps reusable instances in two kinds of pool: named pools of GameObjects built from registered
 * prefabs, and per-type pools of plain objects such as collections. GetFromPool pops an inactive
 * free instance of a name, or instantiates that name's prefab and tags it with a PoolableObject
 * that records the name and whether it is taken. ReturnToPool deactivates the instance and pushes
 * it on the free stack of its PoolName. A prefab must be registered before a name with no free
 * instances is requested. The generic pool clears returned objects and gives them back by runtime
 * type. All state is static, so every caller shares the same pools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Base
{
    /// <summary>
    /// Implemented by behaviours on a pooled prefab that need a handle to their PoolableObject;
    /// GetFromPool calls AssignPoolable on each one, inactive children included, only when the
    /// instance is first created, not when it is reused.
    /// </summary>
    public interface IAutoPoolable
    {
        PoolableObject Poolable { get; }

        void AssignPoolable(PoolableObject poolable);
    }

    /// <summary>
    /// Added to every pooled instance: Taken is true between GetFromPool and ReturnToPool, and
    /// PoolName selects the free stack the instance returns to.
    /// </summary>
    public class PoolableObject : MonoBehaviour
    {
        public bool Taken { get; internal set; }

        public GameObject Parent => gameObject;

        public string PoolName { get; internal set; }
    }

    public static class ObjectPool
    {
        public static RaycastHit[] hitsPool = new RaycastHit[64];

        /// <summary>
        /// Pool name to the prefab that is instantiated when that pool has no free instance.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Pool name to inactive instances waiting for reuse; each stack is created on the first
        /// return under its name.
        /// </summary>
        private static readonly Dictionary<string, Stack<PoolableObject>> _free = new Dictionary<string, Stack<PoolableObject>>();

        /// <summary>
        /// Keyed by the runtime type of returned objects, which must equal typeof(T) in
        /// GetFromGenericPool for an object to be reused.
        /// </summary>
        private static readonly Dictionary<Type, Stack<object>> _generic = new Dictionary<Type, Stack<object>>();

        /// <summary>
        /// Caches the reflected parameterless Clear per type, a null included when the type has
        /// none, so each type is looked up only once.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> _clearMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>Registers the prefab a named pool is filled from (done by the host, as the scene's pool settings would).</summary>
        public static void RegisterPrefab(string poolName, GameObject prefab)
        {
            _prefabs[poolName] = prefab;
        }

        /// <summary>
        /// Returns an active instance marked taken, or null when no free instance exists and no
        /// live prefab is registered for the name.
        /// </summary>
        public static PoolableObject GetFromPool(string poolName)
        {
            if (_free.TryGetValue(poolName, out var stack))
            {
                while (stack.Count > 0)
                {
                    var pooled = stack.Pop();
                    // Unity's == reports destroyed objects as null, so an instance destroyed while
                    // pooled is dropped and the loop tries the next one.
                    if (pooled != null)
                    {
                        pooled.Taken = true;
                        pooled.gameObject.SetActive(true);
                        return pooled;
                    }
                }
            }
            if (!_prefabs.TryGetValue(poolName, out var prefab) || prefab == null)
            {
                Debug.LogError("ObjectPool: no prefab registered for pool '" + poolName + "'");
                return null;
            }
            var instance = UnityEngine.Object.Instantiate(prefab);
            // The object's name is only a label; returning to the pool uses PoolName.
            instance.name = poolName;
            // Reuses a PoolableObject the prefab already carries, else adds one.
            var poolable = instance.GetComponent<PoolableObject>();
            if (poolable == null)
            {
                poolable = instance.AddComponent<PoolableObject>();
            }
            poolable.PoolName = poolName;
            poolable.Taken = true;
            foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is IAutoPoolable autoPoolable)
                {
                    autoPoolable.AssignPoolable(poolable);
                }
            }
            instance.SetActive(true);
            return poolable;
        }

        public static void ReturnToPool(PoolableObject poolable)
        {
            // Null instances and instances already returned are ignored, so a second return cannot
            // push the same instance twice.
            if (poolable == null || !poolable.Taken)
            {
                return;
            }
            poolable.Taken = false;
            poolable.gameObject.SetActive(false);
            // A null PoolName is filed under an empty-string key because Dictionary throws on a
            // null key.
            if (!_free.TryGetValue(poolable.PoolName ?? "", out var stack))
            {
                stack = new Stack<PoolableObject>();
                _free[poolable.PoolName ?? ""] = stack;
            }
            stack.Push(poolable);
        }

        /// <summary>
        /// For holders of a PoolableObject; a null Poolable is then ignored by the overload above.
        /// </summary>
        public static void ReturnToPool(IAutoPoolable poolable)
        {
            if (poolable != null)
            {
                ReturnToPool(poolable.Poolable);
            }
        }

        /// <summary>
        /// Does no clearing, because ReturnToGenericPool empties objects before it keeps them.
        /// Objects returned under a derived runtime type are not found when T is their base type.
        /// </summary>
        public static T GetFromGenericPool<T>() where T : class, new()
        {
            if (_generic.TryGetValue(typeof(T), out var stack) && stack.Count > 0)
            {
                return (T)stack.Pop();
            }
            return new T();
        }

        /// <summary>Empties the collection and keeps it for the next GetFromGenericPool of its type; false if it was null or already kept.</summary>
        public static bool ReturnToGenericPool<T>(T obj) where T : class
        {
            if (obj == null)
            {
                return false;
            }
            var type = obj.GetType();
            // Lists and dictionaries are cleared through their non-generic interfaces; other
            // types, such as HashSet<T>, reach the reflected Clear.
            if (obj is IList list)
            {
                list.Clear();
            }
            else if (obj is IDictionary dictionary)
            {
                dictionary.Clear();
            }
            else
            {
                if (!_clearMethods.TryGetValue(type, out var clear))
                {
                    clear = type.GetMethod("Clear", Type.EmptyTypes);
                    _clearMethods[type] = clear;
                }
                // A type without a public parameterless Clear is kept as it is.
                clear?.Invoke(obj, null);
            }
            if (!_generic.TryGetValue(type, out var stack))
            {
                stack = new Stack<object>();
                _generic[type] = stack;
            }
            // The object has already been cleared at this point, even when this check rejects it
            // as already kept.
            if (stack.Contains(obj))
            {
                return false;
            }
            stack.Push(obj);
            return true;
        }
    }
}
