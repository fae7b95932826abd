/*
 * Pools events and triggers in one stack per enum value, keyed by the value's int. The stacks are
 * built lazily on the first Get call. Get pops a pooled object or creates a new one through the
 * type mapped by the GetInstanceType extension. Return pushes the object back in whatever state it
 * is in, so callers must initialize it again.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
/// <summary>
/// Хранит пулы объектов всех рабочих сущностей для оптимизации работы
/// </summary>
public static class GameEventFactory {
    private static Dictionary<int, Stack<GameEvent>> _eventsPool;
    private static Dictionary<int, Stack<GameEventTrigger>> _triggersPool;

    public static GameEvent GetEvent(GameEvent.EventType type) {
        EnsurePoolsExist();
        Stack<GameEvent> stack = _eventsPool[(int)type];
        if (stack.Count > 0) {
            return stack.Pop();
        }
        return Activator.CreateInstance(type.GetInstanceType()) as GameEvent;
    }

    public static void ReturnEvent(GameEvent gEvent) {
        _eventsPool[(int)gEvent.EnumType].Push(gEvent);
    }

    public static GameEventTrigger GetTrigger(GameEvent.TriggerType type) {
        EnsurePoolsExist();
        Stack<GameEventTrigger> stack = _triggersPool[(int)type];
        if (stack.Count > 0) {
            return stack.Pop();
        }
        return Activator.CreateInstance(type.GetInstanceType()) as GameEventTrigger;
    }

    public static void ReturnTrigger(GameEventTrigger trigger) {
        _triggersPool[(int)trigger.EnumType].Push(trigger);
    }

    private static void EnsurePoolsExist() {
        // Only the trigger pool is checked, because both dictionaries are built together.
        if (_triggersPool != null) {
            return;
        }
        var ev = Enum.GetValues(typeof(GameEvent.EventType)) as GameEvent.EventType[];
        _eventsPool = new Dictionary<int, Stack<GameEvent>>(ev.Length);
        for(int i = 0; i<ev.Length; i++) {
            // Each stack starts with room for 10 objects.
            _eventsPool[(int)ev[i]] = new Stack<GameEvent>(10);
        }
        var t = Enum.GetValues(typeof(GameEvent.TriggerType)) as GameEvent.TriggerType[];
        _triggersPool = new Dictionary<int, Stack<GameEventTrigger>>(t.Length);
        for(int i = 0; i<t.Length; i++) {
            _triggersPool[(int)t[i]] = new Stack<GameEventTrigger>(10);
        }
    }
}
}
