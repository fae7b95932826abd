/*
 * Turns rehab-screen UI events into one onAction pulse for a state-machine graph. Begin reads the
 * linked actionType, subscribes to the interior-open, focus-enter or focus-exit event it needs,
 * and ends at once while the subscription stays registered. Handlers accept only events for the
 * "rehab" interior; focus entry is judged from RehabTableManager's current-focus flags and focus
 * exit from the row name carried by the event. The first match runs ForceNode, which unsubscribes
 * and raises onAction; OnGameLoaded subscribes again from the current actionType.
 */
using UnityEngine;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    public class OnRehabDecisionNode : ActionNode, IEventNode
    {
        /// <summary>
        /// Declaration order fixes the stored numbers, from 0 for SendingSoldiersEnter to 9 for
        /// ReleaseExit, so reordering changes which action existing graphs select. The Enter and
        /// Exit members of each table row use different UI events.
        /// </summary>
        private enum ActionType
        {
            SendingSoldiersEnter,
            SendingSoldiersExit,
            PendingEnter,
            PendingExit,
            ToTrenchesEnter,
            ToTrenchesExit,
            ToHQEnter,
            ToHQExit,
            ReleaseEnter,
            ReleaseExit
        }

        public OnRehabDecisionNode(NodeData data) : base(data) { }

        /// <summary>
        /// Assigned only in Begin and read by both subscription switches and by every handler.
        /// </summary>
        private ActionType actionType;

        public override void Begin()
        {

            base.Begin();

            // A number with no enum member, such as 12, matches no case in any switch, so the node
            // subscribes to nothing and never raises onAction.
            actionType = (ActionType)GetLinkedNumber("actionType");

            SubscribeEvents();

            // End follows immediately; the match later surfaces only through onAction.
            End();
        }

        private void SubscribeEvents()
        {
            switch (actionType)
            {
                case ActionType.SendingSoldiersEnter:
                case ActionType.SendingSoldiersExit:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorOpen, this, OnDecisionScreenChanged);

                    break;

                case ActionType.PendingEnter:
                case ActionType.ToTrenchesEnter:
                case ActionType.ToHQEnter:
                case ActionType.ReleaseEnter:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorFocusEnter, this, OnFocusChange);
                    break;

                case ActionType.PendingExit:
                case ActionType.ToTrenchesExit:
                case ActionType.ToHQExit:
                case ActionType.ReleaseExit:

                    NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnInteriorFocusExit, this, OnFocusExit);
                    break;
            }
        }

        private void UnsubscribeEvents()
        {
            // Each group here must match its group in SubscribeEvents, because ForceNode relies on
            // it to remove exactly the subscription that was made.
            switch (actionType)
            {
                case ActionType.SendingSoldiersEnter:
                case ActionType.SendingSoldiersExit:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorOpen,this);

                    break;

                case ActionType.PendingEnter:
                case ActionType.ToTrenchesEnter:
                case ActionType.ToHQEnter:
                case ActionType.ReleaseEnter:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorFocusEnter, this);

                    break;

                case ActionType.PendingExit:
                case ActionType.ToTrenchesExit:
                case ActionType.ToHQExit:
                case ActionType.ReleaseExit:

                    NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnInteriorFocusExit, this);

                    break;
            }
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // Registers the output slot that ForceNode raises and OutConnectors names.
            _events["onAction"] = new List<System.Action>();
        }

        private void OnDecisionScreenChanged()
        {
            // lastParam2 true fires SendingSoldiersEnter and false fires SendingSoldiersExit; e.g.
            // an event with ("rehab", false) fires only an Exit node, while ("admission", false)
            // is dropped here.
            if (Events.UI.Other.OnInteriorOpen.lastParam1 != "rehab")
                return;

            switch (actionType)
            {
                case ActionType.SendingSoldiersEnter:
                    if (Events.UI.Other.OnInteriorOpen.lastParam2)
                        ForceNode();
                    else
                        return;

                    break;

                case ActionType.SendingSoldiersExit:

                    if (!Events.UI.Other.OnInteriorOpen.lastParam2)
                        ForceNode();
                    else
                        return;
                    break;
            }
        }

        private void OnFocusChange()
        {
            // Focus entry is read from the manager's flags, not from the event, so a missing
            // instance ends the check. Only the flag paired with this node's action matters: a
            // ToHQEnter node fires when CurrentFocusIsHQ is true, whatever the other flags say.
            if (RehabTableManager.Instance == null)
                return;

            if (Events.UI.Other.OnInteriorFocusEnter.lastParam1 != "rehab")
                return;

            switch (actionType)
            {
                case ActionType.PendingEnter:
                    if (RehabTableManager.Instance.CurrentFocusIsPending) ForceNode();
                    break;

                case ActionType.ToTrenchesEnter:
                    if (RehabTableManager.Instance.CurrentFocusIsTrenches) ForceNode();
                    break;

                case ActionType.ToHQEnter:
                    if (RehabTableManager.Instance.CurrentFocusIsHQ) ForceNode();
                    break;

                case ActionType.ReleaseEnter:
                    if (RehabTableManager.Instance.CurrentFocusIsRelease)ForceNode();
                    break;
            }
        }

        private void OnFocusExit()
        {
            if (RehabTableManager.Instance == null)
                return;

            if (Events.UI.Other.OnInteriorFocusExit.lastParam1 != "rehab")
                return;

            // The row that was left comes from the event's second parameter and is compared as an
            // exact, case-sensitive string, e.g. "hq" fires a ToHQExit node and "HQ" does not.
            string focusName = Events.UI.Other.OnInteriorFocusExit.lastParam2;

            switch (actionType)
            {
                case ActionType.PendingExit:
                    if (focusName == "pending") ForceNode();
                    break;

                case ActionType.ToTrenchesExit:
                    if (focusName == "trenches") ForceNode();
                    break;

                case ActionType.ToHQExit:
                    if (focusName == "hq") ForceNode();
                    break;

                case ActionType.ReleaseExit:
                    if (focusName == "relaseFromDuty") ForceNode();
                    break;
            }
        }

        void ForceNode()
        {
            // Unsubscribing first stops further events from triggering this node again after it
            // has raised onAction.
            UnsubscribeEvents();
            RaiseEvent("onAction");
        }

        public void OnGameSave() { }

        /// <summary>
        /// Relies on actionType already holding the value Begin read; OnGameSave writes nothing.
        /// </summary>
        public void OnGameLoaded() { SubscribeEvents(); }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        /// <summary>
        /// The only linked input, read in Begin through GetLinkedNumber and typed as the private
        /// enum.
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
