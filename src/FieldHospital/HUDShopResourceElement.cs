/*
 * Shop row for ordering a game resource by its TEC_Game_Resources key, paid in military drafts at
 * a flat per-batch price taken from column 1 of the item's shop data. The current value and cap
 * come from the human player's resource store, truncated to int, and orders go to TrainController.
 */
using UnityEngine;

using Base;

namespace FieldHospital
{
    public class HUDShopResourceElement : HUDShopElement
    {

        [SerializeField]
        [GameDataSheetKey("TEC_Game_Resources")]
        string resource;

        public override string Product => resource;

        public override string LocalisedName => GameData.Lang[resource];

        public override Sprite Icon => IconContainer.FindIcon(resource);
        public override Sprite BigIcon => IconContainer.FindIcon(GameData.Items[resource].shop_icon);

        const int HOURS_TO_COUNT_FOR_PENDING = 4;
        protected override string[] ShopData => GameData.Items[resource].shop_cell;
        protected override int CurrentValue
        {
            get
            {
                var player = PlayersManager.FindPlayerAgent<PlayerHuman>();
                return (int)player.Resources[resource];
            }
        }
        protected override int ValueCap
        {
            get
            {
                var player = PlayersManager.FindPlayerAgent<PlayerHuman>();
                return (int)player.Resources.GetCurrentCap(resource);
            }
        }
        public override string ResourceToUse => "military_drafts";
        protected override string Context => resource;

        protected override void FinalizeOrder()
        {
            Events.Gameplay.Train.OnResourceOrder.Invoke(Product, PickedCountBatch);
            TrainController.CallToGiveResources(PickedCountBatch, TotalCost, resource);
        }
        protected override bool ShoultCountForPending(TrainController.TrainArrivalEvent ev)
        {
            // FullDate counts minutes here, so only arrivals within the next 240 minutes count as
            // pending, on top of the base rule.
            int dateLimit = DayTimeController.FullDate + (HOURS_TO_COUNT_FOR_PENDING * 60);
            return base.ShoultCountForPending(ev) && ev.ArrivalTime <= dateLimit;
        }
        protected override void FillData()
        {
            // Unlike the personnel row, this price does not depend on how many are owned or
            // picked.
            _costPerBatch = int.Parse(ShopData[1]);
            base.FillData();
        }
    }
}
