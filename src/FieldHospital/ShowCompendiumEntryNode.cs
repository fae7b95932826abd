/*
 * Shows a compendium entry found by the linked compendiumID and reports when the player switches
 * its page or closes it. If the entry exists and the Tutorials option is on, Begin subscribes to
 * the compendium page-switch and close events, then invokes OnCompendiumShow. With tutorials off
 * it raises OnClose at once without showing anything. Begin ends in every case, and the handlers
 * look the entry up again on each event and react only to events about it.
 */
using UnityEngine;
using FSM;
using Base;

namespace FieldHospital
{
    public class ShowCompendiumEntryNode : ActionNode, IEventNode
    {
        public ShowCompendiumEntryNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();

            var tex = HUDCompendium.FindEntry(GetLinkedString("compendiumID"));

            // A missing entry raises neither output and subscribes to nothing.
            if (tex != null)
            {
                PlayersManager.GetPlayerAgent(0);


                if (!GameOptions.GetBoolOption("Tutorials"))
                {
                    RaiseEvent("OnClose");

                }
                else
                {
                    SubscribeToEvent();
                    Events.UI.Other.OnCompendiumShow.Invoke(tex, true);
                }
            }

            End();
        }
        private void SubscribeToEvent()
        {
            NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnCompendiumSwitchPage,this, OnSwitchPage);
            NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnCompendiumClose, this, OnClose);
        }
        private void OnClose()
        {
            var comp  = FetchEntry();

            // The close event carries a collection of entries; the node closes only if that
            // collection contains this entry, so closing other entries has no effect.
            if (comp == null || !Events.UI.Other.OnCompendiumClose.lastParam.Contains(comp))
                return;

            Close();
        }

        private void OnSwitchPage()
        {
            var comp = FetchEntry();

            // Page switches compare a single entry directly; a match raises OnSwitchPage without
            // unsubscribing, so this output can fire many times before OnClose.
            if (comp == null || Events.UI.Other.OnCompendiumSwitchPage.lastParam != comp) return;

            SwitchPage();
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            _events["OnClose"] = new System.Collections.Generic.List<System.Action>();
            _events["OnSwitchPage"] = new System.Collections.Generic.List<System.Action>();
        }

        private void Close()
        {
            // Both subscriptions are dropped before OnClose, so no further switch or close event
            // reaches the node.
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnCompendiumClose, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnCompendiumSwitchPage, this);
            RaiseEvent("OnClose");
        }

        private void SwitchPage()
        {
            RaiseEvent("OnSwitchPage");
        }

        public void OnGameSave() { }

        public void OnGameLoaded()
        {
            // Subscribes again after a load regardless of the Tutorials option or whether the
            // entry exists.
            SubscribeToEvent();
        }

        private HUDCompendiumEntry FetchEntry()
        {
            return HUDCompendium.FindEntry(GetLinkedString("compendiumID"));
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("compendiumID", typeof(string)));

                return items;
            }
        }

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> OutConnectors
        {
            get
            {
                var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("OnClose", typeof(System.Action)));
                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("OnSwitchPage", typeof(System.Action)));

                return items;
            }
        }
    }
}
