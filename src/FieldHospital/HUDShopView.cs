/*
 * Train station shop panel that gathers the amounts picked on its HUDShopElement rows into one
 * order paid from a single resource. While active it listens for language, minute and resource
 * changes to keep the cost template, the arrival timer and the total cost current, and
 * OnDeactivate removes those handlers. The confirm action works in two steps: the first shows a
 * summary window listing the picked rows, and the second buys everything if the player can afford
 * the total. RefreshNavigation links the unblocked rows vertically and sets the first as the
 * default, and selecting a row fills the description panel.
 */
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using FMODUnity;
using Base;
using TMPro;

namespace FieldHospital
{
    public class HUDShopView : HUDView
    {
        [System.Serializable]
        public struct SummaryEntry
        {
            public bool isUsed;//not used for gameplay, needed for development

            public TMP_Text name;
            public TMP_Text count;
            public TMP_Text cost;
            public Image icon;
            public HUDShopElement element;
        }

        [SerializeField]
        HUDControllableElement.ClickSound buttonClickSound = HUDControllableElement.ClickSound.UIClick;
        [SerializeField]
        TMP_Text totalCostText;
        [SerializeField]
        Color canBuyColor, cannotBuyColor;
        [SerializeField]
        TMP_Text[] orderText;
        [SerializeField]
        GameObject summaryWindow;
        [SerializeField]
        TMP_Text summaryResourceName;
        [SerializeField]
        string summaryResourceLockit;
        [SerializeField]
        int maxSummaryListCount;
        [SerializeField]
        Transform entriesPlace;
        [SerializeField]
        HUDShopElement[] shopElements;
        /// <summary>
        /// Summary rows are taken from the object pool; ClearEntries returns them all, so every row
        /// that is added must be tracked here.
        /// </summary>
        List<HUDTrainOrderEntry> orderEntries = new();

        [SerializeField]
        Sprite shopTypeSprite;
        [SerializeField]
        Image totalCostImage;
        [SerializeField]
        TMP_Text summaryTotalCostText;
        [SerializeField]
        TMP_Text summaryTrainETA;
        [SerializeField]
        GameObject inactiveTrainTimer;
        [SerializeField]
        GameObject activeTrainTimer;

        [SerializeField]
        TMP_Text trainText;

        [SerializeField]
        int targetTracks;

        [SerializeField]
        private string clickSoundCustom;

        string _clickSound;


        [Header("Description")]
        [SerializeField]
        Image descImage;
        [SerializeField]
        Image descPartnerImage;
        [SerializeField]
        Image descTitleImage;
        [SerializeField]
        TMP_Text descTitleText;
        [SerializeField]
        TMP_Text descText;

        StringBuilder _etaBuilder;

        bool _summaryShown;

        const string TRAIN_ORDER_ENTRY = "HUD_TrainOrderEntry";

        StringBuilder _totalCostBuilder = new StringBuilder("999999", 6);

        CUITrainStation _parentView;

        /// <summary>
        /// Positions of the "%h" and "%m" markers in the localized arrival template, found in
        /// RefreshLanguage and used as write positions by SetArrivalTrainTime.
        /// </summary>
        int _etaMarkerHour;
        int _etaMarkerMin;

        public bool SummaryActive => summaryWindow.activeSelf;

        /// <summary>
        /// First unblocked row found by RefreshNavigation; until it is set, DefaultControl falls
        /// back to the base default.
        /// </summary>
        private HUDControllableElement defaultItem;

