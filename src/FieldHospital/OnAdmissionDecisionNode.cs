/*
 * Turns admission-screen UI events into a single onAction pulse for a state-machine graph. Begin
 * reads the linked actionType, subscribes to one of three interior UI events according to it, and
 * calls End at once, so the subscription outlives the Begin call. Each handler filters events by
 * the "admission" interior and by the chosen actionType. The first match goes through ForceNode,
 * which drops the subscription and raises onAction, so the node fires once per subscription;
 * OnGameLoaded subscribes again after a load.
 */
using UnityEngine;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    public class OnAdmissionDecisionNode : ActionNode, IEventNode
    {
        /// <summary>
        /// Members map to the stored linked number by declaration order from zero, e.g. 0 is
        /// DecisionScreenEnter and 4 is PendingEnter, so reordering or inserting members changes
        /// what existing graph data selects. Each Enter/Exit pair of the decision screen shares one
        /// subscription, while row entry and row exit use different events.
        /// </summary>
        private enum ActionType
        {
            DecisionScreenEnter,
            DecisionScreenExit,
            LineupEnter,
            LineupExit,
            PendingEnter,
            PendingExit,
            DeniedEnter,
            DeniedExit
        }

        public OnAdmissionDecisionNode(NodeData data) : base(data) { }

        /// <summary>
        /// Assigned only in Begin; SubscribeEvents, UnsubscribeEvents and every handler branch on
        /// it, and OnGameLoaded reuses whatever value it holds.
        /// </summary>
        private ActionType actionType;

        public override void Begin()
        {

            base.Begin();

            actionType = (ActionType)GetLinkedNumber("actionType");

            SubscribeEvents();

            // End runs right after subscribing rather than when the event arrives; the later match
            // is reported only through onAction.
            End();
        }

        private void SubscribeEvents()
        {
            // The three groups listen to three different UI events: the interior opening or
            // closing, focus entering a row, and focus leaving a row. A number with no enum member
            // matches no case, so nothing is subscribed.
            switch (actionType)
            {
                case ActionType.DecisionScreenEnter:
                case ActionType.DecisionScreenExit:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorOpen, this, OnDecisionScreenChanged);

                    break;

                case ActionType.LineupEnter:
                case ActionType.PendingEnter:
                case ActionType.DeniedEnter:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorFocusEnter, this, OnFocusChange);
                    break;

                case ActionType.LineupExit:
                case ActionType.PendingExit:
                case ActionType.DeniedExit:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorFocusExit, this, OnFocusExit);
                    break;
            }
        }

        private void UnsubscribeEvents()
        {
            // Must mirror SubscribeEvents case for case, otherwise ForceNode would leave a live
            // subscription behind and the handler could raise onAction again.
            switch (actionType)
            {
                case ActionType.DecisionScreenEnter:
                case ActionType.DecisionScreenExit:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorOpen,this);

                    break;

                case ActionType.LineupEnter:
                case ActionType.PendingEnter:
                case ActionType.DeniedEnter:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorFocusEnter, this);

                    break;

                case ActionType.LineupExit:
                case ActionType.PendingExit:
                case ActionType.DeniedExit:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorFocusExit, this);

                    break;
            }
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // The key matches both the RaiseEvent call in ForceNode and the name declared in
            // OutConnectors.
            _events["onAction"] = new List<System.Action>();
        }

        private void OnDecisionScreenChanged()
        {
            // Events for any other interior are dropped. For the admission interior, lastParam2
            // true fires a DecisionScreenEnter node and false fires a DecisionScreenExit node; the
            // other value returns without firing.
            if (Events.UI.Other.OnInteriorOpen.lastParam1 != "admission")
                return;

            switch (actionType)
            {
                case ActionType.DecisionScreenEnter:
                    if (Events.UI.Other.OnInteriorOpen.lastParam2)
                        ForceNode();
                    else
                        return;

                    break;

                case ActionType.DecisionScreenExit:

                    if (!Events.UI.Other.OnInteriorOpen.lastParam2)
                        ForceNode();
                    else
                        return;
                    break;


            }
        }

        private void OnFocusChange()
        {
            // Focus entry is read from the manager singleton, not from the event arguments, so
            // without an instance nothing can fire. Each check pairs one manager flag with one
            // actionType; for example a PendingEnter node fires only when CurrentFocusIsPending is
            // true, and a LineupEnter node fires when CurrentlyAssigning is true, whatever the
            // other flags say.
            if (AdmissionTableManager.Instance == null)
                return;

            if (Events.UI.Other.OnInteriorFocusEnter.lastParam1 != "admission")
                return;

            if (AdmissionTableManager.Instance.CurrentFocusIsPending && actionType == ActionType.PendingEnter)
            {
                ForceNode();
                return;
            }

            if (AdmissionTableManager.Instance.CurrentFocusIsDenied && actionType == ActionType.DeniedEnter)
            {
                ForceNode();
                return;
            }

            if (AdmissionTableManager.Instance.CurrentlyAssigning && actionType == ActionType.LineupEnter)
                ForceNode();
        }

        private void OnFocusExit()
        {
            if (AdmissionTableManager.Instance == null)
                return;

            if (Events.UI.Other.OnInteriorFocusExit.lastParam1 != "admission")
                return;

            // Unlike OnFocusChange, the row that was left comes from the event's second parameter
            // as a name string, e.g. "pending" fires a PendingExit node.
            string focusName = Events.UI.Other.OnInteriorFocusExit.lastParam2;

            if (focusName == "pending" && actionType == ActionType.PendingExit)
            {
                ForceNode();
                return;
            }

            if (focusName == "denied" && actionType == ActionType.DeniedExit)
            {
                ForceNode();
                return;
            }

            // fire only if row was switched
            if (focusName == "denied" || focusName == "pending")
                if(actionType == ActionType.LineupExit)
                    ForceNode();
        }

        void ForceNode()
        {
            // Removing the subscription first keeps later events from firing this node a second
            // time.
            UnsubscribeEvents();
            RaiseEvent("onAction");
        }

        public void OnGameSave() { }

        /// <summary>
        /// Restores the subscription from the current actionType; OnGameSave stores nothing of its
        /// own.
        /// </summary>
        public void OnGameLoaded() { SubscribeEvents(); }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        /// <summary>
        /// Declares the single linked input that Begin reads with GetLinkedNumber, typed as the
        /// private enum.
        /// </summary>
        static List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actionType", typeof(ActionType)));

                return items;
            }
        }

        static List<System.Collections.Generic.KeyValuePair<string, System.Type>> OutConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("onAction", typeof(System.Action)));

                return items;
            }
        }
    }
}
