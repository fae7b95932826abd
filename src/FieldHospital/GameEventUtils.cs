/*
 * Extension mapping each EventType value to its concrete class, used by GameEventFactory to create
 * events. An unmapped value logs an error and returns null.
 */
using System;
using UnityEngine;

namespace FieldHospital {
public static class GameEventUtils {
    public static Type GetInstanceType(this GameEvent.EventType enumType) {
        switch (enumType) {
            case GameEvent.EventType.Quest:
                return typeof(GameEventQuest);
            case GameEvent.EventType.FSM:
                return typeof(GameEventFSM);
            default:
                Debug.LogError(string.Format("GameEvent type {0} not initialized", enumType.ToString()));
                return null;
        }
    }
}
}
