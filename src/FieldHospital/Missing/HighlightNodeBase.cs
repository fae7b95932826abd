/*
 * Drives one tutorial highlight inside the node graph. Begin asks the subclass whether the step
 * still applies, lets it show the highlight through OnBegin, then listens on the NodeThread for
 * the subclass's select and action events. A select event the subclass accepts only fires the
 * "onSelect" output, and the node keeps waiting. An accepted action event drops both
 * subscriptions, lets the subclass tear down through OnEnd, and ends the node. After a game load,
 * the same validity check, setup and subscription run again.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using FSM;

namespace FieldHospital
{
    // A tutorial step that highlights something and waits: "onSelect" fires when the player selects it, the flow goes on once the player acts on it.
    public abstract class HighlightNodeBase : ActionNode, IEventNode
    {
        protected HighlightNodeBase(NodeData data)
            : base(data)
        {
        }

        protected abstract EventBase evSelect { get; }
        protected abstract EventBase evAction { get; }

        protected abstract bool IsValid();
        protected abstract void OnBegin();
        protected abstract void OnEnd();
        protected abstract bool IsSelectionValid();
        protected abstract bool IsActionValid();

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // Registers the output list under the same key OutConnectors declares, so
            // RaiseEvent("onSelect") has a slot to fire.
            _events["onSelect"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();
            if (!IsValid())
            {
                // A step found invalid here ends without OnBegin, so OnEnd is not called for it
                // either.
                End();
                return;
            }
            OnBegin();
            Subscribe();
        }

        private void Subscribe()
        {
            NodeThread.Current.SubscribeToEvent(evSelect, this, OnSelectEvent);
            NodeThread.Current.SubscribeToEvent(evAction, this, OnActionEvent);
        }

        private void OnSelectEvent()
        {
            if (IsSelectionValid())
            {
                RaiseEvent("onSelect");
            }
        }

        private void OnActionEvent()
        {
            if (!IsActionValid())
            {
                return;
            }
            NodeThread.Current.UnsubscribeFromEvent(evSelect, this);
            NodeThread.Current.UnsubscribeFromEvent(evAction, this);
            OnEnd();
            End();
        }

        // The highlight is set up again from the game's state on load.
        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
            if (IsValid())
            {
                OnBegin();
                Subscribe();
            }
        }

        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("onSelect", typeof(Action))
        };
    }
}
