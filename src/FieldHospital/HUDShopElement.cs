/*
 * Base for one row of the train-station shop, with subclasses supplying the product, resource,
 * shop data, current value and cap. The player picks a count of batches with horizontal input, and
 * it is clamped so that owned plus pending plus picked stays within the cap. The picker, fill bar,
 * pending text and cost texts are refreshed after each change. `MakeOrder` deducts the cost from
 * the player's resource and hands off to the subclass's `FinalizeOrder`. Rows can be blocked by a
 * tutorial flag: blocked rows ignore selection, and vertical navigation skips over them.
 */
using System;
using System.Text;
using Base.Core;
using UnityEngine;
using UnityEngine.UI;
using Base;
using FMODUnity;
using TMPro;
using Base.Utils.UI;
using UnityEngine.InputSystem;
using Base.FSM;

namespace FieldHospital
{
    public abstract class HUDShopElement : HUDControllableElement
    {
        [SerializeField]
        private HUDControllableElement.ClickSound buttonClickSound = HUDControllableElement.ClickSound.UIClick;

        [SerializeField]
        private Transform pivot;
        [SerializeField]
        private TMP_Text objectName;
        [SerializeField]
        private Image objectIcon;
        [SerializeField]
        protected TMP_Text costText;
        [SerializeField]
        private TMP_Text batchSizeText;
        [SerializeField]
        private TMP_Text totalCost;
        [SerializeField]
        private TMP_Text text;
        [SerializeField]
        private TMP_Text pendingText;
        [SerializeField]
        private HUDPicker amountPicker;
        [SerializeField]
        private TMP_Text backgroundText;
        [SerializeField]
        private TMP_Text backgroundPendingText;
        [SerializeField]
        private Image amountToAdd;
        [SerializeField]
        private Image amountOwned;
        [SerializeField]
        private GameObject hover;
        [SerializeField]
        private GameObject blocker;
        [SerializeField]
        private TMP_Text blockerText;
        [SerializeField]
        private HUDControllableElement[] childControllables;

        [SerializeField]
        private string clickSoundCustom;

        /// <summary>
        /// Sound name resolved from `buttonClickSound` in `Initialize`; `clickSoundCustom` takes
        /// precedence over it when non-empty.
        /// </summary>
        private string _clickSound;

        protected StringBuilder _builderCost;

        /// <summary>
        /// `_pickedCount` counts batches, not units; `PickedCountBatch` converts to units using
        /// `_batchSize`, which `FillData` parses from `ShopData[0]`.
        /// </summary>
        protected int _pickedCount;
        protected int _batchSize;
        protected int _costPerBatch;

        protected Sprite mainIcon;

        protected virtual string CostBuildierBase => "999";

        protected virtual string BatchSizeBuilderBase => "999";

        public abstract string ResourceToUse { get; }

        public abstract string Product { get; }

        public abstract string LocalisedName { get; }

        public abstract Sprite Icon { get; }

        public abstract Sprite BigIcon { get; }

        public Sprite MainIcon { get; set; }

        protected HUDShopView ShopParent => ParentView as HUDShopView;

        protected abstract string[] ShopData { get; }

        protected abstract int CurrentValue { get; }

        protected abstract int ValueCap { get; }

        protected abstract string Context { get; }

        public virtual int TotalCost => _costPerBatch * _pickedCount;

        public int PickedCount => _pickedCount;

        public int PickedCountBatch => _pickedCount * _batchSize;

        public bool FSMBlock => CheckBlockOfElement();

        public bool ElementIsBlocked { get; private set; }

        /// <summary>
        /// Target uniform scale for `pivot`, approached gradually in `Update`.
        /// </summary>
        private float _targetScale;

        #region Neighbours
        private HUDShopElement neighbourUp;
        private HUDShopElement neighbourDown;
        #endregion

        /// <summary>
        /// Caches the shop-element neighbours above and below from the selectable's explicit
        /// navigation, so `OnNavigate` can walk past blocked rows; a neighbour that is not an
        /// `HUDShopElement` stays null.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            _clickSound = HUDControllableElement.GetClickSoundAsString(buttonClickSound);

            if (Selectable.navigation.selectOnUp != null)
            {
                neighbourUp = Selectable.navigation.selectOnUp.GetComponent<HUDShopElement>();
            }