        protected override HUDControllableElement DefaultControl
        {
            get
            {
                if (defaultItem != null)
                {
                    return defaultItem;
                }
                else return base.DefaultControl;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            _clickSound = HUDControllableElement.GetClickSoundAsString(buttonClickSound);
        }
        protected override void OnRefresh()
        {
            // A refresh while the summary is open rebuilds its rows and totals from the current
            // picks.
            if (SummaryActive)
            {
                ShowSummaryWindow();
            }
        }
        protected override void OnActivate()
        {
            // The parent station view is looked up once and cached on first activation.
            if (!_parentView)
            {
                _parentView = base.gameObject.GetComponentInParent<CUITrainStation>();
            }

            _parentView.ToggleChildviewTab(this);
            // Each handler added here is removed in OnDeactivate; the two lists must stay paired,
            // or a closed panel keeps reacting to events.
            Base.Events.Generic.OnLanguageChanged += RefreshLanguage;
            Events.Gameplay.Time.OnMinutePass += TrainArrivalTimeChange;
            Events.Player.State.OnResourceChange += UpdateTotalCost;

            // The ETA builder is built on the first activation only; later language changes
            // rebuild it through the event.
            if (_etaBuilder == null)
            {
                RefreshLanguage();
            }
            ActivateElements();

            // Navigation is rebuilt on each activation, after the rows have been activated.
            SetArrivalTrainTime(trainText);
            RefreshNavigation();
        }

        protected override void OnDeactivate()
        {
            ClearEntries();
            _lastPreviewedItem = null;

            Base.Events.Generic.OnLanguageChanged -= RefreshLanguage;
            Events.Gameplay.Time.OnMinutePass -= TrainArrivalTimeChange;
            Events.Player.State.OnResourceChange -= UpdateTotalCost;
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            Select(currentControl);

        }

        protected override void PostActivate()
        {
            base.PostActivate();
            // Each opening starts with the summary closed and the total recomputed.
            HideSummaryWindow();
            RefreshTotalCost();
        }
        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            // With currentControl null, a later Select(currentControl) in OnBecomeCurrent is
            // ignored, because Select accepts only shop rows.
            currentControl = null;
        }

        void RefreshLanguage()
        {
            var arrivalText = GameData.Lang["time_marker_hmin"];
            // The template is copied into a builder so the timer text can be rewritten in place
            // every minute; the marker indexes refer to this template.
            _etaBuilder = new StringBuilder(arrivalText, arrivalText.Length);
            _etaMarkerHour = arrivalText.IndexOf("%h");
            _etaMarkerMin = arrivalText.IndexOf("%m");

            // A language change also redraws the description of the last previewed row.
            if (_lastPreviewedItem)
            {
                SetDescription(_lastPreviewedItem);
            }
        }

        private void UpdateTotalCost(string resource)
        {
            RefreshTotalCost();        
        }

        private void TrainArrivalTimeChange(int hour, int minute)
        {
            SetArrivalTrainTime(trainText);
        }

