/*
 * Makes a state-machine action node that waits for a chosen surgical-operation event and then
 * ends. Begin reads the "opEvent" input and subscribes the matching handlers on the current node
 * thread. Each handler removes its own subscriptions and calls End. For complications and
 * simplifications, the wanted emergency type is stored with SaveFlag and read back with LoadFlag.
 * After a matching emergency, the node listens for the player's reaction and raises a "Choice N"
 * event, using outputs that CreateEvents builds from the emergency's data row.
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
    public class OnOperationEventNode :
        FSM.ActionNode,
        FSM.IEventNode
    {
        /// <summary>
        /// Set in CreateEvents from the "emergencyName" link. When it is null or empty, the
        /// emergency handlers accept any emergency.
        /// </summary>
        private string emergencyName;
        
        public OnOperationEventNode(NodeData data)
            : base(data)
        {

        }

        public override void Begin()
        {
            base.Begin();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            string opEvent = GetLinkedString("opEvent");
            // An unrecognised value subscribes nothing, so the node never ends on its own.
            switch (opEvent)
            {
                case "Any":
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnEmergency, this, OnAnyOperationEvent);
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnEmergencyReaction, this, OnAnyOperationEvent);
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnFinish, this, OnAnyOperationEvent);
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnFail, this, OnAnyOperationEvent);
                    break;
                case "OperationFail":
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnFail, this, OnOperationFail);
                    break;
                case "OperationSuccess":
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnFinish, this, OnOperationSuccess);
                    break;
                case "OperationComplication":
                    // Stores which emergency type to match, so OnOperationEmergency can read it
                    // back, including after OnGameLoaded re-runs this switch.
                    SaveFlag(true);
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnEmergency, this, OnOperationEmergency);
                    break;
                case "OperationSimplification":
                    SaveFlag(false);
                    NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnEmergency, this, OnOperationEmergency);
                    break;
            }
        }
        
        public void OnAnyOperationEvent()
        {
            // All four subscriptions are dropped because any one of them finishes the node, and a
            // later event would otherwise call End again.
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnEmergency, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnEmergencyReaction, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnFinish, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnFail, this);
            End();
        }
        
        public void OnOperationFail()
        {
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnFail, this);
            End();
        }

        public void OnOperationSuccess()
        {
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnFinish, this);
            End();
        }

        public void OnOperationEmergency()
        {
            if (!string.IsNullOrEmpty(emergencyName))
            {
                // The emergency is read from the event's last raised parameter.
                if (Events.Gameplay.Operation.OnEmergency.lastParam.CurrentEmergency.ID != emergencyName)
                    return;
            }
            
            LoadFlag(out bool emergencyComplication);
            EmergencyType toCheck = emergencyComplication
                ? EmergencyType.Complication
                : EmergencyType.Simplification;
            if (Events.Gameplay.Operation.OnEmergency.lastParam.CurrentEmergency.Type != toCheck) return;
            
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnEmergency, this);
            // The reaction subscription is made before End and stays registered after the node
            // ends, so the choice can still be raised.
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Operation.OnEmergencyReaction, this, OnEmergencyReaction);
            End();
        }

        public void OnEmergencyReaction()
        {
            if (!string.IsNullOrEmpty(emergencyName))
            {
                if (Events.Gameplay.Operation.OnEmergencyReaction.lastParam1.CurrentEmergency.ID != emergencyName)
                    return;
            }
            // Adds one to the reaction index, so index 2 becomes "Choice 3". This matches the keys
            // made in CreateEvents.
            string eventChoice = $"Choice {Events.Gameplay.Operation.OnEmergencyReaction.lastParam2 + 1}";
            RaiseEvent(eventChoice);
            // Unsubscribing after raising means only the first matching reaction is reported.
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Operation.OnEmergencyReaction, this);
        }
        
        protected override void CreateEvents()
        {
            base.CreateEvents();
            emergencyName = GetLinkedString("emergencyName");
            // Without an emergency name, no choice outputs are added.
            if (string.IsNullOrEmpty(emergencyName))
            {
                return;
            }

            int maxChoices = 4;
            // Stops at the first empty outcome column. If choice1_outcome and choice2_outcome are
            // filled and choice3_outcome is empty, only "Choice 1" and "Choice 2" are created,
            // even if choice4 has data.
            for (int i = 1; i <= maxChoices; i++)
            {
                string column = $"choice{i}_outcome";
                if (string.IsNullOrEmpty(GameData.Emergencies[emergencyName][column]))
                {
                    break;
                }
                _events[$"Choice {i}"] = new System.Collections.Generic.List<System.Action>();
            }
        }
        
        public void OnGameSave()
        {
            
        }
        /// <summary>
        /// Subscriptions are rebuilt from "opEvent" after a load.
        /// </summary>
        public void OnGameLoaded()
        {
            SubscribeToEvents();
        }

        static string EditorType => "FSM.ActionNodeEditor";

        /// <summary>
        /// Declares the "opEvent" string input that SubscribeToEvents reads.
        /// </summary>
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("opEvent", typeof(string)));
                return list;
            }
        }

        /// <summary>
        /// The editor popup lists every emergency key from GameData.Emergencies.
        /// </summary>
        static string[] PredefinedPopupArray => GameData.Emergencies.Keys;
    }
}