            if (Selectable.navigation.selectOnDown != null)
            {
                neighbourDown = Selectable.navigation.selectOnDown.GetComponent<HUDShopElement>();
            }
        }

        /// <summary>
        /// Re-evaluates the tutorial block on each activation and listens for train arrivals until
        /// `Deactivate` removes the handler.
        /// </summary>
        public override void Activate()
        {
            SwitchElementBlockState(FSMBlock);

            Events.Gameplay.Train.OnArrival += RefreshOnTrainArrival;
        }

        /// <summary>
        /// Maps the product to its tutorial flag name; the row counts as blocked when that flag's
        /// value is exactly 1.
        /// </summary>
        private bool CheckBlockOfElement()
        {
            var idString = "";
            switch (Product)
            {
                case "food":
                    idString = "food_block";
                    break;
                case "alcohol":
                    idString = "alcohol_block";
                    break;
                case "physical_medicine":
                    idString = "redMed_block";
                    break;
                case "chemical_medicine":
                    idString = "greenMed_block";
                    break;
                case "psychological_medicine":
                    idString = "blueMed_block";
                    break;
                case "doctor_spec_physical":
                    idString = "surgeon_block";
                    break;
                case "doctor_spec_psychological":
                    idString = "traumaSpec_block";
                    break;
                case "doctor_spec_chemical":
                    idString = "chemicalSpec_block";
                    break;
                case "engineer":
                    idString = "engineer_block";
                    break;
                case "medic":
                    idString = "medic_block";
                    break;
                case "nurse":
                    idString = "nurse_block";
                    break;
                case "scout":
                    idString = "scout_block";
                    break;
                default:
                    break;
            }

            return TutorialManager.GetTutorialValue(idString) == 1;
        }

        /// <summary>
        /// Shows or hides the blocker and records the state. The optional text is a language key
        /// and is shown only when the row is blocked and the key is non-empty. When `blockerText`
        /// is unassigned, the method returns before `RefreshTotalCost` as well.
        /// </summary>
        protected void SwitchElementBlockState(bool isBlocked, string text = "")
        {
            blocker.SetActive(isBlocked);
            ElementIsBlocked = isBlocked;
            if (blockerText == null)
            {
                return;
            }

            if (isBlocked && !string.IsNullOrEmpty(text))
            {
                blockerText.gameObject.SetActive(true);
                blockerText.SetText(GameData.Lang[text], true);
            }
            else
            {
                blockerText.gameObject.SetActive(false);
            }

            RefreshTotalCost();
        }

        /// <summary>
        /// Resets the row for a fresh visit: the cost builder is created once from
        /// `CostBuildierBase`, the pick is cleared, texts are filled, and the owned bar is set to
        /// the freshly computed fill with nothing picked.
        /// </summary>
        public void ActivateElement()
        {
            if (_builderCost == null)
            {
                _builderCost = new StringBuilder(CostBuildierBase, CostBuildierBase.Length);
            }

            _pickedCount = 0;

            FillData();

            RefreshTotalCost();
            amountOwned.fillAmount = amountToAdd.fillAmount;

            _targetScale = 1f;
            pivot.localScale = Vector3.one;
        }

        /// <summary>
        /// Sets the main icon, name and icon, parses the batch size from the first shop-data entry,
        /// and writes the already-held `_costPerBatch` into the cost text.
        /// </summary>
        protected virtual void FillData()
        {
            MainIcon = BigIcon;

            objectName.SetText(LocalisedName, true);
            if (objectIcon)
            {
                objectIcon.sprite = Icon;
            }

            _batchSize = int.Parse(ShopData[0]);

            TextUtility.FillIntToStringBuilder(_builderCost, _costPerBatch, -1, -1, true);
            costText.SetText(_builderCost);
        }

        public override void Deactivate()
        {
            Events.Gameplay.Train.OnArrival -= RefreshOnTrainArrival;
        }

        public override void OnAction(InputAction.CallbackContext context)
        {

        }

