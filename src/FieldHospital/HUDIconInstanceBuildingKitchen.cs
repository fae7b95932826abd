/*
 * Shows the kitchen's food and alcohol use per feed and the time until the next feed. An amount is
 * drawn in warningColor with a warning sprite when it exceeds the player's stock. OnMinutePass
 * refreshes the icon every game minute unless a save load is pending. In that case the OnLoad
 * handler, added in Initialize only while loading, refreshes once and then removes itself.
 * RefreshText rebuilds the two string builders from the localized timer format, and OnRefresh
 * builds them lazily if they do not exist yet. Both builders are filled in place to avoid
 * per-frame string allocation.
 */
using System;
using System.Text;

using TMPro;

using UnityEngine;
using UnityEngine.UI;
using Base;

namespace FieldHospital
{
    public class HUDIconInstanceBuildingKitchen : HUDIconInstanceBuilding
    {
        [SerializeField]
        private RectTransform counter;
        [SerializeField]
        private TMP_Text amountFoodPart;
        [SerializeField]
        private TMP_Text amountAlcoholPart;
        [SerializeField]
        private TMP_Text timePart;
        [SerializeField]
        private GameObject andText;
        [SerializeField]
        private Image foodImage;
        [SerializeField]
        private Image alcoholImage;
        [SerializeField]
        private Color oryginalColor;
        [SerializeField]
        private Color warningColor;
        [SerializeField]
        private Sprite foodIcon;
        [SerializeField]
        private Sprite warningFoodIcon;
        [SerializeField]
        private Sprite alcoholIcon;
        [SerializeField]
        private Sprite warningAlcoholIcon;
        private StringBuilder amountBuilder;
        private StringBuilder timeBuilder;
        private const string HUD_TIMER = "HUD_In_time";
        /// <summary>
        /// Minutes in a day (1440); the time to the next feed is wrapped to less than one day
        /// before it is split into hours and minutes.
        /// </summary>
        private const int timeCap = 24 * 60;
        private int indexOfHour;
        private int indexOfMin;
        private PlayerHuman player;
        private AIBehaviourKitchenLoop kitchenLoop;
        /// <summary>
        /// Cached on first success; while the building's behaviour is not a kitchen loop it stays
        /// null and is looked up again on each access.
        /// </summary>
        private AIBehaviourKitchenLoop KitchenLoop
        {
            get
            {
                if(kitchenLoop == null)
                {
                    kitchenLoop = Building.CurrentBehaviour as AIBehaviourKitchenLoop;
                }
                return kitchenLoop;
            }
        }

        #region Show
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            Events.Gameplay.Time.OnMinutePass += OnTimeChanged;
            if(Base.GameSave.LoadPending)
            {
                // Subscribed only during a pending load; OnLoadComplete removes this handler after
                // its first call.
                Base.Events.Generic.SaveState.OnLoad += OnLoadComplete;
            }
        }
        #endregion
        #region Init Deinit

        protected override void DisposeInner()
        {
            base.DisposeInner();
            Events.Gameplay.Time.OnMinutePass -= OnTimeChanged;
            // Removing a handler that was never added leaves the delegate unchanged, so this is
            // valid whether or not a load was pending.
            Base.Events.Generic.SaveState.OnLoad -= OnLoadComplete;
        }

        #endregion
        #region Events

