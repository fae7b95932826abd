/*
 * Waits for a marker toggle event that names the linked marker and carries true as its second
 * parameter, then unsubscribes and ends. Begin leaves the node active until that match; toggles
 * with a false flag or another marker name are ignored.
 */
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    public class OnToggleMarkerNode : ActionNode, IEventNode
    {
        public OnToggleMarkerNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Flow.OnToggleMarker, this, OnToggleMarker);
        }

        private void OnToggleMarker()
        {
            if (!Events.Gameplay.Flow.OnToggleMarker.lastParam2)
                return;

            if (Events.Gameplay.Flow.OnToggleMarker.lastParam1 != GetLinkedString("marker"))
                return;

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Flow.OnToggleMarker, this);
            End();
        }

        public void OnGameSave() { }

        /// <summary>
        /// Only the subscription needs restoring after a load; the marker name is read again from
        /// the link on each event.
        /// </summary>
        public void OnGameLoaded()
        {
           NodeThread.Current.SubscribeToEvent(Events.Gameplay.Flow.OnToggleMarker, this, OnToggleMarker);
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        static List<KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("marker", typeof(string)));

                return items;
            }
        }

        static bool EditorOnly {get {return true;}}
    }
}
