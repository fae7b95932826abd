/*
 * Counts distinct actors that report waiting after rehab and raises onAction once that count
 * reaches the linked count. Begin stores the threshold as "max" and a pooled list as
 * "actorsInRehab" in node storage, subscribes to the waiting and rehab-finished events, and ends.
 * The waiting handler adds new actors and the finished handler removes them, so only actors still
 * waiting count. Every handler loads the list from storage and saves it back instead of keeping it
 * in a field.
 */
using System.Collections.Generic;
using FieldHospital;
using FSM;
using Base;

namespace FieldHospital
{
    public class OnRehabWaitingNode : ActionNode, IEventNode
    {
        public OnRehabWaitingNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();

            Save(GetLinkedNumber("count"), "max");
            Save(ObjectPool.GetFromGenericPool<List<ActorHuman>>(), "actorsInRehab");

            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Wounded.OnWaitingAfterRehab , this, OnActorWaiting);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Wounded.OnRehabFinished, this, OnRehabFinished);
            End();
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            _events["onAction"] = new List<System.Action>();
        }

        private void OnActorWaiting()
        {
            int max;
            Load(out max, "max");
            List<ActorHuman> waitingUnits;
            Load(out waitingUnits, "actorsInRehab");

            var actor = Events.Gameplay.Wounded.OnWaitingAfterRehab.lastParam;
            // Repeated events for the same actor are ignored, so one actor never counts twice.
            if (waitingUnits.Contains(actor))
                return;

            waitingUnits.Add(actor);
            Save(waitingUnits, "actorsInRehab");

            // With count 3, the first two distinct actors return here and the third reaches the
            // threshold; an actor removed by OnRehabFinished in between must be replaced before
            // the node fires.
            if (waitingUnits.Count < max)
                return;

            // Both subscriptions and the pooled list are released before onAction is raised, so
            // the node fires once.
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Wounded.OnWaitingAfterRehab, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Wounded.OnRehabFinished, this);
            ObjectPool.ReturnToGenericPool(waitingUnits);

            RaiseEvent("onAction");
        }

        private void OnRehabFinished()
        {
            List<ActorHuman> waitingUnits;
            Load( out waitingUnits, "actorsInRehab");
            // An actor that is not in the list leaves it unchanged.
            waitingUnits.Remove(Events.Gameplay.Wounded.OnRehabFinished.lastParam);
            Save(waitingUnits, "actorsInRehab");
        }

        public void OnGameSave() { }

        /// <summary>
        /// Re-registers both handlers; the threshold and the list come from node storage rather
        /// than from fields.
        /// </summary>
        public void OnGameLoaded() { NodeThread.Current.SubscribeToEvent(Events.Gameplay.Wounded.OnWaitingAfterRehab, this, OnActorWaiting);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Wounded.OnRehabFinished, this, OnRehabFinished); }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        static List<KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("count", typeof(int)));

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