        void ActivateElements()
        {
            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    castItem.ActivateElement();
                }
            }
        }

        /// <summary>
        /// Sums TotalCost over the shop rows among the view's elements; the cast skips elements
        /// that are not shop rows.
        /// </summary>
        private int GetTotalCost()
        {
            int totalCost = 0;
            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    totalCost += castItem.TotalCost;
                }
            }
            return totalCost;
        }

        /// <summary>
        /// Sums PickedCount over the shop rows; ShowSummaryWindow refuses to open when this is zero
        /// or less.
        /// </summary>
        private int GetTotalOrderingCount()
        {
            int totalCost = 0;
            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    totalCost += castItem.PickedCount;
                }
            }
            return totalCost;
        }

        private bool CheckIfPlayerCanBuy()
        {
            // A debug console cheat with a positive value skips the affordability check.
            if (DebugConsole.GetCheat("leavemealoan") > 0)
                return true;

            // The paying resource is taken from the first shop row found, so all rows in one view
            // are treated as paid from that resource.
            string costResource = null;

            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    costResource = castItem.ResourceToUse;
                    break;
                }
            }

            if (string.IsNullOrEmpty(costResource))//for weird edge cases
            {
                return false;
            }

            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // Equality is enough: a player holding exactly the total can buy.
            return player.Resources[costResource] >= GetTotalCost();
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            // Only the performed phase acts: the first confirm opens the summary and the next one
            // buys, and returning true consumes every phase. If nothing is picked the summary does
            // not open, so the next confirm tries to open it again rather than buying.
            if (context.performed)
            {
                if (_summaryShown)
                {
                    FinalizeOrder();
                }
                else
                {
                    ShowSummaryWindow();
                }
                PlayClickSound();
            }
            return true;
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // While the summary is open, cancel closes it instead of reaching the base handler;
            // phases of cancel other than performed return false.
            if (_summaryShown && type == INPT_Cancel)
            {
                if (context.performed)
                {
                    HideSummaryWindow();
                    PlayClickSound();
                    return true;
                }
                return false;
            }
            else
            {
                return base.TryInvokeInput(type, context);
            }
        }

        private void PlayClickSound()
        {
            // A custom sound path takes precedence over the sound derived from the serialized
            // click sound setting.
            if (string.IsNullOrEmpty(clickSoundCustom))
            {
                if (!string.IsNullOrEmpty(_clickSound))
                {
                    SceneAudioManager.Play2DSound(_clickSound);
                }
            }
            else
            {
                RuntimeManager.PlayOneShot(clickSoundCustom);
            }
        }
        public void ShowSummaryWindow()
        {
            // With nothing picked no summary is built, and _summaryShown stays as it was.
            if (GetTotalOrderingCount() <= 0)
                return;

            // Old rows go back to the pool before new ones are taken, so repeated refreshes do not
            // pile up rows.
            ClearEntries();

            summaryWindow.SetActive(true);
            summaryResourceName.SetText(GameData.Lang[summaryResourceLockit]);

            _summaryShown = true;

            var orderList = ObjectPool.GetFromGenericPool<List<HUDShopElement>>();
            int usedEntries = 0;
            foreach (var element in shopElements)
            {
                if (element.PickedCountBatch > 0)
                {
                    usedEntries++;
                    orderList.Add(element);
                }
            }

            // Blank filler rows pad the list up to maxSummaryListCount, and none are added when
            // more rows are picked than that. Each new row is moved to first sibling, so the
            // fillers end up below the picked rows. Example: a maximum of 5 with 2 picked rows
            // gives 3 blanks, and then the picked rows are inserted last to first, which leaves
            // them on top in shopElements order.
            for (int i = 0; i < maxSummaryListCount - usedEntries; ++i)
            {
                var entry = ObjectPool.GetFromPool(TRAIN_ORDER_ENTRY).GetComponent<HUDTrainOrderEntry>();
                entry.transform.SetParent(entriesPlace);
                entry.transform.SetAsFirstSibling();
                entry.transform.LocalReset();
                entry.FillData(null);
                orderEntries.Add(entry);
            }
            for (int e = usedEntries - 1; e >= 0; --e)
            {
                var entry = ObjectPool.GetFromPool(TRAIN_ORDER_ENTRY).GetComponent<HUDTrainOrderEntry>();
                entry.transform.SetParent(entriesPlace);
                entry.transform.SetAsFirstSibling();
                entry.transform.LocalReset();
                entry.FillData(orderList[e]);
                orderEntries.Add(entry);
            }

            // The layout is rebuilt at once so the window has its final size in this frame, and
            // the pooled list is returned only after its rows are filled.
            LayoutRebuilder.ForceRebuildLayoutImmediate(entriesPlace as RectTransform);
            ObjectPool.ReturnToGenericPool(orderList);


            Select(null);
            RefreshTotalCost(summaryTotalCostText);
            SetArrivalTrainTime(summaryTrainETA);
        }

        void ClearEntries()
        {
            for (int i = orderEntries.Count - 1; i >= 0; --i)
            {
                ObjectPool.ReturnToPool(orderEntries[i]);
            }
            orderEntries.Clear();
        }

        private void SetArrivalTrainTime(TMP_Text tmpText, bool includeArrivalDelay = true)
        {
            // The timer is shown only when a next arrival exists and lies in the future; otherwise
            // the inactive timer object is shown. Both timer objects are toggled whichever text is
            // being filled.
            int time = TrainController.GetNextArrivalTime(targetTracks, includeArrivalDelay);
            if (time > 0)
            {
                var now = DayTimeController.FullDate;
                int inMin = time - now;
                if (inMin > 0)
                {
                    inactiveTrainTimer.SetActive(false);
                    activeTrainTimer.SetActive(true);

                    // Splits the wait in minutes into hours and minutes, for example 135 minutes
                    // into 2 hours and 15 minutes, and writes both at the template markers.
                    int hours = inMin / 60;
                    int minutes = inMin - hours * 60;
                    TextUtility.FillIntToStringBuilder(_etaBuilder, hours, _etaMarkerHour, _etaMarkerHour + 1);
                    TextUtility.FillIntToStringBuilder(_etaBuilder, minutes, _etaMarkerMin, _etaMarkerMin + 1);
                    tmpText.SetText(_etaBuilder);
                    return;
                }
            }
            inactiveTrainTimer.SetActive(true);
            activeTrainTimer.SetActive(false);

        }

        public void HideSummaryWindow()
        {
            summaryWindow.SetActive(false);
            _summaryShown = false;
            EventSystem.current.SetSelectedGameObject(null);
        }

        public void FinalizeOrder()
        {
            // An unaffordable order leaves the picks and the summary window unchanged.
            if (!CheckIfPlayerCanBuy())
                return;

            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    castItem.MakeOrder();
                }
            }
            HideSummaryWindow();
            RefreshTotalCost();
            SetArrivalTrainTime(trainText);
        }

        public void RefreshTotalCost(TMP_Text target = null)
        {
            if (target == null)
            {
                target = totalCostText;
            }

            totalCostImage.sprite = shopTypeSprite;

            TextUtility.FillIntToStringBuilder(_totalCostBuilder, GetTotalCost());
            target.SetText(_totalCostBuilder);
            // The affordability colour is copied to every order label so they match the total.
            target.color = CheckIfPlayerCanBuy() ? canBuyColor : cannotBuyColor;

            for (int i = 0; i < orderText.Length; ++i)
            {
                orderText[i].color = target.color;
            }
        }

        public override void Select(HUDControllableElement control, bool withMouse = false)
        {

            // Anything other than a shop row, null included, is ignored, so the base selection
            // never moves to a control that is not a row.
            if (!(control is HUDShopElement))
            {
                return;
            }

            base.Select(control, withMouse);

            foreach (var item in _hudElements)
            {
                var castItem = item as HUDShopElement;
                if (castItem != null)
                {
                    // The row that contains the control is marked selected and described, and the
                    // rest are deselected.
                    if (castItem.IsParentOf(control))
                    {
                        castItem.MarkSelected();
                        SetDescription(castItem);
                    }
                    else
                    {
                        castItem.MarkDeselected();
                    }
                }
            }
        }

        private void RefreshNavigation()
        {
            HUDShopElement firstSelectable = null;
            Selectable prevSelectable = null;
            Selectable nextSelectable = null;

            // Blocked rows (FSMBlock) are skipped: each unblocked row points up to the previous
            // unblocked row and down to the first unblocked row found after it. Example: with rows
            // A, B (blocked) and C, A links down to C and C links up to A.
            for (int i = 0; i < shopElements.Length; i++)
            {
                if (!shopElements[i].FSMBlock)
                {
                    if (firstSelectable == null)
                    {
                        firstSelectable = shopElements[i];
                    }
                    var nav = shopElements[i].Selectable.navigation;
                    nav.selectOnUp = prevSelectable != null ? prevSelectable : null;
                    var ii = i + 1;
                    if (ii < shopElements.Length)
                    {
                        for (int f = ii; f < shopElements.Length; ++f)
                        {
                            if (!shopElements[f].FSMBlock)
                            {
                                nextSelectable = shopElements[f].Selectable;
                                break;
                            }
                        }

                    }
                    nav.selectOnDown = nextSelectable != null ? nextSelectable : null;
                    prevSelectable = shopElements[i].Selectable;
                    shopElements[i].Selectable.navigation = nav;
                }
            }
            // The first unblocked row becomes the default control and is force-selected; if every
            // row is blocked, the previous default stays.
            if (firstSelectable != null)
            {
                defaultItem = firstSelectable;
                DefaultControl.ForceSelect();
            }

        }

        HUDShopElement _lastPreviewedItem;
        private void SetDescription(HUDShopElement shopElement)
        {
            // Stored so that RefreshLanguage can redraw this description.
            _lastPreviewedItem = shopElement;
            descImage.sprite = shopElement.MainIcon;
            descTitleImage.sprite = shopElement.Icon;
            descTitleText.SetText(shopElement.LocalisedName);
            // Descriptions are looked up under the product key plus "_desc".
            descText.SetText(GameData.Lang[shopElement.Product + "_desc"]);

            if (shopElement is HUDShopPersonelElement castedPersonelElement)
            {
                // Only the personnel product "medic" shows the partner image, copying the main
                // image; other personnel rows hide it, and non-personnel rows leave it as it was.
                if (castedPersonelElement.Product == "medic" && descPartnerImage != null)
                {
                    descPartnerImage.gameObject.SetActive(true);
                    descPartnerImage.sprite = descImage.sprite;
                }
                else if (descPartnerImage != null)
                    descPartnerImage.gameObject.SetActive(false);
            }

        }
    }
}
