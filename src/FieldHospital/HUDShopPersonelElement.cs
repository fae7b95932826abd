/*
 * Shop row for hiring one kind of personnel unit, read from the TEC_Units data by the serialized
 * unit key. The price rises with how many of that unit the player already has, has pending on
 * trains, or has picked in this row. GetBatchCost maps that count to a column of the unit's shop
 * data, and CountTotalCost sums it over each picked unit. FillData and FillCostData show the price
 * of the next unit. Activate can block the row when the unit's required building room is missing,
 * and FinalizeOrder passes the picked amount and the total to TrainController.
 */
using UnityEngine;
using UnityEngine.UI;
using Base;
using TMPro;

namespace FieldHospital
{
    public class HUDShopPersonelElement : HUDShopElement
    {

        [SerializeField]
        [GameDataSheetKey("TEC_Units")]
        string unit;
        [SerializeField]
        Image imageGlow;

        protected override string BatchSizeBuilderBase => "9";
        protected override string CostBuildierBase => "9999";


        const string NO_REQUIRED_BUILDING = "no_required_building";
        public override string Product => GameData.Units[unit].id_no_tier;

        public override string LocalisedName => GameData.Lang[GameData.Units[unit].id_no_tier];

        public override Sprite Icon => IconContainer.Instance.FindPersonelIcon(GameData.Units[unit].base_id);
        public override Sprite BigIcon => ActorGenerator.GetRandomFace(GameData.Units[unit].preset_cell[0]);

        protected override string[] ShopData => GameData.Units[unit].shop_cell;
        protected override int CurrentValue => PlayersManager.FindPlayerAgent<PlayerHuman>().Actors.CountActors(unit, false, true, false);

        protected override string Context => unit;

        public override string ResourceToUse => "hiring_pts";

        protected override int ValueCap
        {
            get
            {
                var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                return player.Actors.CountMaxCapForActor(unit);
            }
        }
        public override int TotalCost => CountTotalCost();

        public override void Activate()
        {
            base.Activate();
            // The building check runs only if base activation left the row unblocked, and a unit
            // with no default building is never blocked here.
            if (ElementIsBlocked == false)
            {
                var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                var data = GameData.Units[unit];
                if (string.IsNullOrEmpty(data.default_building))
                    return;

                var hasBuilding = player.Actors.FindBuildingRoom(data.default_building);
                if (hasBuilding == null)
                {
                    SwitchElementBlockState(true, NO_REQUIRED_BUILDING);
                }
            }
        }
        protected override void FillData()
        {
            // The count includes picks already made, so the price shown is for the next unit
            // beyond everything owned, pending and picked.
            int actorCount = CurrentValue + CountPending() + _pickedCount;

            _costPerBatch = GetBatchCost(actorCount);

            base.FillData();

            //relic color things - hardcoded but very limited in use

            if (unit.Contains("doctor"))
            {
                // Doctor units get a coloured glow chosen by a substring of the unit key; a doctor
                // key that matches none of the three keeps the sprite the image already had.
                imageGlow.enabled = true;
                if (unit.Contains("physical"))
                    imageGlow.sprite = IconContainer.FindIcon("GlowRed");
                else if (unit.Contains("chemical"))
                    imageGlow.sprite = IconContainer.FindIcon("GlowGreen");
                else if (unit.Contains("psychological"))
                    imageGlow.sprite = IconContainer.FindIcon("GlowBlue");
            }
            else
            {
                imageGlow.enabled = false;
            }

        }

        void FillCostData()
        {
            // Recomputes only the cost text, without the rest of FillData, so a change in the pick
            // updates the next-unit price.
            int actorCount = CurrentValue + CountPending() + _pickedCount;
            _costPerBatch = GetBatchCost(actorCount);
            TextUtility.FillIntToStringBuilder(_builderCost, _costPerBatch, -1, -1, true);
            costText.SetText(_builderCost);
        }

        protected override void FinalizeOrder()
        {
            Events.Gameplay.Train.OnActorOrder.Invoke(Product, PickedCountBatch);
            TrainController.CallToGivePersonel(PickedCountBatch, TotalCost, unit);
        }

        private int CountTotalCost()
        {
            int totalCost = 0;

            int cc = _pickedCount;
            // Starts from the count just below the last picked unit and walks down, so each picked
            // unit is priced by how many came before it. Example: 1 owned, 0 pending and 2 picked
            // give actorCount 2, which sums GetBatchCost(2) and GetBatchCost(1), that is
            // ShopData[3] + ShopData[2].
            int actorCount = CurrentValue + CountPending() + _pickedCount - 1;
            for (int i = 0; i < cc; ++i)
            {
                totalCost += GetBatchCost(actorCount - i);
            }
            return totalCost;
        }

        private int GetBatchCost(int count)
        {
            // Columns 1 to 4 of the shop data hold the price at zero, one, two, and three or more
            // prior units; any count below 1 falls to column 1, and a non-numeric cell makes
            // int.Parse throw.
            if (count == 1)
            {
                return int.Parse(ShopData[2]);
            }
            else if (count == 2)
            {
                return int.Parse(ShopData[3]);
            }
            else if (count >= 3)
            {
                return int.Parse(ShopData[4]);
            }
            else
            {
                return int.Parse(ShopData[1]);
            }
        }

        public override void TryChangePickedCount(int delta)
        {

            base.TryChangePickedCount(delta);
            FillCostData();
        }
    }
}
