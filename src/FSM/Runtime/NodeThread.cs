/*
 * Represents one run of a graph. Fire methods register the thread with NodeTicker and start nodes,
 * and all node code goes through Run, which sets Current and logs exceptions instead of throwing
 * them. Nodes keep the thread alive by ticking, waiting or subscribing to events. EndThread runs
 * the end actions, drops every subscription and list, unregisters the thread and raises OnEnd. The
 * thread also holds per-kind node state and named variables, and answers the save system's
 * questions about which nodes are active.
 */
using System;
using System.Collections.Generic;
using Base;
using Base.Events;
using UnityEngine;

namespace FSM
{
    // One run of a graph: which nodes tick, wait or listen to events, the state nodes saved in it, and its own variables.
    public class NodeThread : ICommunicateChoiceCallback
    {
        /// <summary>
        /// Each member's integer value indexes _values, so the five members must match that array's
        /// size.
        /// </summary>
        public enum ValueKind
        {
            String,
            Number,
            Flag,
            Object,
            Vector
        }

        /// <summary>
        /// Shared by all threads and never lowered. It is the id the next GetThread will try.
        /// </summary>
        private static int _nextID = 1;

        /// <summary>
        /// One dictionary per ValueKind, holding node state and created in the constructor.
        /// </summary>
        private readonly Dictionary<string, object>[] _values = new Dictionary<string, object>[5];
        /// <summary>
        /// Thread variables, kept apart from node state. Only ForceEndThread with clearData empties
        /// them.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        private readonly Dictionary<string, float> _numbers = new Dictionary<string, float>();
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private readonly List<ITickableNode> _ticking = new List<ITickableNode>();
        private readonly List<IRareTickableNode> _rareTicking = new List<IRareTickableNode>();
        private readonly List<Node> _waiting = new List<Node>();
        private readonly List<IOnThreadEndAction> _onEndActions = new List<IOnThreadEndAction>();
        /// <summary>
        /// For each event and node, stores the wrapper handler given to the event, so the same
        /// delegate can be unsubscribed later.
        /// </summary>
        private readonly Dictionary<EventBase, Dictionary<Node, Action<EventBase>>> _subscriptions = new Dictionary<EventBase, Dictionary<Node, Action<EventBase>>>();
        /// <summary>
        /// Nodes that have begun in this thread. ForceEndThread disposes them.
        /// </summary>
        private readonly List<Node> _begun = new List<Node>();
        /// <summary>
        /// Read by the ticker through AutoCollect. Turning it off lets an idle thread stay
        /// registered.
        /// </summary>
        private bool _autoCollect = true;
        /// <summary>
        /// Set while the thread is ending so a second ForceEndThread does nothing. Prepare clears
        /// it when the thread is fired again.
        /// </summary>
        private bool _ending;

        /// <summary>
        /// Set only inside Run and restored afterwards, so it names the thread whose node code is
        /// executing.
        /// </summary>
        public static NodeThread Current { get; private set; }

        public int ThreadID { get; private set; }
        internal bool Running { get; private set; }
        private string GraphName { get; set; }

        public event Action OnEnd;

        // The choice prompt the thread has open (it is the prompt's callback): the node that opened it and what it shows.
        public Node CallbackNode { get; private set; }
        public string Header { get; private set; }
        public string Body { get; private set; }
        public Sprite Image { get; private set; }
        public int Timer { get; private set; }

        /// <summary>
        /// Each call replaces the whole prompt. Image and timer fall back to null and 0.
        /// </summary>
        public void SetChoicePrompt(Node node, string header, string body, Sprite image = null, int timer = 0)
        {
            CallbackNode = node;
            Header = header;
            Body = body;
            Image = image;
            Timer = timer;
        }

        private NodeThread(int id)
        {
            ThreadID = id;
            // Keeps the counter above every id in use: restoring id 7 makes the next GetThread use
            // at least 8.
            _nextID = Mathf.Max(_nextID, id + 1);
            for (int i = 0; i < _values.Length; i++)
            {
                _values[i] = new Dictionary<string, object>();
            }
        }

        public static NodeThread GetThread()
        {
            // With _nextID at 3, the new thread gets id 3 and its constructor raises the counter
            // to 4.
            return CreateThread(_nextID);
        }

        // A thread restored from a save keeps its id; a running thread that has it gets a new one.
        internal static NodeThread CreateThread(int id)
        {
            // On a clash, the running thread is renumbered. If it holds id 5 and _nextID is 5, the
            // counter becomes 6, the old thread takes 6, and the counter moves to 7. The new
            // thread keeps 5.
            NodeThread existing = NodeTicker.FindThreadByID(id);
            if (existing != null)
            {
                _nextID = Mathf.Max(_nextID, id + 1);
                existing.ThreadID = _nextID++;
            }
            NodeThread thread = new NodeThread(id);
            // The thread is registered as running as soon as it exists, before any node is fired.
            thread.Running = true;
            NodeTicker.Register(thread);
            return thread;
        }

