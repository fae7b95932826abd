/*
 * Maps input action names to sprites for on-screen button prompts. It builds a lookup from the
 * serialized action list, on Awake or on first use, and falls back to the default sprite for any
 * action not in the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    [CreateAssetMenu(menuName = "BL/ControllerIcons", fileName = "ControllerIcons")]
    public class ControllerIcons : ScriptableObject
    {
        [SerializeField] private Sprite defaultIcon;
        [SerializeField] private ActionIcon[] actions;

        [System.NonSerialized] private Dictionary<string, Sprite> cache;

        private void Awake()
        {
            LoadData();
        }

        private void LoadData()
        {
            // Reuses the existing dictionary and clears it, so a reload leaves no stale entries
            // behind. Dictionary.Add throws if two entries share the same action name.
            cache = cache ?? new Dictionary<string, Sprite>(actions.Length);
            cache.Clear();

            foreach (ActionIcon actionIcon in actions)
            {
                cache.Add(actionIcon.Action, actionIcon.Icon);
            }
        }

        public Sprite GetIcon(string action)
        {
            // The non-serialized cache can be null or empty when Awake has not filled it, so it is
            // rebuilt here on demand.
            if (cache == null || cache.Count == 0)
            {
                LoadData();
            }

            if (!cache.TryGetValue(action, out Sprite iconSprite))
            {
                iconSprite = defaultIcon;
            }

            return iconSprite;
        }

        [System.Serializable]
        private struct ActionIcon
        {
            [SerializeField, InputMapping("UI")]
            public string Action;
            public Sprite Icon;
        }
    }
}
