/*
 * Provides three lazily created single-instance holders, each with a separate static field per
 * closed generic type. Singleton<T> builds a plain object through Activator. MonoSingleton<T>
 * finds the scene's component, or creates a GameObject for types marked IAutoCreatedSingleton; its
 * Awake keeps the first instance and destroys later copies. ScriptableSingleton<T> loads a
 * Resources asset named after the type, or creates an empty one, and calls Initialize on it once.
 */
using System;
using UnityEngine;

namespace Base
{
    public class Singleton<T> where T : class
    {
        private static T _instance;

        /// <summary>
        /// Create builds only while the field is null, so every call after the first returns the
        /// same object.
        /// </summary>
        public static T Instance => _instance ?? Create();

        public static T Create()
        {
            if (_instance == null)
            {
                // The true argument lets Activator use a private or protected parameterless
                // constructor; a T with no parameterless constructor throws here.
                _instance = (T)Activator.CreateInstance(typeof(T), true);
            }
            return _instance;
        }
    }

    /// <summary>Marks a MonoSingleton that needs no scene setup: its Instance is created on first use.</summary>
    public interface IAutoCreatedSingleton
    {
    }

    /// <summary>The scene's one component of type T: Instance finds it (null when the scene has none).</summary>
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        private static T _instance;

        /// <summary>
        /// Does not search the scene: false until Instance or Awake has assigned the field, and
        /// again after OnDestroy clears it.
        /// </summary>
        public static bool Exists => _instance != null;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The default FindObjectOfType skips inactive objects, so a singleton on an
                    // inactive GameObject is not found.
                    _instance = UnityEngine.Object.FindObjectOfType<T>();
                    if (_instance == null && typeof(IAutoCreatedSingleton).IsAssignableFrom(typeof(T)))
                    {
                        // On the new active GameObject, Awake runs inside AddComponent and assigns
                        // this same instance.
                        _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Overrides must call base.Awake, or the instance is never registered and duplicates
        /// survive.
        /// </summary>
        public virtual void Awake()
        {
            if (_instance == null)
            {
                _instance = (T)this;
            }
            else if (_instance != this)
            {
                Debug.LogWarning("Second " + typeof(T).Name + " destroyed");
                // Destroys the duplicate's whole GameObject, not only the component.
                Destroy(gameObject);
            }
        }

        public virtual void OnDestroy()
        {
            // ReferenceEquals avoids Unity's overloaded ==, and a destroyed duplicate leaves the
            // registered instance in place.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }

    /// <summary>A data asset with one instance: loaded from Resources under the type's name, else created empty.</summary>
    public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load<T>(typeof(T).Name);
                    if (_instance == null)
                    {
                        _instance = CreateInstance<T>();
                    }
                    // Runs once per load, on the loaded asset or on the fresh empty instance.
                    _instance.Initialize();
                }
                return _instance;
            }
        }

        protected virtual void Initialize()
        {
        }
    }
}
