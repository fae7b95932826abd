/*
 * Registers named scene markers in a static list while they are enabled, so other code can look
 * one up by GameObject name and sample a point near it. GetPoint returns the marker position, or a
 * random point in the horizontal XZ plane within randomisationRadius. ExecuteInEditMode makes
 * OnEnable run in the editor too, so the registry and PositionNames are filled outside play mode
 * as well.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    [ExecuteInEditMode]
    public class EventPosition : MonoBehaviour
    {
        private enum IconType
        {
            Event,
            Spawn,
            Waypoint,
            Strike
        }

        [SerializeField]
        private IconType icon;
        [SerializeField]
        private float randomisationRadius;


        static List<EventPosition> _positions;

        static string[] _positionNames;
        public static string[] PositionNames
        {
            get
            {
                // Null until any marker has been enabled.
                if (_positions == null) return null;
                // The cached names are rebuilt only when the count differs, so a change that keeps
                // the count returns the earlier array.
                if (_positionNames == null || _positionNames.Length != _positions.Count)
                {
                    _positionNames = new string[_positions.Count];
                    for (int i = 0; i < _positions.Count; i++)
                    {
                        _positionNames[i] = _positions[i].name;
                    }
                }
                return _positionNames;
            }
        }

        public float Radius => randomisationRadius;
        /// <summary>
        /// Null when the marker's GameObject has no CutsceneCamera component.
        /// </summary>
        public CutsceneCamera CutsceneCamera { get; private set; }

        void Awake()
        {
            CutsceneCamera = GetComponent<CutsceneCamera>();
        }

        void OnEnable()
        {
            if (_positions == null)
            {
                _positions = new List<EventPosition>();
            }

            if (!_positions.Contains(this))
            {
                _positions.Add(this);
            }
        }

        void OnDisable()
        {
            if (_positions == null) return;
            _positions.Remove(this);
        }

        /// <summary>
        /// Returns the first enabled marker with that name; ignoreError lets optional lookups fail
        /// without logging.
        /// </summary>
        public static EventPosition GetPosition(string marker, bool ignoreError = false)
        {
            if (_positions != null && _positions.Count > 0)
            {
                for (int i = 0; i < _positions.Count; i++)
                {
                    if (_positions[i].name == marker)
                    {
                        return _positions[i];
                    }
                }
            }

            if (!ignoreError)
            {
                Debug.LogError("Found no event position " + marker + "!");
            }

            return null;
        }

        public static Vector3 GetPoint(string marker)
        {
            var position = GetPosition(marker);
            // A missing marker yields the world origin rather than null.
            if (position == null) return Vector3.zero;
            return position.GetPoint();
        }

        public Vector3 GetPoint()
        {
            // A zero radius returns the exact position without drawing random numbers.
            if (Mathf.Approximately(randomisationRadius, 0f)) return transform.position;

            float angle = Random.Range(0f, 2f * Mathf.PI);
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            // Distance is uniform in [0, radius], so points gather toward the centre; with radius
            // 4, angle π/2 and distance 2, the result is position + (0, 0, 2).
            return transform.position + offset * Random.Range(0f, randomisationRadius);
        }
    }
}