        internal bool AutoCollect { get { return _autoCollect; } }

        public void ToggleAutoCollect(bool state)
        {
            _autoCollect = state;
        }

        // Nothing keeps the thread alive: no ticking, waiting or listening node.
        internal bool IsIdle
        {
            // End-action subscriptions do not count, so a thread holding only those is idle.
            get { return _ticking.Count == 0 && _rareTicking.Count == 0 && _waiting.Count == 0 && _subscriptions.Count == 0; }
        }

        #region Firing
        public void FireThread(ParentNode node, Type startType = null)
        {
            if (node == null)
            {
                return;
            }
            // Prepare must come first so a thread that already ended is registered again before
            // nodes run.
            Prepare(node);
            foreach (ActionNode start in node.GetStartNodes(startType))
            {
                // Each start node runs in its own Run, so an exception in one does not stop the
                // others.
                Run(start.Begin);
            }
        }

        public void FireThreadByName(ParentNode node, string nodeName)
        {
            if (node == null)
            {
                return;
            }
            Prepare(node);
            if (node.FindNode(nodeName) is ActionNode actionNode)
            {
                Run(actionNode.Begin);
            }
            else
            {
                Debug.LogWarning($"FSM: no action node {nodeName} in {node.Name}");
            }
        }

        // Runs the in-port (or raises the out-port) named action on every node of the given type in the graph.
        public void FireThreadByCustomAction(ParentNode node, Type nodeType, string action, bool inherited)
        {
            if (node == null)
            {
                return;
            }
            Prepare(node);
            foreach (Node target in node.FindNodes(nodeType, inherited))
            {
                ActionNode actionNode = target as ActionNode;
                if (actionNode == null)
                {
                    continue;
                }
                // When a node has both an action and an event with this name, only the action
                // runs. Nodes that are not ActionNodes are skipped.
                if (actionNode.HasAction(action))
                {
                    Run(() => actionNode.RunAction(action));
                }
                else if (actionNode.HasEvent(action))
                {
                    Run(() => actionNode.RaiseEvent(action));
                }
            }
        }

        private void Prepare(ParentNode node)
        {
            // Only the first graph fired names the thread. Later fires keep that name unless
            // SetGraphName changes it.
            if (GraphName == null)
            {
                GraphName = node.Name;
            }
            if (!Running)
            {
                Running = true;
                _ending = false;
                NodeTicker.Register(this);
            }
        }

        // Runs node code with Current set to this thread.
        internal void Run(Action action)
        {
            // Saving and restoring the previous value lets Run nest, for example when an event
            // callback fires from inside another thread's node code.
            NodeThread previous = Current;
            Current = this;
            try
            {
                action();
            }
            catch (Exception e)
            {
                // The exception is logged, not rethrown, so the caller keeps going: one failing
                // Tick does not stop the other nodes.
                Debug.LogError($"FSM: thread {ThreadID} ({GraphName}): {e}");
            }
            finally
            {
                Current = previous;
            }
        }

        internal void OnNodeBegin(Node node)
        {
            if (!_begun.Contains(node))
            {
                _begun.Add(node);
            }
        }

        #endregion

        #region Ticking, waiting, events
        public void StartTicking(ITickableNode node)
        {
            if (!_ticking.Contains(node))
            {
                _ticking.Add(node);
            }
        }

        public void StopTicking(ITickableNode node)
        {
            _ticking.Remove(node);
        }

        public void StartRareTicking(IRareTickableNode node)
        {
            if (!_rareTicking.Contains(node))
            {
                _rareTicking.Add(node);
            }
        }

        public void StopRareTicking(IRareTickableNode node)
        {
            _rareTicking.Remove(node);
        }

        public void AddWaitingNode(Node node)
        {
            if (!_waiting.Contains(node))
            {
                _waiting.Add(node);
            }
        }

        public void RemoveWaitingNode(Node node)
        {
            _waiting.Remove(node);
        }

        public void SubscribeToOnEndAction(IOnThreadEndAction action)
        {
            if (!_onEndActions.Contains(action))
            {
                _onEndActions.Add(action);
            }
        }

