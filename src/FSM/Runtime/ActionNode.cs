/*
 * Flow nodes keep two name-keyed tables: _events maps each out-port to callbacks for whatever it
 * is wired to, and _actions maps each in-port to the method it runs. Connect wires an out-port to
 * a target's in-port, and RaiseEvent runs every callback wired to that port. OnInitialize fills
 * both tables and replaces the "out" list, so connections must be made after it. ValueNode answers
 * an output from authored or linked data first, and otherwise from the current thread's variables.
 */
using System;
using System.Collections.Generic;

namespace FSM
{
    // A node on the flow: "in" begins it, End() raises "out"; other out-ports are raised by RaiseEvent, other in-ports are _actions.
    public abstract class ActionNode : Node
    {
        public const string IN = "in";
        public const string OUT = "out";

        protected Dictionary<string, List<Action>> _events = new Dictionary<string, List<Action>>();
        protected Dictionary<string, Action> _actions = new Dictionary<string, Action>();

        protected ActionNode(NodeData data)
            : base(data)
        {
        }

        protected override void OnInitialize()
        {
            CreateEvents();
            CreateActions();
        }

        protected virtual void CreateEvents()
        {
            _events[OUT] = new List<Action>();
        }

        protected virtual void CreateActions()
        {
            _actions[IN] = Begin;
        }

        /// <summary>
        /// Tells the running thread that this node has begun; nothing happens when no thread is
        /// current.
        /// </summary>
        public virtual void Begin()
        {
            NodeThread.Current?.OnNodeBegin(this);
        }

        public virtual void End()
        {
            RaiseEvent(OUT);
        }

        protected internal void RaiseEvent(string name)
        {
            if (!_events.TryGetValue(name, out List<Action> targets))
            {
                return;
            }
            // Copying first lets a callback add targets to this port without breaking the loop;
            // the new targets run from the next raise.
            Action[] snapshot = targets.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
            {
                snapshot[i]();
            }
        }

        internal bool HasAction(string name)
        {
            // A null or empty name means the default "in" port.
            return _actions.ContainsKey(string.IsNullOrEmpty(name) ? IN : name);
        }

        internal bool HasEvent(string name)
        {
            return _events.ContainsKey(name);
        }

        internal void RunAction(string name)
        {
            if (_actions.TryGetValue(string.IsNullOrEmpty(name) ? IN : name, out Action action))
            {
                action();
            }
        }

        /// <summary>
        /// Creates a port missing from CreateEvents on demand, so any name can be wired. The input
        /// name is looked up only when the event fires, so an unknown input then does nothing.
        /// </summary>
        internal void Connect(string output, ActionNode target, string input)
        {
            if (!_events.TryGetValue(output, out List<Action> targets))
            {
                targets = new List<Action>();
                _events[output] = targets;
            }
            targets.Add(() => target.RunAction(input));
        }
    }

    public abstract class ValueNodeBase : Node
    {
        protected ValueNodeBase(NodeData data)
            : base(data)
        {
        }
    }

    // A plain value: an output gives the value authored under its name, or else the thread variable of that name.
    public class ValueNode : ValueNodeBase
    {
        public ValueNode(NodeData data)
            : base(data)
        {
        }

        public override string GetString(string name = "")
        {
            // Authored or linked values take priority. Only an output that is neither reads the
            // current thread's variable of that name.
            if (Data.HasValue(name) || IsLinked(name) || NodeThread.Current == null)
            {
                return base.GetString(name);
            }
            return NodeThread.Current.GetString(name);
        }

        public override float GetNumber(string name = "")
        {
            if (Data.HasValue(name) || IsLinked(name) || NodeThread.Current == null)
            {
                return base.GetNumber(name);
            }
            return NodeThread.Current.GetNumber(name);
        }

        public override object GetObject(string name = "")
        {
            if (IsLinked(name) || NodeThread.Current == null)
            {
                return base.GetObject(name);
            }
            // A name with an authored value is never looked up as a thread variable, and a missing
            // variable falls through to the authored text. If "Hero" is authored and Resources
            // holds an asset named Hero, that asset is returned; otherwise the string itself is.
            object value = Data.HasValue(name) ? null : NodeThread.Current.GetObject(name);
            if (value != null)
            {
                return value;
            }
            // A value naming an asset of Resources hands back that asset, as an object field of the graph editor holds one.
            string authored = Data.GetString(name);
            UnityEngine.Object asset = string.IsNullOrEmpty(authored) ? null : UnityEngine.Resources.Load(authored, typeof(UnityEngine.Object));
            if (asset != null)
            {
                return asset;
            }
            return authored;
        }
    }

    public interface IEventNode
    {
        void OnGameSave();
        void OnGameLoaded();
    }

    public interface ITickableNode
    {
        void Tick();
        void OnGameSave();
        void OnGameLoaded();
    }

    public interface IRareTickableNode
    {
        void RareTick();
        void OnGameSave();
        void OnGameLoaded();
    }

    public interface IOnThreadEndAction
    {
        void OnThreadEnd(NodeThread thread);
    }
}
