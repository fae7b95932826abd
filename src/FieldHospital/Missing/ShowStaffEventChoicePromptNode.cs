/*
 * Opens a staff event choice prompt on the current node thread and waits for the player's pick.
 * Open reads the linked actor ids, sets the thread's prompt, adds this node as a waiting node and
 * attaches an option handler, which is kept per thread so it can be removed later. It then posts
 * one UI choice for each configured option. OnOption accepts only callbacks from its own thread
 * while this node is that thread's callback node; it then clears the prompt and raises the
 * matching choice event on the thread. After a load, the prompt is rebuilt from the links rather
 * than from saved state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Base;
using Base.GenericEvents;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    // Shows the staff event decision: header and body (Lang keys), the faces of the linked actors, and Count choices
    // (choice i is the Lang key linked to param i); the chosen one raises "Choice i+1", then "out".
    public class ShowStaffEventChoicePromptNode : ActionNode, IEventNode
    {
        /// <summary>
        /// Clamping to 1..PARAM.Length keeps PARAM[i] in range; a Count of 0 still shows one
        /// choice.
        /// </summary>
        private readonly int _count;
        /// <summary>
        /// Handlers are keyed by thread, so opening again on the same thread replaces the old
        /// handler instead of adding a second one.
        /// </summary>
        private readonly Dictionary<NodeThread, Action<string, ICommunicateChoiceCallback, int>> _handlers = new Dictionary<NodeThread, Action<string, ICommunicateChoiceCallback, int>>();

        public int[] ActorIds { get; private set; }

        public ShowStaffEventChoicePromptNode(NodeData data) : base(data)
        {
            _count = Mathf.Clamp(data.GetInt("Count"), 1, PARAM.Length);
        }

        public override void Begin()
        {
            base.Begin();
            Open();
        }

        private void Open()
        {
            NodeThread thread = NodeThread.Current;
            // The ids are null when no id could be read from the link.
            ActorIds = ReadActorIds(GetLinkedObject("actorIds"));
            thread.SetChoicePrompt(this, GetLinkedString("header"), GetLinkedString("body"), GetLinkedObject("image") as Sprite, (int)GetLinkedNumber("timer"));
            thread.AddWaitingNode(this);

            // Removing the old handler first stops a reopen, such as the one from OnGameLoaded,
            // from leaving two handlers that both fire.
            Unsubscribe(thread);
            // The lambda captures this thread, because NodeThread.Current may be a different
            // thread when the option event fires. The marker argument is ignored.
            Action<string, ICommunicateChoiceCallback, int> handler = (marker, callback, id) => OnOption(thread, callback, id);
            _handlers[thread] = handler;
            Base.Events.Generic.ChoicePrompt.OnOption += handler;

            for (int i = 0; i < _count; i++)
            {
                string key = GetLinkedString(PARAM[i]);
                // A key that is missing from Lang is shown as the raw key.
                if (!GameData.Lang.TryGetValue(key, out string text))
                {
                    text = key;
                }
                Events.UI.CustomChoicePrompt.OnAddStaffEventChoice.Invoke(new ChoicePromptHolder.CommunicateChoiceInfo(text, "", "", i == 0));
            }
            Events.UI.CustomChoicePrompt.OnStaffEventOpen.Invoke(thread, true, true);
        }

        private void OnOption(NodeThread thread, ICommunicateChoiceCallback callback, int id)
        {
            // Options meant for another thread, or picked while a different node owns the thread's
            // callback, are ignored.
            if (callback != thread || thread.CallbackNode != this)
            {
                return;
            }
            Unsubscribe(thread);
            thread.SetChoicePrompt(null, null, null);
            thread.RemoveWaitingNode(this);
            thread.Run(() =>
            {
                // The UI id starts at zero, so option 0 raises "Choice 1".
                RaiseEvent("Choice " + (id + 1));
                End();
            });
        }

        private void Unsubscribe(NodeThread thread)
        {
            if (_handlers.TryGetValue(thread, out Action<string, ICommunicateChoiceCallback, int> handler))
            {
                Base.Events.Generic.ChoicePrompt.OnOption -= handler;
                _handlers.Remove(thread);
            }
        }

        // Ids come as numbers, actors, or lists of them (one entry per link).
        private static int[] ReadActorIds(object value)
        {
            List<int> ids = new List<int>();
            AddActorIds(value, ids);
            // An empty result is returned as null, not as an empty array.
            return ids.Count > 0 ? ids.ToArray() : null;
        }

        private static void AddActorIds(object value, List<int> ids)
        {
            // A string is both IEnumerable and IConvertible, so its case must come before those
            // two; otherwise "12" would be read character by character. Values of any other type
            // add nothing.
            switch (value)
            {
                case null:
                    break;
                case Actor actor:
                    ids.Add(actor.Index);
                    break;
                case string text:
                    if (int.TryParse(text, out int parsed))
                    {
                        ids.Add(parsed);
                    }
                    break;
                case IEnumerable list:
                    foreach (object item in list)
                    {
                        AddActorIds(item, ids);
                    }
                    break;
                case IConvertible number:
                    // Convert.ToInt32 rounds fractions to the nearest even number, so 2.5 becomes
                    // 2, and it throws when the value does not fit in an int.
                    ids.Add(Convert.ToInt32(number));
                    break;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Only the current thread's handler is removed here.
            if (NodeThread.Current != null)
            {
                Unsubscribe(NodeThread.Current);
            }
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // These names match the "Choice i+1" strings raised in OnOption, from 1 to Count.
            for (int i = 1; i <= _count; i++)
            {
                _events["Choice " + i] = new List<Action>();
            }
        }

        public void OnGameSave()
        {
            // Nothing to keep: OnGameLoaded opens the prompt again from the node's links.
        }

        public void OnGameLoaded()
        {
            Open();
        }
    }
}
