/*
 * Options screen view. On activation, it wires each option picker's select and deselect events to
 * a shared description label, puts child animators on unscaled time, and hides the set-default
 * buttons. On deactivation, it saves the options and unhooks the pickers. Switching tabs marks the
 * matching tab button and shows only valid pickers. Resetting to defaults takes two steps: a hold
 * input opens a confirmation, the next action input resets, and cancel closes the confirmation.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDOptions : HUDView
    {
        [SerializeField] private TMP_Text optionDescriptionText = null;
        [SerializeField] private HUDPickerOptions[] pickerOptions = null;
        [SerializeField] private HUDButton[] tabButtons = null;
        [SerializeField] private GameObject confirmation = null;
        [SerializeField] private GameObject setDefaultButton = null;
        [SerializeField] private GameObject setDefaultGamePadButton = null;

        private HUDButton defaultButtonToShow;

        protected override HUDControllableElement DefaultControl
        {
            get
            {
                // When defaultButtonToShow is set, it takes priority over the base view's default
                // control.
                if (defaultButtonToShow != null)
                {
                    return defaultButtonToShow;
                }

                return base.DefaultControl;
            }
        }

        private string _lastHovered;

        private HUDOptionsSettingsTab _optionsSettingsTab = null;

        protected override void OnActivate()
        {
            // The tab marker is found once among the children and cached.
            if (_optionsSettingsTab == null)
            {
                _optionsSettingsTab = GetComponentInChildren<HUDOptionsSettingsTab>();
            }
            
            // The inspector array is used when it has entries. Otherwise, the pickers are
            // collected from the children once and kept.
            if (pickerOptions == null || pickerOptions.Length == 0)
            {
                pickerOptions = GetComponentsInChildren<HUDPickerOptions>();
            }
            
            for (int i = 0; i < pickerOptions.Length; i++)
            {
                HUDPickerOptions picker = pickerOptions[i];
                // These handlers are added on every activation and removed in OnDeactivate, so
                // activations and deactivations must come in pairs or the handlers stack up.
                picker.OnOptionSelected += UpdateOptionDescription;
                picker.OnOptionDeselected += ClearDescription;
            }

            Animator[] hudAnimators = GetComponentsInChildren<Animator>();
            foreach (Animator animator in hudAnimators)
            {
                // Unscaled time lets these animations run even when the game's time scale is zero
                // or changed.
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            }
            
            setDefaultButton.SetActive(false);
            setDefaultGamePadButton.SetActive(false);
        }

        protected override void OnDeactivate()
        {
            Singleton<GameOptions>.Instance.SaveOptions();

            for (int i = 0; i < pickerOptions.Length; i++)
            {
                HUDPickerOptions picker = pickerOptions[i];
                picker.OnOptionSelected -= UpdateOptionDescription;
                picker.OnOptionDeselected -= ClearDescription;
            }
        }

        public override void ActivateSubView(int index, bool force = false)
        {
            base.ActivateSubView(index, force);
            // tabButtons must have an entry for every sub-view index passed in.
            _optionsSettingsTab.RefreshButtonMarks(tabButtons[index]);

            foreach (HUDPickerOptions pick in pickerOptions)
                pick.gameObject.SetActive(pick.IsValid);
        }

        protected override void OnRefresh()
        {
            // Re-reads the last hovered option's description from the language table.
            UpdateOptionDescription(_lastHovered);
        }

        protected void UpdateOptionDescription(string optionKey)
        {
            _lastHovered = optionKey;
            // The description key is the option key with "_desc" appended. For an empty or null
            // key, the lookup result is not used and the label is cleared instead.
            string optionDescriptionLocalized = GameData.Lang[optionKey + "_desc"];
            if (string.IsNullOrEmpty(optionKey))
            {
                optionDescriptionText.SetText("");
                return;
            }
            
            optionDescriptionText.SetText(optionDescriptionLocalized);
        }

        protected void ClearDescription()
        {
            // On deselect, the description falls back to the first picker that is still selected.
            // If no picker is selected, the label is cleared.
            foreach (HUDPickerOptions picker in pickerOptions)
            {
                if (picker.IsSelected)
                {
                    UpdateOptionDescription(picker.OptionKey);
                    return;
                }
            }
            
            optionDescriptionText.SetText("");
        }

        private void RefreshPickers()
        {
            foreach (HUDPickerOptions picker in pickerOptions)
            {
                picker.RefreshOptionPicker();
            }
        }

        public void PrepareToResetDefaults()
        {
            confirmation.SetActive(true);
        }

        public void UnprepareToResetDefaults()
        {
            confirmation.SetActive(false);
        }
        
        public void ResetOptions()
        {
            Singleton<GameOptions>.Instance.ResetDefaults();
            // The pickers are refreshed after the reset so they show the default values.
            RefreshPickers();
            
            UnprepareToResetDefaults();
        }

        public override bool TryInvokeOnAction(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // While the confirmation is visible, any action input confirms the reset instead of
            // reaching the base view.
            if (confirmation.activeInHierarchy)
            {
                ResetOptions();
                return true;
            }
            
            return base.TryInvokeOnAction(context);
        }

        public override bool TryInvokeInput(string type, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Only the performed phase is handled here. The hold input opens the confirmation, and
            // cancel closes it. Every other input goes to the base view.
            if (context.performed)
            {
                if (!confirmation.activeInHierarchy)
                {
                    if (type == INPT_OtherInput2_Hold)
                    {
                        PrepareToResetDefaults();
                        return true;
                    }
                }
                else
                {
                    if(type == INPT_Cancel)
                    {
                        UnprepareToResetDefaults();
                        return true;
                    }
                }
            }

            return base.TryInvokeInput(type, context);
        }
    }
}
