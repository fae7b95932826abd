/*
 * Waits until a worker upgrade whose identifier equals the linked upgradeID is issued, then
 * unsubscribes and ends. Unlike the decision nodes, Begin does not call End, so the node stays
 * active until that match. Non-matching upgrades are ignored, and the linked string is read again
 * on each event.
 */
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    public class OnPlayerIssueUpgradeNode : ActionNode, IEventNode
    {
        public OnPlayerIssueUpgradeNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Workers.OnIssueUpgrade, this, OnIssueUpgrade);
        }

        private void OnIssueUpgrade()
        {
            if (Events.Gameplay.Workers.OnIssueUpgrade.lastParam != GetLinkedString("upgradeID"))
                return;

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Workers.OnIssueUpgrade, this);
            End();
        }

        public void OnGameSave() { }

        /// <summary>
        /// Re-registers the handler after a load; nothing is saved, because the match check needs
        /// only the linked upgradeID.
        /// </summary>
        public void OnGameLoaded()
        {
           NodeThread.Current.SubscribeToEvent(Events.Gameplay.Workers.OnIssueUpgrade, this, OnIssueUpgrade);
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        static List<KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("upgradeID", typeof(string)));

                return items;
            }
        }
    }
}
