/*
 * Authoring asset for an FSM event. It holds the success and fail trigger definitions, their
 * counts, the chance, delay and cooldown settings, the chapters it belongs to, and the node graph
 * to run. GameEventFSM reads all of these through the read-only properties.
 */
using FSM;
using UnityEngine;

namespace FieldHospital {
[CreateAssetMenu(fileName = "FSMEvent", menuName = "BL/Gameplay/FSM Event")]
public class GameEventFSMObject : ScriptableObject {
    /// <summary>
    /// One trigger definition. It holds its type, whether it is required, and named typed
    /// properties read by the trigger when it initializes.
    /// </summary>
    [System.Serializable]
    public class TriggerData {
        public GameEvent.TriggerType trigger;
        public string name;
        public bool required;
        public Property[] properties;
        [System.Serializable]
        public struct Property
        {
            public enum Type
            {
                Int,
                Bool,
                String,
                Enum
            }
            public string name;
            public Type type;
            public int intValue;
            public string stringValue;
        }

        /// <summary>
        /// Returns the first property with the given name, or 0 if there is none.
        /// </summary>
        public int GetIntParam(string param) {
            for (int i = 0; i < properties.Length; ++i) {
                if (properties[i].name == param) {
                    return properties[i].intValue;
                }
            }
            return 0;
        }

        public bool GetBoolParam(string param) {
            for (int i = 0; i < properties.Length; ++i) {
                if (properties[i].name == param) {
                    // Bools are stored in intValue. Only 1 reads as true, and any other value, or
                    // a missing name, gives false.
                    return properties[i].intValue == 1;
                }
            }
            return false;
        }

        public string GetStringParam(string param) {
            for (int i = 0; i < properties.Length; ++i) {
                if (properties[i].name == param) {
                    return properties[i].stringValue;
                }
            }
            // A missing name gives null.
            return null;
        }
    }

    [SerializeField] private TriggerData[] triggers;
    [SerializeField] private TriggerData[] failTriggers;
    [SerializeField] private int triggerCount;
    [SerializeField] private int failTriggerCount;
    [SerializeField] private int triggerChance;
    [SerializeField] private int triggerDelay;
    [SerializeField] private int recheckCooldown;
    [SerializeField] private int refireCooldown;
    [SerializeField] private bool oneTime;
    [SerializeField] private bool onboarding;
    [SerializeField] private string chaptersMask;
    [SerializeField] private ScriptableParentNode node;

    private string _name;

    public string Name {
        get {
            // Caches the Unity object name on first read.
            if (string.IsNullOrEmpty(_name)) {
                _name = name;
            }
            return _name;
        }
    }

    public TriggerData[] Triggers { get { return triggers; } }
    public TriggerData[] FailTriggers { get { return failTriggers; } }
    public int TriggerCount { get { return triggerCount; } }
    public int FailTriggerCount { get { return failTriggerCount; } }
    public int TriggerChance { get { return triggerChance; } }
    public int TriggerDelay { get { return triggerDelay; } }
    public int RecheckCooldown { get { return recheckCooldown; } }

    public int RefireCooldown {
        get {
            // A refire cooldown of 0 falls back to the recheck cooldown. For example, recheck 10
            // with refire 0 gives 10.
            return refireCooldown == 0 ? recheckCooldown : refireCooldown;
        }
    }

    public bool OneTime { get { return oneTime; } }
    public bool Onboarding { get { return onboarding; } }

    public ScriptableParentNode FSM { get { return node; } }

    public bool IsChapterCompatible(string chapter) {
        // An event with no mask belongs to no chapter.
        if (string.IsNullOrEmpty(chaptersMask)) {
            return false;
        }
        // A plain substring test, so any mask that contains the chapter string passes.
        return chaptersMask.Contains(chapter);
    }

}
}