        // The callback runs with Current set to this thread, also after the node has ended; one subscription per event and node.
        public void SubscribeToEvent(EventBase ev, Node node, Action callback)
        {
            if (ev == null || callback == null)
            {
                return;
            }
            // Removing the old handler first means a repeated subscription replaces the earlier
            // one instead of calling back twice.
            UnsubscribeFromEvent(ev, node);
            if (!_subscriptions.TryGetValue(ev, out Dictionary<Node, Action<EventBase>> byNode))
            {
                byNode = new Dictionary<Node, Action<EventBase>>();
                _subscriptions[ev] = byNode;
            }
            // The event argument is ignored. The wrapper only routes the callback through Run.
            Action<EventBase> handler = e => Run(callback);
            byNode[node] = handler;
            ev.SubscribeSelf(handler);
        }

        public void UnsubscribeFromEvent(EventBase ev, Node node)
        {
            if (ev == null || !_subscriptions.TryGetValue(ev, out Dictionary<Node, Action<EventBase>> byNode))
            {
                return;
            }
            if (byNode.TryGetValue(node, out Action<EventBase> handler))
            {
                ev.UnsubscribeSelf(handler);
                byNode.Remove(node);
            }
            // Empty inner maps are dropped so the subscription count in IsIdle reflects only live
            // listeners.
            if (byNode.Count == 0)
            {
                _subscriptions.Remove(ev);
            }
        }

        internal void Tick()
        {
            if (_ticking.Count == 0)
            {
                return;
            }
            // Iterates over a snapshot because a Tick may start or stop ticking nodes. The
            // Contains check skips nodes removed earlier in the same pass, and nodes added during
            // the pass first tick on the next call.
            foreach (ITickableNode node in _ticking.ToArray())
            {
                if (_ticking.Contains(node))
                {
                    Run(node.Tick);
                }
            }
        }

        internal void RareTick()
        {
            // Same snapshot-and-recheck scheme as Tick, without the early return on an empty list.
            foreach (IRareTickableNode node in _rareTicking.ToArray())
            {
                if (_rareTicking.Contains(node))
                {
                    Run(node.RareTick);
                }
            }
        }
        #endregion

        #region Ending
        public void ForceEndThread(bool clearData)
        {
            if (!Running || _ending)
            {
                return;
            }
            _ending = true;
            // Begun nodes are disposed before EndThread runs the end actions, and all of this
            // happens under Run.
            Run(() =>
            {
                foreach (Node node in _begun.ToArray())
                {
                    node.Dispose();
                }
            });
            EndThread();
            // Data is cleared only after EndThread, so end actions and OnEnd handlers can still
            // read the values and variables.
            if (clearData)
            {
                foreach (Dictionary<string, object> values in _values)
                {
                    values.Clear();
                }
                _strings.Clear();
                _numbers.Clear();
                _objects.Clear();
            }
        }

        // Called by the ticker once an auto-collected thread has nothing left to run.
        internal void EndThread()
        {
            // Setting the flag here also stops a ForceEndThread called from inside an end action.
            _ending = true;
            Run(() =>
            {
                foreach (IOnThreadEndAction action in _onEndActions.ToArray())
                {
                    action.OnThreadEnd(this);
                }
            });
            foreach (KeyValuePair<EventBase, Dictionary<Node, Action<EventBase>>> subscription in _subscriptions)
            {
                foreach (Action<EventBase> handler in subscription.Value.Values)
                {
                    subscription.Key.UnsubscribeSelf(handler);
                }
            }
            _subscriptions.Clear();
            _ticking.Clear();
            _rareTicking.Clear();
            _waiting.Clear();
            _onEndActions.Clear();
            _begun.Clear();
            // OnEnd is raised last, outside Run, after unregistering. A handler that fires the
            // thread again goes through Prepare and registers it anew.
            Running = false;
            NodeTicker.Unregister(this);
            OnEnd?.Invoke();
        }
        #endregion

        #region Node state and thread variables
        internal void SaveValue(ValueKind kind, string key, object value)
        {
            // Saving null removes the key, so LoadValue returns null both for cleared keys and for
            // keys never saved.
            if (value == null)
            {
                _values[(int)kind].Remove(key);
            }
            else
            {
                _values[(int)kind][key] = value;
            }
        }

        internal object LoadValue(ValueKind kind, string key)
        {
            _values[(int)kind].TryGetValue(key, out object value);
            return value;
        }

        internal void ClearValues(ValueKind kind, string prefix)
        {
            // Matching keys are collected first because a dictionary cannot be changed while it is
            // being enumerated. Matching is ordinal, and an empty prefix clears every key of that
            // kind.
            List<string> keys = new List<string>();
            foreach (string key in _values[(int)kind].Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    keys.Add(key);
                }
            }
            foreach (string key in keys)
            {
                _values[(int)kind].Remove(key);
            }
        }

