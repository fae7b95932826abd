/*
 * Waits for a particular UI view to open or close and then raises the "onAction" output. Begin
 * normalises the chosen view name, saves it with the Enter or Exit choice under keys prefixed by
 * the node's Name, subscribes to the UI toggle event and calls End. Each toggle is checked against
 * the saved view and direction. On a match the node unsubscribes and raises "onAction", so it
 * fires once per subscription. OnGameLoaded subscribes again, and the handler works from the
 * values that Begin saved.
 */
using Base.Events;
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class OnUIEnterExitNode : ActionNode, IEventNode
    {
        enum ActionType
        {
            Enter, Exit
        }
        static string[] views;

        /// <summary>
        /// Keys for node storage, prefixed by Name so that instances stay apart.
        /// </summary>
        string actionTypeCache;
        string choosenUICache;

        public OnUIEnterExitNode(NodeData data) : base(data)
        {
            actionTypeCache = Name + "_actionType";
            choosenUICache = Name + "_UI";
        }

        public override void Begin()
        {
            base.Begin();
            // The linked number is cast to ActionType, where 0 is Enter and 1 is Exit; any other
            // value matches no case in OnUIToggle, so the node never fires.
            ActionType actionType = (ActionType)(int)GetLinkedNumber("actionType");
            string choosenUI = ConvertChoosenUIName(GetLinkedString("hudView"));
            Save((int)actionType, actionTypeCache);
            Save(choosenUI, choosenUICache);

            NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnUIToggle, this, OnUIToggle);
            End();
        }

        /// <summary>
        /// Registers the "onAction" list that ForceNode raises.
        /// </summary>
        protected override void CreateEvents()
        {
            base.CreateEvents();
            _events["onAction"] = new List<System.Action>();
        }

        /// <summary>
        /// "none" or null give "". A name containing "mainView" keeps the text before the first
        /// "/", so "mainView/x" gives "mainView". Any other name keeps the text after the first
        /// "/", so "hud/kitchen" gives "kitchen". With no "/", or a "/" at index 0, the result
        /// stays "".
        /// </summary>
        public static string ConvertChoosenUIName(string ui)
        {
            string newString = "";
            if (ui == "none" || ui == null)
            {
                return "";
            }
            else if (ui.Contains("mainView"))
            {
                int index = ui.IndexOf("/");
                if (index > 0)
                {
                    newString = ui.Remove(index, ui.Length - index);
                }

            }
            else
            {
                int index = ui.IndexOf("/");
                if (index > 0)
                {
                    newString = ui.Remove(0, index + 1);
                }
            }

            return newString;
        }

        void OnUIToggle()
        {
            Load(out string ch, choosenUICache);
            // The toggle's first parameter must equal the saved view name; toggles of any other
            // view are ignored.
            if (ch != Events.UI.Other.OnUIToggle.lastParam1) return;
            Load(out int actType, actionTypeCache);
            // A true second parameter fires an Enter node and a false one fires an Exit node.
            switch ((ActionType)actType)
            {
                case ActionType.Enter:
                    if (Events.UI.Other.OnUIToggle.lastParam2) ForceNode();
                    break;
                case ActionType.Exit:
                    if (!Events.UI.Other.OnUIToggle.lastParam2) ForceNode();
                    break;
            }
        }

        void ForceNode()
        {
            // Unsubscribing before raising the event means a later toggle of the same view cannot
            // fire the node again.
            NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnUIToggle, this);
            RaiseEvent("onAction");
        }

        #region event node interface 
        public void OnGameSave() { }
        public void OnGameLoaded() { NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnUIToggle, this, OnUIToggle); }
        #endregion

        #region action Node
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("actionType", typeof(ActionType)));
                list.Add(new KeyValuePair<string, Type>("hudView", typeof(string)));
                return list;
            }
        }
        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("onAction", typeof(Action)));
                return list;
            }
        }
        #endregion
        static bool EditorOnly { get { return true; } }
    }
}
