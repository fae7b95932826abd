/*
 * Places a looting location on the global map and follows one scout's trip to it. The location
 * becomes unavailable when a scout is sent to its region and segment, becomes available again if
 * that scout's trip is cancelled, and is looted and removed when the scout arrives, which raises
 * AfterExploring. Region and segment are saved under keys built from the node's name, and each
 * handler compares them and the saved scout with the global event's last parameters to ignore
 * other locations. Begin ends the node at once, ChangeAvailability swaps between waiting for a
 * send and waiting for arrival, and the rest runs in event handlers.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;

namespace FieldHospital
{
    public class SpawnGlobalMapLootingLocationNode : ActionNode, IEventNode
    {
        private int _count;
        private string _regionCache;
        private string _segmentCache;

        public SpawnGlobalMapLootingLocationNode(NodeData data) : base(data)
        {
            // Count is the number of loot type and amount input pairs that Begin reads. The cache
            // keys are prefixed with the node's Name, so a node named Cellar stores its region
            // under "Cellar_region".
            _count = data.GetInt("Count");
            _regionCache = Name + "_region";
            _segmentCache = Name + "_segment";
        }

        public void OnGameLoaded()
        {
            // A saved scout means a trip was under way when the game was saved, so the arrival and
            // cancel handlers are reattached; otherwise the node waits for a scout to be sent.
            Load(out ActorHuman scout);

            // Saves of version 1 or lower may lack the region, so it is rebuilt before any handler
            // compares against it.
            if ((int)GameManager.LOADED_SAVE_VERSION <= 1)
                TryFindRegionAfterOldSave();

            if (scout)
            {
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnLocationReached);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingCancelActor, this, OnActorCancel);
                return;
            }

            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingSendActor, this, OnActorSent);
        }


        public void OnGameSave()
        {
        }

        /// <summary>
        /// Starsze wersje zapisu gry przechowywaly tylko informacje o segmencie.
        /// Region trzeba doladowac na podstawie segmentu.
        /// </summary>
        private void TryFindRegionAfterOldSave()
        {
            // Does nothing when a region is already stored. Otherwise it looks up the region for
            // the loaded segment and, only if one is found, stores it together with that segment
            // under this node's keys.
            Load(out string regionCache, _regionCache);
            if (!string.IsNullOrEmpty(regionCache))
                return;

            Load(out string segmentCache);
            regionCache = GlobalMapManager.FindRegionOfLootingLocationBySegment(segmentCache);
            if (string.IsNullOrEmpty(regionCache))
                return;

            Save(regionCache, _regionCache);
            Save(segmentCache, _segmentCache);
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();

            _events["AfterExploring"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();


            string lootName = GetLinkedString("name");
            string description = GetLinkedString("description");
            string region = GetLinkedString("region");
            string segment = GetLinkedString("segment");
            int medkitAmount = 0;
            int foodAmount = 0;
            int alcoholAmount = 0;
            int physicalMedicineAmount = 0;
            int chemicalMedicineAmount = 0;
            int psychologicalMedicineAmount = 0;

            // Each pair i supplies a loot type name from input PARAM[i] and an amount, truncated
            // to int, from PARAM_OUT[i]. Any name other than the five listed sets the medkit
            // amount. A repeated name keeps the last amount, so food 3 followed by food 5 gives 5.
            for (int lootCounter = 0; lootCounter < _count; lootCounter++)
            {
                string lootCountName = GetLinkedString(Node.PARAM[lootCounter]);
                int lootCountValue = (int)GetLinkedNumber(Node.PARAM_OUT[lootCounter]);

                switch (lootCountName)
                {
                    case "food":
                        foodAmount = lootCountValue;
                        break;
                    case "alcohol":
                        alcoholAmount = lootCountValue;
                        break;
                    case "physical_medicine":
                        physicalMedicineAmount = lootCountValue;
                        break;
                    case "chemical_medicine":
                        chemicalMedicineAmount = lootCountValue;
                        break;
                    case "psychological_medicine":
                        psychologicalMedicineAmount = lootCountValue;
                        break;
                    default:
                        medkitAmount = lootCountValue;
                        break;
                }
            }


            GlobalMapManager.SpawnLootingLocation(new GlobalMapManager.GlobalMapLootingLocation(lootName,
                description,
                region,
                segment,
                medkitAmount,
                foodAmount,
                alcoholAmount,
                physicalMedicineAmount,
                chemicalMedicineAmount,
                psychologicalMedicineAmount));

            // Only a send to this region and segment moves the node on; region and segment are
            // saved after spawning so the handlers can match events against them.
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingSendActor, this, OnActorSent);

            Save(region, _regionCache);
            Save(segment, _segmentCache);
            End();
        }

        /// <summary>
        /// Returns the object saved without a key, which OnActorSent sets to the sent scout; the
        /// name argument is ignored.
        /// </summary>
        public override object GetObject(string name = "")
        {
            Load(out object agent);
            return agent;
        }

        private void OnActorSent()
        {
            TryFindRegionAfterOldSave();
            Load(out string regionCache, _regionCache);
            Load(out string segmentCache, _segmentCache);
            // A send to another location returns early. On a match, the scout is saved, which
            // later decides the resubscriptions in OnGameLoaded, and the location is made
            // unavailable.
            if (Events.Gameplay.Scouting.OnLootingSendActor.lastParam1 != regionCache || Events.Gameplay.Scouting.OnLootingSendActor.lastParam2 != segmentCache)
            {
                return;
            }

            Actor scout = Events.Gameplay.Scouting.OnLootingSendActor.lastParam3;
            Save(scout);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingCancelActor, this, OnActorCancel);

            ChangeAvailability(false);
        }

        /// <summary>
        /// Passing true reopens the location and waits for the next send; passing false closes it
        /// and waits for the sent scout to arrive.
        /// </summary>
        private void ChangeAvailability(bool available)
        {
            TryFindRegionAfterOldSave();
            Load(out string regionCache, _regionCache);
            Load(out string segmentCache, _segmentCache);
            GlobalMapManager.MarkLocationAvailable(regionCache, segmentCache, available);
            if (available)
            {
                NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLocationReached, (Node)this);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingSendActor, this, OnActorSent);
                return;
            }

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLootingSendActor, (Node)this);
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnLocationReached);
        }

        private void OnActorCancel()
        {
            TryFindRegionAfterOldSave();
            Load(out string regionCache, _regionCache);
            Load(out string segmentCache, _segmentCache);
            Load(out Actor scout);
            // Region, segment and scout must all match, so a cancel for a different scout at the
            // same place is ignored.
            if (Events.Gameplay.Scouting.OnLootingCancelActor.lastParam1 != regionCache ||
                Events.Gameplay.Scouting.OnLootingCancelActor.lastParam2 != segmentCache ||
                Events.Gameplay.Scouting.OnLootingCancelActor.lastParam3 != scout)
            {
                return;
            }

            ChangeAvailability(true);
        }

        private void OnLocationReached()
        {
            TryFindRegionAfterOldSave();
            Load(out string regionCache, _regionCache);
            Load(out string segmentCache, _segmentCache);
            Load(out Actor scout);
            // Arrival is matched on the scout alone. The arrival subscription is removed before
            // looting so this handler runs once; then AfterExploring is raised and the location is
            // despawned.
            if (Events.Gameplay.Scouting.OnLocationReached.lastParam != scout)
            {
                return;
            }

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLocationReached, (Node)this);
            GlobalMapManager.Loot(regionCache, segmentCache, scout as ActorHuman);
            RaiseEvent("AfterExploring");

            Despawn();
        }

        private void Despawn()
        {
            TryFindRegionAfterOldSave();
            Load(out string regionCache, _regionCache);
            Load(out string segmentCache, _segmentCache);
            GlobalMapManager.DespawnLootingLocation(regionCache, segmentCache);
        }

        public static bool EditorOnly => true;
    }
}
