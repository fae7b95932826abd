/*
 * Subview showing the warehouse's truck slots, refreshed on activation and then once per second of
 * unscaled time. Trucks currently on the global map take the first slots. The remaining slots up
 * to the warehouse's "truck_count" room parameter are shown empty, and the rest are turned off.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDBuildingWarehouseSubview : HUDBuildingCustomView
    {
        [SerializeField] private HUDBuildingWarehouseTruckData[] trucks;
        private float _rareUpdateTimer;

        protected override void OnActivate()
        {
            base.OnActivate();
            RefreshTrucks();
        }

        protected override void Update()
        {
            base.Update();
            // Unscaled time keeps the tick running when game speed changes or time is blocked.
            // Subtracting 1 rather than resetting keeps the cadence; for example, 1.02 s leaves
            // 0.02.
            if ((_rareUpdateTimer += Time.unscaledDeltaTime) < 1f)
            {
                return;
            }
            _rareUpdateTimer -= 1f;
            RefreshTrucks();
        }

        private void RefreshTrucks()
        {
            PlayerGameAgent playerGameAgent = PlayersManager.FindPlayerAgent<PlayerHuman>();
            ActorBuilding actorBuilding = playerGameAgent.Actors.FindBuilding("warehouse");
            int truckCount = 0;
            // With no warehouse, truckCount stays 0, so every slot not holding a map truck is
            // turned off.
            if ((bool)actorBuilding)
            {
                truckCount = Mathf.RoundToInt(actorBuilding.GetParamModOfRoom("truck_count"));
            }
            Dictionary<ActorVehicle, GlobalMapRegionSegment> trucksOnGlobalMap = MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap;
            int truckIndex = 0;
            foreach (KeyValuePair<ActorVehicle, GlobalMapRegionSegment> truckOnMap in trucksOnGlobalMap)
            {
                trucks[truckIndex++].Refresh(truckOnMap.Key, truckOnMap.Value);
            }
            for (; truckIndex < trucks.Length; truckIndex++)
            {
                // For example, truckCount 3, one truck on the map and five slots give slot 0
                // filled, slots 1–2 empty and slots 3–4 off.
                if (truckIndex < truckCount)
                {
                    trucks[truckIndex].Refresh(null, null);
                }
                else
                {
                    trucks[truckIndex].ToggleOFF();
                }
            }
        }
    }
}