        protected override void RefreshText()
        {
            base.RefreshText();
            RefreshBuilder();
            Refresh();
        }
        private void RefreshBuilder()
        {
            // Three placeholder characters that FillIntToStringBuilder overwrites; the builder is
            // reused for food and then alcohol, and each SetText runs before the next fill.
            amountBuilder = new StringBuilder("999");
            string secondsFormat = Base.GameData.Lang[HUD_TIMER];
            timeBuilder = new StringBuilder(secondsFormat);
            // Positions of the hour and minute placeholders in the localized format; OnRefresh
            // writes digits at these offsets.
            indexOfHour = secondsFormat.IndexOf("%h");
            indexOfMin = secondsFormat.IndexOf("%m");
        }
        private void OnTimeChanged(int hour, int min)
        {
            // Minute ticks during a load are skipped because OnLoadComplete refreshes once the
            // load ends.
            if(Base.GameSave.LoadPending)
            {
                return;
            }
            OnRefresh();
        }
        private void OnLoadComplete()
        {
            Base.Events.Generic.SaveState.OnLoad -= OnLoadComplete;
            OnRefresh();
        }
        protected override void OnRefresh()
        {
            if(player == null)
            {
                player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            }
            // Without a kitchen loop there is nothing to show, so the previous values stay on
            // screen.
            if(KitchenLoop == null)
            {
                return;
            }
            if(timeBuilder == null || amountBuilder == null)
            {
                RefreshBuilder();
            }
            int currentTime = HUDBuildingKitchenView.GetTimeToNextFeed();
            // Example: 1530 minutes gives 1530 % 1440 = 90, so hour = 1 and min = 30.
            int hour = currentTime % timeCap / 60;
            int min = currentTime % timeCap % 60;
            int foodAmount = (int)KitchenLoop.GetCurrentFoodConsumption(true);
            int alcoholAmount = (int)KitchenLoop.GetCurrentAlcoholConsumption();
            // If no player is resolved, the stock falls back to the amount itself, so the
            // comparison below shows no warning.
            int foodInWarehouse = player ? (int)player.Resources["food"] : foodAmount;
            int alcoholInWarehouse = player ? (int)player.Resources["alcohol"] : alcoholAmount;
            bool needRebuildLayout = false;
            // Compared before the SetActive calls below; the layout is rebuilt only when the
            // alcohol part appears or disappears, because that changes the counter's size.
            if((alcoholAmount > 0 && !alcoholImage.gameObject.activeInHierarchy) || (alcoholAmount <= 0 && alcoholImage.gameObject.activeInHierarchy))
            {
                needRebuildLayout = true;
            }
            amountAlcoholPart.gameObject.SetActive(alcoholAmount > 0);
            andText.SetActive(alcoholAmount > 0);
            alcoholImage.gameObject.SetActive(alcoholAmount > 0);
            TextUtility.FillIntToStringBuilder(amountBuilder, foodAmount, 0, 2, false, ' ');
            amountFoodPart.SetText(amountBuilder);
            // Strictly greater: stock equal to use is not a warning.
            if(foodAmount > foodInWarehouse)
            {
                amountFoodPart.color = warningColor;
                foodImage.sprite = warningFoodIcon;
            }
            else
            {
                amountFoodPart.color = oryginalColor;
                foodImage.sprite = foodIcon;
            }
            // The alcohol text and sprite are only updated while they are visible; otherwise they
            // are left as they were.
            if(alcoholAmount > 0)
            {
                TextUtility.FillIntToStringBuilder(amountBuilder, alcoholAmount, 0, 2, false, ' ');
                amountAlcoholPart.SetText(amountBuilder);
                if(alcoholAmount > alcoholInWarehouse)
                {
                    amountAlcoholPart.color = warningColor;
                    alcoholImage.sprite = warningAlcoholIcon;
                }
                else
                {
                    amountAlcoholPart.color = oryginalColor;
                    alcoholImage.sprite = alcoholIcon;
                }
            }
            TextUtility.FillIntToStringBuilder(timeBuilder, hour, indexOfHour, indexOfHour + 1, false, ' ');
            // Hours are padded with a space, minutes with '0', so 1 hour 5 minutes fills as " 1"
            // and "05" in their slots.
            TextUtility.FillIntToStringBuilder(timeBuilder, min, indexOfMin, indexOfMin + 1, false, '0');
            timePart.SetText(timeBuilder);
            if(needRebuildLayout)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(counter);
            }
        }
        #endregion
    }
}
