/*
 * Action node that sets the active state of each direct child of a named event object and records
 * that state in TempData under the object's name. With a positive time, it keeps ticking after it
 * ends, counts the time down, and then applies the opposite state. Begin saves the object, state
 * and remaining time in node state, and Tick reads them every frame. OnGameLoaded looks the object
 * up again after a load.
 */
using System;
using System.Collections.Generic;
using Base;
using static Base.GameData;
using Base.UI;
using FSM;
using UnityEngine;
using UnityEngine.UI;
using GameData = Base.GameData;

namespace FieldHospital
{
    public class ToggleEventObjectNode :
        FSM.ActionNode,
        ITickableNode
    {
        public ToggleEventObjectNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            bool state = GetLinkedFlag("state");
            float time = GetLinkedNumber("time");
            GameObject parentObject = EventObject.GetObject(GetLinkedString("objParent"));
            // If no object is found, the toggle and timer are skipped and the node still ends.
            if (parentObject)
            {
                Toggle(parentObject, state);
                // A time of zero or less makes the change permanent, with no revert.
                if (time > 0f)
                {
                    Save(parentObject);
                    SaveFlag(state);
                    Save(time);
                    NodeThread.Current.StartTicking(this);
                }
            }
            End();
        }

        public void Tick()
        {
            Load(out float time);
            // Uses scaled delta time, so the countdown stops while time scale is zero. For
            // example, a time of 2 at 60 frames per second reverts after about 120 ticks.
            time -= Time.deltaTime;
            if (time > 0f)
            {
                Save(time);
            }
            else
            {
                Load(out GameObject parentObject);
                LoadFlag(out bool state);
                // Reverts to the opposite of the saved state rather than to the children's earlier
                // states, so with state false every child ends up active.
                Toggle(parentObject, !state);
                NodeThread.Current.StopTicking(this);
            }
        }

        void Toggle(GameObject obj, bool state)
        {
            // Only direct children change, while the parent and deeper descendants keep their own
            // active flags.
            foreach (var child in obj.transform)
            {
                ((Transform)child).gameObject.SetActive(state);
            }
            // The flag is keyed by the GameObject's name, which may differ from the objParent
            // string used for the lookup.
            TempData.SetFlag(obj.name, state);
        }
        
        public void OnGameSave()
        {
            
        }
        public void OnGameLoaded()
        {
            GameObject parentObject = EventObject.GetObject(GetLinkedString("objParent"));
            // The object is looked up by name again and saved over the old entry, so a countdown
            // resumed after loading toggles the current object.
            Save(parentObject);
        }

        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("objParent", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("state", typeof(bool)));
                list.Add(new KeyValuePair<string, Type>("time", typeof(float)));
                return list;
            }
        }

        static bool EditorOnly => true;
    }
}
