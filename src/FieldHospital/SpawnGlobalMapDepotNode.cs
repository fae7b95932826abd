/*
 * Places a supply depot on the global map and then tracks the truck sent to it through scouting
 * events. Begin reads a name, description, region, segment and a set of loot name and amount pairs
 * from its links, spawns the depot, subscribes to truck-send events and calls End. The handlers
 * form a cycle: a matching send stores the truck and switches to cancel, fetch and
 * production-start listeners, and a cancel clears the truck and goes back to listening for sends.
 * Truck, region and segment are saved, and OnGameLoaded restores them and picks its subscriptions
 * by whether a truck was stored.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
    public class SpawnGlobalMapDepotNode : ActionNode, IEventNode
    {
        /// <summary>
        /// Number of loot pairs Begin reads; index i takes its name from PARAM[i] and its amount
        /// from PARAM_OUT[i].
        /// </summary>
        private readonly int _count;
        private Actor truck;
        /// <summary>
        /// Region and segment together identify this depot; every handler compares them with the
        /// event's parameters.
        /// </summary>
        private string region;
        private string segment;

        public SpawnGlobalMapDepotNode(NodeData data) : base(data) {
            _count = data.GetInt("Count");
        }

        public void OnGameLoaded()
        {
            // The keyless Load pairs with Save(truck) in OnSendTruck and ClearSavedObject in
            // OnCancelTruck, so a null truck here means no truck is currently out.
            Load(out truck);
            Load(out region, "region");
            Load(out segment, "segment");

            if (truck != null)
            {
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotFetchTruck, this, OnFetchTruck);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotCancelTruck, this, OnCancelTruck);
            }
            else
            {
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotSendTruck, this, OnSendTruck);
            }

            
        }

        public void OnGameSave()
        {
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();

            // Downstream hooks: OnFetchTruck raises the first and OnProductionStart raises the
            // second.
            _events["OnTruckFetch"] = new List<Action>();
            _events["OnProductionStart"] = new List<Action>();
        }

        protected override void CreateActions()
        {
            base.CreateActions();
            _actions["despawn"] = new Action(this.Despawn);
        }

        public override void Begin()
        {
            base.Begin();

            string depotName = GetLinkedString("name");
            string description = GetLinkedString("description");
            region = GetLinkedString("region");
            segment = GetLinkedString("segment");

            // These values are persisted so that after a reload the handlers still have the keys
            // to match events against.
            Save(region, "region");
            Save(segment, "segment");

            int medkitAmount = 0;
            int foodAmount = 0;
            int alcoholAmount = 0;
            int physicalMedicineAmount = 0;
            int chemicalMedicineAmount = 0;
            int psychologicalMedicineAmount = 0;

            // A later pair with the same name overwrites an earlier one rather than adding to it:
            // "food"=5 followed by "food"=3 leaves foodAmount at 3.
            for (int lootCounter = 0; lootCounter < _count; lootCounter++)
            {
                string lootName = GetLinkedString(Node.PARAM[lootCounter]);
                // The cast drops any fractional part, so 2.9 becomes 2.
                int lootValue = (int)GetLinkedNumber(Node.PARAM_OUT[lootCounter]);

                switch (lootName)
                {
                    case "food":
                        foodAmount = lootValue;
                        break;
                    case "alcohol":
                        alcoholAmount = lootValue;
                        break;
                    case "physical_medicine":
                        physicalMedicineAmount = lootValue;
                        break;
                    case "chemical_medicine":
                        chemicalMedicineAmount = lootValue;
                        break;
                    case "psychological_medicine":
                        psychologicalMedicineAmount = lootValue;
                        break;
                    // Any name outside the five listed, including null, sets the medkit amount.
                    default:
                        medkitAmount = lootValue;
                        break;
                }
            }

            GlobalMapManager.SpawnDepot(new GlobalMapManager.GlobalMapDepot(depotName,
                description,
                region,
                segment,
                medkitAmount,
                foodAmount,
                alcoholAmount,
                physicalMedicineAmount,
                chemicalMedicineAmount,
                psychologicalMedicineAmount));

            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotSendTruck, this, OnSendTruck);


            End();
        }

        /// <summary>
        /// The name argument is ignored; the object saved without a key, normally the truck, is
        /// returned.
        /// </summary>
        public override object GetObject(string name = "")
        {
            Load(out object agent);
            return agent;
        }

        private void OnSendTruck()
        {
            // The event carries region in lastParam1 and segment in lastParam2; sends aimed at
            // other depots are ignored.
            if (Events.Gameplay.Scouting.OnDepotSendTruck.lastParam1 != region || Events.Gameplay.Scouting.OnDepotSendTruck.lastParam2 != segment)
            {
                return;
            }

            // The truck is kept so OnProductionStart can tell whether a production start belongs
            // to this depot.
            truck = GlobalMapManager.FindTruckOnTheWay(region, segment);
            Save(truck);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnDepotSendTruck, (Node)this);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotCancelTruck, this, OnCancelTruck);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotFetchTruck, this, OnFetchTruck);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnProductionStart, this, OnProductionStart);
        }

        private void OnCancelTruck()
        {
            if (Events.Gameplay.Scouting.OnDepotCancelTruck.lastParam1 != region || Events.Gameplay.Scouting.OnDepotCancelTruck.lastParam2 != segment)
                return;

            truck = null;
            // Clearing the saved truck makes a later load take the branch that waits for a new
            // send.
            ClearSavedObject();

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnDepotCancelTruck, (Node)this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnDepotFetchTruck, (Node)this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnProductionStart, (Node)this);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnDepotSendTruck, this, OnSendTruck);
        }

        private void OnFetchTruck()
        {
            if (Events.Gameplay.Scouting.OnDepotFetchTruck.lastParam1 != region || Events.Gameplay.Scouting.OnDepotFetchTruck.lastParam2 != segment)
            {
                return;
            }
                

            // Production-start stays subscribed after a fetch, so the node can still raise
            // "OnProductionStart" once the fetched truck starts production.
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnDepotFetchTruck, (Node)this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnDepotCancelTruck, (Node)this);
            RaiseEvent("OnTruckFetch");
        }

        private void OnProductionStart()
        {
            // Only a production start whose parameter equals this node's stored truck is handled.
            if (Events.Gameplay.Scouting.OnProductionStart.lastParam != truck)
                return;

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnProductionStart, (Node)this);
            RaiseEvent("OnProductionStart");
        }

        private void Despawn()
        {
            GlobalMapManager.DespawnDepot(region, segment);
        }

        public static bool EditorOnly => true;
    }
}