        internal Dictionary<string, object> Values(ValueKind kind)
        {
            // Returns the live dictionary, so changes made by callers change the thread's state.
            return _values[(int)kind];
        }

        public void SetString(string name, string value)
        {
            _strings[name] = value;
        }

        public string GetString(string name)
        {
            _strings.TryGetValue(name, out string value);
            return value;
        }

        public void SetNumber(string name, float value)
        {
            _numbers[name] = value;
        }

        public float GetNumber(string name)
        {
            // A missing name gives 0, indistinguishable from a stored 0.
            _numbers.TryGetValue(name, out float value);
            return value;
        }

        public void SetObject(string name, object value)
        {
            _objects[name] = value;
        }

        public object GetObject(string name)
        {
            _objects.TryGetValue(name, out object value);
            return value;
        }

        internal Dictionary<string, string> StringVariables { get { return _strings; } }
        internal Dictionary<string, float> NumberVariables { get { return _numbers; } }
        internal Dictionary<string, object> ObjectVariables { get { return _objects; } }
        #endregion

        #region Save and load
        // The nodes that are doing something in this thread, for the game save.
        internal List<Node> ActiveNodes()
        {
            // Gathers nodes from the ticking, rare-ticking, waiting, listening and end-action
            // sets, in that order, without duplicates. Entries that are not Node instances are
            // dropped by AddUnique.
            List<Node> nodes = new List<Node>();
            foreach (ITickableNode node in _ticking)
            {
                AddUnique(nodes, node as Node);
            }
            foreach (IRareTickableNode node in _rareTicking)
            {
                AddUnique(nodes, node as Node);
            }
            foreach (Node node in _waiting)
            {
                AddUnique(nodes, node);
            }
            foreach (Dictionary<Node, Action<EventBase>> byNode in _subscriptions.Values)
            {
                foreach (Node node in byNode.Keys)
                {
                    AddUnique(nodes, node);
                }
            }
            foreach (IOnThreadEndAction action in _onEndActions)
            {
                AddUnique(nodes, action as Node);
            }
            return nodes;
        }

        private static void AddUnique(List<Node> nodes, Node node)
        {
            if (node != null && !nodes.Contains(node))
            {
                nodes.Add(node);
            }
        }

        internal bool IsTicking(Node node)
        {
            return node is ITickableNode t && _ticking.Contains(t);
        }

        internal bool IsRareTicking(Node node)
        {
            return node is IRareTickableNode t && _rareTicking.Contains(t);
        }

        internal bool IsWaiting(Node node)
        {
            return _waiting.Contains(node);
        }

        internal bool IsListening(Node node)
        {
            foreach (Dictionary<Node, Action<EventBase>> byNode in _subscriptions.Values)
            {
                if (byNode.ContainsKey(node))
                {
                    return true;
                }
            }
            return false;
        }

        internal bool HasOnEndAction(Node node)
        {
            return node is IOnThreadEndAction a && _onEndActions.Contains(a);
        }

        internal void SetGraphName(string name)
        {
            GraphName = name;
        }

        // Calls OnGameSave (or OnGameLoaded) once per node, also when the node implements it for several interfaces.
        internal void CallSaveHooks(Node node, bool loaded)
        {
            Run(() =>
            {
                List<Action> hooks = new List<Action>();
                // Tick hooks are added only while the node is actually ticking in this thread. The
                // event-node hook is added whenever the node implements the interface.
                if (node is ITickableNode tickable && IsTicking(node))
                {
                    hooks.Add(loaded ? (Action)tickable.OnGameLoaded : tickable.OnGameSave);
                }
                if (node is IRareTickableNode rare && IsRareTicking(node))
                {
                    hooks.Add(loaded ? (Action)rare.OnGameLoaded : rare.OnGameSave);
                }
                if (node is IEventNode eventNode)
                {
                    hooks.Add(loaded ? (Action)eventNode.OnGameLoaded : eventNode.OnGameSave);
                }
                // Hooks are deduplicated by method: a node that is both ticking and rare-ticking,
                // with one shared OnGameSave, gets a single call. Separate explicit
                // implementations are separate methods, so each one runs.
                List<System.Reflection.MethodInfo> called = new List<System.Reflection.MethodInfo>();
                foreach (Action hook in hooks)
                {
                    if (!called.Contains(hook.Method))
                    {
                        called.Add(hook.Method);
                        hook();
                    }
                }
            });
        }
        #endregion

        public override string ToString()
        {
            // A thread that was never fired has no graph name and shows as, for example,
            // "NodeThread3".
            return GraphName ?? ("NodeThread" + ThreadID);
        }
    }
}
