/*
 * Keeps a static registry of enabled EventObject components so GetObject can find one by its
 * GameObject name, and after each save load turns every direct child on or off from the TempData
 * flag named after the object.
 */
using System.Collections.Generic;
using static Base.Events.Generic;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class EventObject : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and created on first enable; with duplicate names, GetObject
        /// returns the earliest registered.
        /// </summary>
        static List<EventObject> _objects;

        void OnEnable()
        {
            if (_objects == null)
            {
                _objects = new List<EventObject>();
            }

            if (!_objects.Contains(this))
            {
                _objects.Add(this);
            }

            // Subscribed on every enable and removed in both OnDisable and OnDestroy, so a
            // disabled object misses load updates.
            SaveState.OnLoad += OnGameLoaded;
        }

        void OnDisable()
        {
            SaveState.OnLoad -= OnGameLoaded;

            if (_objects == null) return;
            _objects.Remove(this);
        }

        void OnDestroy()
        {
            SaveState.OnLoad -= OnGameLoaded;
        }

        void OnGameLoaded()
        {
            var isActive = TempData.GetFlag(name);

            foreach (Transform child in transform)
            {
                // Only direct children are toggled; the EventObject itself stays active and
                // registered.
                child.gameObject.SetActive(isActive);
            }
        }

        public static GameObject GetObject(string marker)
        {
            if (_objects != null && _objects.Count > 0)
            {
                for (int i = 0; i < _objects.Count; i++)
                {
                    if (_objects[i].name == marker)
                    {
                        return _objects[i].gameObject;
                    }
                }
            }

            // A miss logs an error and returns null, so callers must handle null.
            Debug.LogError("Found no event object " + marker + "!");

            return null;
        }
    }
}
