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
            int num = 0;
            if ((bool)actorBuilding)
            {
                num = Mathf.RoundToInt(actorBuilding.GetParamModOfRoom("truck_count"));
            }
            Dictionary<ActorVehicle, GlobalMapRegionSegment> trucksOnGlobalMap = MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap;
            int num2 = 0;
            foreach (KeyValuePair<ActorVehicle, GlobalMapRegionSegment> item in trucksOnGlobalMap)
            {
                trucks[num2++].Refresh(item.Key, item.Value);
            }
            for (; num2 < trucks.Length; num2++)
            {
                if (num2 < num)
                {
                    trucks[num2].Refresh(null, null);
                }
                else
                {
                    trucks[num2].ToggleOFF();
                }
            }
        }
    }
}
