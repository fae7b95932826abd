/*
 * Provides lightweight events with subscriber lists. Every event takes parameterless handlers and
 * handlers that receive the event itself, and InvokeSelf runs both after any typed handlers. The
 * generic Event types keep typed handlers in EventSubscribers, where a handler can be keyed on a
 * value of the first argument, and then it runs only when Invoke's first argument equals that key.
 * Invoke updates the public lastParam fields before any handler runs, and handlers run
 * synchronously in subscription order over a snapshot, so changes made during an invocation apply
 * from the next one. The += and -= operators forward to Subscribe and Unsubscribe and return the
 * same instance.
 */
using System;
using System.Collections.Generic;

namespace Base.Events
{
    public abstract class EventBase
    {
        /// <summary>
        /// Handlers that receive the event itself; they run after the plain handlers.
        /// </summary>
        private readonly List<Action<EventBase>> _selfSubscribers = new List<Action<EventBase>>();

        private readonly List<Action> _plainSubscribers = new List<Action>();

        // Handlers without parameters, which any event accepts.
        public void Subscribe(Action callback)
        {
            // Null is ignored; the same delegate can be added twice and then runs twice.
            if (callback != null)
            {
                _plainSubscribers.Add(callback);
            }
        }

        /// <summary>
        /// List.Remove drops only the first equal delegate, so one call undoes one Subscribe.
        /// </summary>
        public void Unsubscribe(Action callback)
        {
            _plainSubscribers.Remove(callback);
        }

        public void SubscribeSelf(Action<EventBase> callback)
        {
            if (callback != null)
            {
                _selfSubscribers.Add(callback);
            }
        }

        public void UnsubscribeSelf(Action<EventBase> callback)
        {
            _selfSubscribers.Remove(callback);
        }

        /// <summary>
        /// The Count checks avoid copying an empty list.
        /// </summary>
        protected void InvokeSelf()
        {
            if (_plainSubscribers.Count > 0)
            {
                foreach (var callback in _plainSubscribers.ToArray())
                {
                    callback();
                }
            }
            if (_selfSubscribers.Count > 0)
            {
                foreach (var callback in _selfSubscribers.ToArray())
                {
                    callback(this);
                }
            }
        }
    }

    /// <summary>Subscriber list of one event; a keyed subscriber only hears invocations whose first argument equals its key.</summary>
    internal sealed class EventSubscribers<TKey, TCallback> where TCallback : Delegate
    {
        /// <summary>
        /// An entry with Keyed false matches every invocation; its Key is left at default and
        /// ignored.
        /// </summary>
        private struct Entry
        {
            public bool Keyed;
            public TKey Key;
            public TCallback Callback;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public void Add(TCallback callback)
        {
            if (callback != null)
            {
                _entries.Add(new Entry { Callback = callback });
            }
        }

        public void Add(TKey key, TCallback callback)
        {
            if (callback != null)
            {
                _entries.Add(new Entry { Keyed = true, Key = key, Callback = callback });
            }
        }

        /// <summary>
        /// Matches only unkeyed entries; a keyed subscription must be removed with its key.
        /// </summary>
        public void Remove(TCallback callback)
        {
            int index = _entries.FindIndex(e => !e.Keyed && Equals(e.Callback, callback));
            if (index >= 0)
            {
                _entries.RemoveAt(index);
            }
        }

        public void Remove(TKey key, TCallback callback)
        {
            // Keys are compared with the static object.Equals, so two equal strings match, and a
            // null key matches a null key.
            int index = _entries.FindIndex(e => e.Keyed && Equals(e.Key, key) && Equals(e.Callback, callback));
            if (index >= 0)
            {
                _entries.RemoveAt(index);
            }
        }

        public void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Returns a new list so the caller iterates a snapshot. A handler keyed on 3 is returned
        /// for firstArg 3 but not for 4, and unkeyed handlers are always returned.
        /// </summary>
        public List<TCallback> Matching(TKey firstArg)
        {
            var list = new List<TCallback>(_entries.Count);
            foreach (var entry in _entries)
            {
                if (!entry.Keyed || Equals(entry.Key, firstArg))
                {
                    list.Add(entry.Callback);
                }
            }
            return list;
        }
    }

    public class Event : EventBase
    {
        public void Invoke()
        {
            InvokeSelf();
        }

        /// <summary>
        /// Subscribing through a null field throws, so the event object must already exist.
        /// </summary>
        public static Event operator +(Event e, Action callback)
        {
            e.Subscribe(callback);
            return e;
        }

        /// <summary>
        /// Removes only a parameterless handler added with Subscribe(Action).
        /// </summary>
        public static Event operator -(Event e, Action callback)
        {
            e.Unsubscribe(callback);
            return e;
        }
    }

    public class Event<T1> : EventBase
    {
        /// <summary>
        /// Typed handlers only; the parameterless and self handlers live in EventBase's separate
        /// lists.
        /// </summary>
        private readonly EventSubscribers<T1, Action<T1>> _subscribers = new EventSubscribers<T1, Action<T1>>();

        /// <summary>
        /// Holds the argument of the latest Invoke, and default(T1) before the first one.
        /// </summary>
        public T1 lastParam;

        public void Subscribe(Action<T1> callback) => _subscribers.Add(callback);

        /// <summary>
        /// The handler runs only for invocations whose argument equals key.
        /// </summary>
        public void Subscribe(T1 key, Action<T1> callback) => _subscribers.Add(key, callback);

        public void Unsubscribe(Action<T1> callback) => _subscribers.Remove(callback);

        public void Unsubscribe(T1 key, Action<T1> callback) => _subscribers.Remove(key, callback);