        /// <summary>
        /// Ignored while the shop summary is open, or for analog input when analog navigation is
        /// blocked. Horizontal input changes the pick by one batch. Vertical input selects the
        /// target, or if that is a blocked neighbour, walks further in the same direction to the
        /// first unblocked row.
        /// </summary>
        public override void OnNavigate(Vector2 delta, bool dPad = false)
        {
            if (blockAnalogNavigation && !dPad || ShopParent.SummaryActive)
            {
                return;
            }

            if (!IsInputHorizontal(delta))
            {
                var selectable = GetSelectableFromInput(delta);

                if (selectable == null)
                {
                    return;
                }

                if (neighbourUp != null && selectable == neighbourUp.Selectable && neighbourUp.ElementIsBlocked)
                {
                    var neighbourBeyond = neighbourUp;

                    // The walk stops at an unblocked row, at a row with no further link, at a row
                    // whose link points to itself, or at a row whose next link is not a shop
                    // element.
                    while (neighbourBeyond.ElementIsBlocked && 
                        neighbourBeyond.Selectable.navigation.selectOnUp != null && 
                        neighbourBeyond.Selectable.navigation.selectOnUp != neighbourBeyond.Selectable &&
                        neighbourBeyond.neighbourUp != null)
                    {
                        neighbourBeyond = neighbourBeyond.neighbourUp;
                    }
                    // If the walk ends on a row that is still blocked, nothing is selected and the
                    // current row keeps focus.
                    if (!neighbourBeyond.ElementIsBlocked)
                    {
                        neighbourBeyond.Selectable.Select();
                        return;
                    }
                }
                else if (neighbourDown != null && selectable == neighbourDown.Selectable && neighbourDown.ElementIsBlocked)
                {
                    var neighbourBeyond = neighbourDown;

                    while (neighbourBeyond.ElementIsBlocked && 
                        neighbourBeyond.Selectable.navigation.selectOnDown != null && 
                        neighbourBeyond.Selectable.navigation.selectOnDown != neighbourBeyond.Selectable &&
                        neighbourBeyond.neighbourDown != null)
                    {
                        neighbourBeyond = neighbourBeyond.neighbourDown;
                    }

                    if (!neighbourBeyond.ElementIsBlocked)
                    {
                        neighbourBeyond.Selectable.Select();
                        return;
                    }
                }
                else
                {
                    selectable.Select();
                    return;
                }
            }
            else
            {
                TryChangePickedCount(delta.x > 0 ? 1 : -1);
            }
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {

        }

        private void PlayClickSound()
        {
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

        /// <summary>
        /// With keyboard and mouse, holding left Shift multiplies the step by 999, so one press
        /// jumps to the cap or back to zero.
        /// </summary>
        public virtual void TryChangePickedCount(int delta)
        {
            if (!PlayerAgentBase.GamepadInUse)
            {
                var keyboard = Keyboard.current;

                if (keyboard?.leftShiftKey.isPressed == true)
                {
                    delta *= 999;
                }
            }
            

            if (delta > 0)
            {
                // Room left, in batches, rounded down by integer division. For example, a cap of
                // 100, 10 pending, 40 owned and a batch of 5 allow (100 − 10 − 40) / 5 = 10
                // batches; a negative result is treated as 0.
                var max = (ValueCap - CountPending() - CurrentValue) / _batchSize;

                max = max < 0 ? 0 : max;

                if (_pickedCount >= max)
                {
                    return;
                }

                _pickedCount = Mathf.Clamp(_pickedCount + delta, 0, max);
            }
            else
            {
                // Decreasing from zero is ignored, and any decrease that would go below zero stops
                // at zero.
                if(_pickedCount == 0)
                {
                    return;
                }

                _pickedCount += delta;

                if (_pickedCount < 0)
                {
                    _pickedCount = 0;
                }
            }

            RefreshTotalCost();

            // The parent shop's total is refreshed after this row's own display.
            ShopParent.RefreshTotalCost(null);
        }

        public override void Refresh()
        {
            objectName.SetText(LocalisedName, true);
        }

        /// <summary>
        /// Blocked rows show no hover and register no inputs. Otherwise the four action inputs are
        /// routed to this row until `MarkDeselected` removes them.
        /// </summary>
        public void MarkSelected()
        {
            if (ElementIsBlocked)
            {
                return;
            }

            hover.SetActive(true);
            ParentView.RegisterInput(this, "Action");
            ParentView.RegisterInput(this, "Action_Hold");
            ParentView.RegisterInput(this, "OtherInput1");
            ParentView.RegisterInput(this, "OtherInput1_Hold");
        }

        public void MarkDeselected()
        {
            hover.SetActive(false);
            ParentView.RemoveInput(this, "Action");
            ParentView.RemoveInput(this, "Action_Hold");
            ParentView.RemoveInput(this, "OtherInput1");
            ParentView.RemoveInput(this, "OtherInput1_Hold");
        }

        /// <summary>
        /// True for this row itself or any of its listed child controls.
        /// </summary>
        public bool IsParentOf(HUDControllableElement element)
        {
            return element == this || Array.IndexOf(childControllables, element) > -1;
        }

        private void Update()
        {
            var localScale = pivot.localScale.x;

            if (Mathf.Approximately(localScale, _targetScale))
            {
                return;
            }

            // Moves the scale toward the target at 2 units per unscaled second, so 0.8 reaches 1
            // in 0.1 s even when game time is paused.
            pivot.localScale = Mathf.MoveTowards(localScale, _targetScale, Time.unscaledDeltaTime * 2) * Vector3.one;
        }

        /// <summary>
        /// Displayed amount = owned + picked units + pending train deliveries. It drives the
        /// picker, the fill bar and the pending text, and the cost and unit texts show zero when
        /// nothing is picked. Nothing is updated while the row is inactive in the hierarchy.
        /// </summary>
        private void RefreshTotalCost()
        {
            var pending = CountPending();

            var newValue = CurrentValue + PickedCountBatch + pending;

            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // The picker range and pending text are used only when a cap exists; with a cap of 0,
            // the pending text is cleared.
            if (ValueCap != 0)
            {
                amountPicker.SetIntValueRange(ValueCap, 0, 0);
                amountPicker.ForceValue(newValue);

                pendingText.SetText(pending > 0 ? string.Format(GameData.Lang["HUD_pending"], pending.ToString()) : "", true);
            }
            else
            {
                pendingText.SetText("", true);
            }

            amountPicker.FillLastTextInto(text);
            amountPicker.FillLastTextInto(backgroundText);

            backgroundPendingText.SetText(pendingText.text, true);

            // Fill fraction of the cap, kept between 0.001 and 1; for example, 70 of 100 gives
            // 0.7.
            float width = Mathf.Clamp((float)newValue / ValueCap, 0.001f, 1);
            amountToAdd.fillAmount = width;

            if (_pickedCount == 0)
            {
                totalCost.SetText("0", true);
                batchSizeText.SetText("0", true);
            }
            else
            {
                totalCost.SetText(TotalCost.ToString(), true);
                batchSizeText.SetText(PickedCountBatch.ToString(), true);
            }
        }

        /// <summary>
        /// Does nothing with no pick. Otherwise it marks the new fill as owned, deducts `TotalCost`
        /// from the player's `ResourceToUse`, lets the subclass place the order, then clears the
        /// pick and redraws.
        /// </summary>
        public void MakeOrder()
        {
            if (_pickedCount == 0)
            {
                return;
            }

            amountOwned.fillAmount = amountToAdd.fillAmount;

            (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Resources[ResourceToUse] -= TotalCost;

            FinalizeOrder();

            _pickedCount = 0;
            RefreshTotalCost();
        }

        protected abstract void FinalizeOrder();

        /// <summary>
        /// Sums the integer argument of every scheduled train event that `ShoultCountForPending`
        /// accepts, giving units already on their way.
        /// </summary>
        protected int CountPending()
        {
            var pending = 0;

            foreach (var ev in TrainController.AllEvents)
            {
                if (ShoultCountForPending(ev))
                {
                    pending += ev.effect.intArgs;
                }
            }

            return pending;
        }

        /// <summary>
        /// By default an event counts when its string argument equals this row's `Context`;
        /// subclasses may override this.
        /// </summary>
        protected virtual bool ShoultCountForPending(TrainController.TrainArrivalEvent ev)
        {
            return ev.effect.strArgs == Context;
        }

        /// <summary>
        /// A train arrival changes owned and pending amounts, so unblocked rows redraw.
        /// </summary>
        private void RefreshOnTrainArrival(string effectId)
        {
            if (ElementIsBlocked)
            {
                return;
            }

            RefreshTotalCost();
        }
    }
}
