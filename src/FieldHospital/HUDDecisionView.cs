/*
 * Shows a generic choice prompt with an optional countdown, a background image and scouting voice
 * lines, on top of the shared decision view behaviour. It listens to the generic ChoicePrompt
 * open, add-choice and force-close events. Its open handler sets up the timer before handing over
 * to the base, which fills the texts and activates the view. Each frame the countdown drops by
 * unscaled time and every option gets the new value. The text is redrawn only when the
 * whole-second part changes, and reaching zero force-closes the prompt with the default option.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FMODUnity;
using Base;

namespace FieldHospital
{
    public class HUDDecisionView : HUDDecisionViewBase
    {
        [SerializeField]
        private GameObject timeRemainingParent = null;
        [SerializeField]
        private TMP_Text timeRemainingCountdown = null;
        [SerializeField]
        private Image backgroundImage = null;

        /// <summary>
        /// Seconds left, as a float. It is -1 when the prompt has no timer, so the whole-second
        /// check counts down through -1, -2 and so on and never hits zero.
        /// </summary>
        private float countdown = 0f;
        private int countdownMax = 0;

        /// <summary>
        /// Image name of the scouting dialogue now playing, or null.
        /// </summary>
        private string _lastScoutingSound;

        public override void Initialize()
        {
            base.Initialize();

            Base.Events.Generic.ChoicePrompt.OnOpen += OnPromptOpen;
            Base.Events.Generic.ChoicePrompt.OnAddChoice += OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose += OnForceClose;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Base.Events.Generic.ChoicePrompt.OnOpen -= OnPromptOpen;
            Base.Events.Generic.ChoicePrompt.OnAddChoice -= OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose -= OnForceClose;
        }

        protected override void Update()
        {
            base.Update();
            // While any pause marker other than this view's own is set, the countdown freezes and
            // the option timers are not refreshed.
            if (GameSpeedManager.HasOtherPauseMarkers(GameSpeedManager.PauseType.DecisionView))
            {
                return;
            }
            // Whole seconds are compared before and after the step. At 5.02 with a 0.03 s frame, 5
            // becomes 4 and the text is redrawn; otherwise nothing is rebuilt this frame.
            int round = (int)countdown;
            countdown -= Time.unscaledDeltaTime;
            if ((int)countdown != round)
            {
                UpdateCountdown();
            }
            RefreshOptionsTimers();
        }

        private void UpdateCountdown()
        {
            // The cast truncates toward zero, so round is 0 only on the step from 1 to 0 and the
            // close fires once per timed prompt.
            int round = (int)countdown;
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(timeRemainingCountdown, Mathf.Clamp(round, 0, 1440), false, 1440);
            if (round == 0)
            {
                OnForceClose();
            }
        }

        protected override void OnPromptOpen(ICommunicateChoiceCallback callback, bool pause, bool dontHideHUD)
        {
            countdownMax = callback.Timer;
            if (countdownMax <= 0)
            {
                countdown = -1f;
                timeRemainingParent.SetActive(value: false);
            }
            else
            {
                timeRemainingParent.SetActive(value: true);
                // The extra 0.1 s keeps the whole-second part at countdownMax for the first
                // frames, so a 10 s timer first shows 10 instead of dropping straight to 9.
                countdown = countdownMax + 0.1f;
                UpdateCountdown();
            }
            RefreshOptionsTimers();
            backgroundImage.sprite = callback.Image;
            TryStartScoutingSounds(callback);
            base.OnPromptOpen(callback, pause, dontHideHUD);
        }

        private void RefreshOptionsTimers()
        {
            HUDDecisionViewOption[] array = options;
            foreach (HUDDecisionViewOption option in array)
            {
                option.UpdateTimer(countdown);
            }
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            // Runs after the base has passed the answer on. If that opened a follow-up prompt,
            // callbackEvent is that prompt, and when it carries an image the scouting dialogue is
            // left playing.
            TryEndScoutingSounds(callbackEvent);
        }

        private void TryStartScoutingSounds(ICommunicateChoiceCallback callback)
        {
            if (null == callback.Image)
            {
                return;
            }
            string imageName = callback.Image.name;
            if (imageName == _lastScoutingSound)
            {
                return;
            }
            VOSoundManager.Instance.PlayDialogue(imageName, "event:/UI/PopUps/ScoutQuestsPrompts/ScoutsMetaEventStart");
            _lastScoutingSound = imageName;
        }

        private void TryEndScoutingSounds(ICommunicateChoiceCallback callback)
        {
            if (string.IsNullOrEmpty(_lastScoutingSound))
            {
                return;
            }
            // A pending prompt with an image means the scouting sequence goes on, so stopping is
            // put off until a later close.
            if (null != callback && null != callback.Image)
            {
                return;
            }
            VOSoundManager.StopDialogue();
            SceneAudioManager.Play2DSound("UI_ScoutingEnd");
            _lastScoutingSound = null;
        }
    }
}