        /// <summary>
        /// Called with no argument, it passes default(T1), so on an Event&lt;int&gt; a handler
        /// keyed on 0 also runs.
        /// </summary>
        public void Invoke(T1 arg0 = default)
        {
            lastParam = arg0;
            foreach (var callback in _subscribers.Matching(arg0))
            {
                callback(arg0);
            }
            // Parameterless and self handlers run after every typed handler.
            InvokeSelf();
        }

        public static Event<T1> operator +(Event<T1> e, Action<T1> callback)
        {
            e.Subscribe(callback);
            return e;
        }

        /// <summary>
        /// Removes only an unkeyed subscription; a keyed one needs Unsubscribe(key, callback).
        /// </summary>
        public static Event<T1> operator -(Event<T1> e, Action<T1> callback)
        {
            e.Unsubscribe(callback);
            return e;
        }
    }

    public class Event<T1, T2> : EventBase
    {
        private readonly EventSubscribers<T1, Action<T1, T2>> _subscribers = new EventSubscribers<T1, Action<T1, T2>>();

        public T1 lastParam1;

        public T2 lastParam2;

        public void Subscribe(Action<T1, T2> callback) => _subscribers.Add(callback);

        /// <summary>
        /// The key is compared with the first argument only; the second argument is just passed on.
        /// </summary>
        public void Subscribe(T1 key, Action<T1, T2> callback) => _subscribers.Add(key, callback);

        public void Unsubscribe(Action<T1, T2> callback) => _subscribers.Remove(callback);

        public void Unsubscribe(T1 key, Action<T1, T2> callback) => _subscribers.Remove(key, callback);

        /// <summary>
        /// The lastParam fields are set before the handlers run, so a handler reading them sees the
        /// current call.
        /// </summary>
        public void Invoke(T1 arg1 = default, T2 arg2 = default)
        {
            lastParam1 = arg1;
            lastParam2 = arg2;
            foreach (var callback in _subscribers.Matching(arg1))
            {
                callback(arg1, arg2);
            }
            InvokeSelf();
        }

        public static Event<T1, T2> operator +(Event<T1, T2> e, Action<T1, T2> callback)
        {
            e.Subscribe(callback);
            return e;
        }

        public static Event<T1, T2> operator -(Event<T1, T2> e, Action<T1, T2> callback)
        {
            e.Unsubscribe(callback);
            return e;
        }
    }

    public class Event<T1, T2, T3> : EventBase
    {
        private readonly EventSubscribers<T1, Action<T1, T2, T3>> _subscribers = new EventSubscribers<T1, Action<T1, T2, T3>>();

        public T1 lastParam1;

        public T2 lastParam2;

        public T3 lastParam3;

        public void Subscribe(Action<T1, T2, T3> callback) => _subscribers.Add(callback);

        /// <summary>
        /// As in the other events, the key is matched against the first argument only.
        /// </summary>
        public void Subscribe(T1 key, Action<T1, T2, T3> callback) => _subscribers.Add(key, callback);

        public void Unsubscribe(Action<T1, T2, T3> callback) => _subscribers.Remove(callback);

        public void Unsubscribe(T1 key, Action<T1, T2, T3> callback) => _subscribers.Remove(key, callback);

        public void Invoke(T1 arg1 = default, T2 arg2 = default, T3 arg3 = default)
        {
            lastParam1 = arg1;
            lastParam2 = arg2;
            lastParam3 = arg3;
            foreach (var callback in _subscribers.Matching(arg1))
            {
                callback(arg1, arg2, arg3);
            }
            InvokeSelf();
        }

        public static Event<T1, T2, T3> operator +(Event<T1, T2, T3> e, Action<T1, T2, T3> callback)
        {
            e.Subscribe(callback);
            return e;
        }

        public static Event<T1, T2, T3> operator -(Event<T1, T2, T3> e, Action<T1, T2, T3> callback)
        {
            e.Unsubscribe(callback);
            return e;
        }
    }

    public class Event<T1, T2, T3, T4> : EventBase
    {
        private readonly EventSubscribers<T1, Action<T1, T2, T3, T4>> _subscribers = new EventSubscribers<T1, Action<T1, T2, T3, T4>>();

        public T1 lastParam1;

        public T2 lastParam2;

        public T3 lastParam3;

        public void Subscribe(Action<T1, T2, T3, T4> callback) => _subscribers.Add(callback);

        /// <summary>
        /// The key filters on the first argument; the other three arguments are passed through
        /// unchanged.
        /// </summary>
        public void Subscribe(T1 key, Action<T1, T2, T3, T4> callback) => _subscribers.Add(key, callback);

        public void Unsubscribe(Action<T1, T2, T3, T4> callback) => _subscribers.Remove(callback);

        public void Unsubscribe(T1 key, Action<T1, T2, T3, T4> callback) => _subscribers.Remove(key, callback);

        public void Invoke(T1 arg1 = default, T2 arg2 = default, T3 arg3 = default, T4 arg4 = default)
        {
            lastParam1 = arg1;
            lastParam2 = arg2;
            lastParam3 = arg3;
            foreach (var callback in _subscribers.Matching(arg1))
            {
                callback(arg1, arg2, arg3, arg4);
            }
            InvokeSelf();
        }

        public static Event<T1, T2, T3, T4> operator +(Event<T1, T2, T3, T4> e, Action<T1, T2, T3, T4> callback)
        {
            e.Subscribe(callback);
            return e;
        }

        public static Event<T1, T2, T3, T4> operator -(Event<T1, T2, T3, T4> e, Action<T1, T2, T3, T4> callback)
        {
            e.Unsubscribe(callback);
            return e;
        }
    }

    /// <summary>Base of the game's event holder classes.</summary>
    public abstract class EventsHolder
    {
    }
}
