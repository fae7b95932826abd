/*
 * Base for decision-prompt views. It fills the header and body, lays out the choice buttons, and
 * reports the picked index back through the ChoicePrompt OnOption event. Subclasses call
 * OnPromptOpen to bind a callback and activate the view, and OnAddChoice fills the first hidden
 * option slot. Closing by click or force-close sets lastID and deactivates; PostDeactivate then
 * hides the options, clears the callback and raises OnOption. A handler may open the next prompt
 * during that call, and while that happens the decision sound loop keeps running. While current,
 * the view pauses the game under its own marker and blocks camera panning and rotation.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Base;
using Base.GenericEvents;

namespace FieldHospital
{
    public abstract class HUDDecisionViewBase : HUDView
    {
        [SerializeField]
        private TMP_Text header = null;
        [SerializeField]
        private TextFormattable contents = null;

        [SerializeField]
        protected HUDDecisionViewOption[] options = null;

        [SerializeField]
        private string soundLoopStart = null;
        [SerializeField]
        private string soundLoopEnd = null;

        /// <summary>
        /// Falls back to a built-in sound name when the inspector field is null or empty;
        /// SoundLoopEnd does the same.
        /// </summary>
        private string SoundLoopStart
        {
            get
            {
                if (!string.IsNullOrEmpty(soundLoopStart))
                {
                    return soundLoopStart;
                }
                return "FB_Decision_StartLoop";
            }
        }
        private string SoundLoopEnd
        {
            get
            {
                if (!string.IsNullOrEmpty(soundLoopEnd))
                {
                    return soundLoopEnd;
                }
                return "FB_Decision_EndLoop";
            }
        }

        protected ICommunicateChoiceCallback callbackEvent = null;
        /// <summary>
        /// Raw header of the open prompt, sent back as the first argument of OnOption.
        /// </summary>
        protected string callbackMarker = string.Empty;

        /// <summary>
        /// Index into options of the chosen answer, read by PostDeactivate when it raises OnOption.
        /// </summary>
        protected int lastID = 0;

        protected override bool RememberCaller => true;

        protected override bool AllowDeactivateWithBackButton => false;

        public override bool BlocksRadials => true;

        public override bool BlocksDPadRadials => true;

        protected override HUDControllableElement DefaultControl => options[FindDefaultOption()].Button;

        public override void Initialize()
        {
            base.Initialize();
            HUDDecisionViewOption[] allOptions = options;
            foreach (HUDDecisionViewOption option in allOptions)
            {
                option.Toggle(state: false);
            }
        }

        protected virtual void OnPromptOpen(ICommunicateChoiceCallback callback, bool pause, bool dontHideHUD)
        {
            callbackMarker = callback.Header;
            callbackEvent = callback;
            // Header and body are treated as localisation keys, and the raw text is shown when no
            // entry exists.
            if (!GameData.Lang.TryGetValue(callback.Header, out var header))
            {
                header = callback.Header;
            }
            if (!GameData.Lang.TryGetValue(callback.Body, out var body))
            {
                body = callback.Body;
            }
            if ((bool)this.header)
            {
                this.header.SetText(header);
            }
            if ((bool)contents)
            {
                contents.SetText(body);
            }
            // Chains active options vertically and stops at the first hidden one. With three of
            // four active, options 0, 1 and 2 are linked both ways, option 2 gets no down target,
            // and hidden option 3 still gets option 2 as its up target.
            for (int id = 0; id < options.Length - 1; id++)
            {
                HUDDecisionViewOption previousSibling = options[id];
                HUDDecisionViewOption nextSibling = options[id + 1];
                if (!previousSibling.gameObject.activeSelf)
                {
                    break;
                }

                Navigation temp = previousSibling.Selectable.navigation;
                temp.selectOnDown = (nextSibling.gameObject.activeSelf ? nextSibling.Selectable : null);
                previousSibling.Selectable.navigation = temp;

                temp = nextSibling.Selectable.navigation;
                temp.selectOnUp = previousSibling.Selectable;
                nextSibling.Selectable.navigation = temp;
            }
            Activate();
        }

        protected void OnForceClose()
        {
            lastID = FindDefaultOption();
            Deactivate();
        }

        /// <summary>
        /// Returns the option flagged as default, else the first active one, else 0. For example,
        /// with options 1 and 2 active and 2 flagged as default, the result is 2.
        /// </summary>
        private int FindDefaultOption()
        {
            int lastActiveOption = -1;
            for (int i = 0; i < options.Length; i++)
            {
                if (lastActiveOption == -1 && options[i].gameObject.activeSelf)
                {
                    lastActiveOption = i;
                }
                // The default flag is checked on every option, active or not, and the first hit
                // ends the search.
                if (options[i].IsDeafult)
                {
                    lastActiveOption = i;
                    break;
                }
            }
            if (lastActiveOption <= -1)
            {
                return 0;
            }
            return lastActiveOption;
        }

        public void OnPromptOption(HUDDecisionViewOption option)
        {
            // Array.IndexOf gives -1 for an option that is not in this view's array, and that
            // value is reported unchanged.
            lastID = Array.IndexOf(options, option);
            Deactivate();
            // After deactivation another decision view may be current, such as a prompt opened
            // while the answer was handled; its default option gets focus.
            if (HUDView.Current is HUDDecisionViewBase decisionView && (bool)decisionView.DefaultControl)
            {
                decisionView.DefaultControl.Select(false);
            }
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            HUDDecisionViewOption[] allOptions = options;
            foreach (HUDDecisionViewOption option in allOptions)
            {
                option.Toggle(state: false);
            }
            // callbackEvent is cleared before OnOption so a handler that opens a new prompt can
            // set it again. The check after the call tells whether that happened.
            ICommunicateChoiceCallback temp = callbackEvent;
            callbackEvent = null;
            Base.Events.Generic.ChoicePrompt.OnOption(callbackMarker, temp, lastID);
            if (callbackEvent == null)
            {
                // No follow-up prompt was opened, so the loop sound ends and the next activation
                // may start it again.
                SceneAudioManager.Play2DSound(SoundLoopEnd);
                _sfxPlaying = false;
            }
        }

        private bool _sfxPlaying = false;
        protected override void OnActivate()
        {
            // Skipped while the loop is already playing, so chained prompts don't restart it.
            if (_sfxPlaying)
            {
                return;
            }
            SceneAudioManager.Play2DSound(SoundLoopStart);
            _sfxPlaying = true;
        }

        protected override void PostActivate()
        {
            base.PostActivate();
            HUDDecisionViewOption[] allOptions = options;
            foreach (HUDDecisionViewOption option in allOptions)
            {
                option.ForceRebuild();
            }
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnDeactivate()
        {
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            GameSpeedManager.Pause(GameSpeedManager.PauseType.DecisionView);
            CameraMainControls.PanningBlocked = true;
            CameraMainControls.RotationBlocked = true;
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.DecisionView);
            // Camera controls stay blocked if another view is now current, unless it is one of the
            // listed views. With no current view they are released.
            if ((bool)HUDView.Current && !(HUDView.Current is HUDBuildingCommonView) && !(HUDView.Current is HUDScoutingView) && !(HUDView.Current is HUDScoutingScoutView) && !(HUDView.Current is HUDAdmissionInterior) && !(HUDView.Current is HUDRehabInterior))
            {
                return;
            }
            CameraMainControls.PanningBlocked = false;
            CameraMainControls.RotationBlocked = false;
        }

        protected virtual void OnAddChoice(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            // Choices go into the first hidden slot in the order they arrive. A choice that finds
            // no hidden slot is dropped.
            int nextOptionIndex = -1;
            for (int i = 0; i < options.Length; i++)
            {
                if (!options[i].gameObject.activeSelf)
                {
                    nextOptionIndex = i;
                    break;
                }
            }
            if (nextOptionIndex != -1)
            {
                options[nextOptionIndex].Setup(info);
            }
        }
    }
}
