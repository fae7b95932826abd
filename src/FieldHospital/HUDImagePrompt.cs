/*
 * Shows timed image prompts with a header, a picture and body text revealed letter by letter with
 * typewriter sounds, and can wait for a matching voice-over to finish. OpenPrompt fills the
 * widgets and activates the panel. Update then reveals letters; once all text is visible and the
 * voice-over has ended or there is none, it counts up to the prompt lifetime and closes. A skip
 * input first reveals the whole text, and a second press stops dialogue and closes. Closing resets
 * state and reports the prompt's marker through the close event.
 */
using System.Collections.Generic;
using Base;
using Base.GenericEvents;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDImagePrompt : MonoBehaviour, IHUDInitializable
    {
        private bool IsInteractive
        {
            get
            {
                // Prompts do not advance while the current HUD view is CommonUI, and they open
                // transparent in that case.
                return !(HUDView.Current is CommonUI);
            }
        }

        public bool DontInitialize
        {
            get
            {
                // Returns the serialized disable flag.
                return this.disable;
            }
        }

        public void Initialize()
        {
            Base.Events.Generic.ImagePrompt.OnOpen += OpenPrompt;
            Base.Events.Sound.VO.OnVOEnded += QueueDeactivate;
            Events.Player.Input.OnSkipDialogue += OnSkipDialogue;
            Base.Events.Generic.Time.OnPause += OnGamePaused;
            Base.Events.Generic.Time.OnUnpause += OnGameUnpaused;
            Events.UI.Other.OnCUIToggle += OnCUIToggle;
            parentObj.SetActive(false);
            // The canvas group is cached here and used by OnCUIToggle and OpenPrompt, so
            // Initialize must run before either event fires.
            this._canvasGroup = base.GetComponent<CanvasGroup>();
        }

        protected void OnDestroy()
        {
            Base.Events.Generic.ImagePrompt.OnOpen -= OpenPrompt;
            Base.Events.Sound.VO.OnVOEnded -= QueueDeactivate;
            Events.Player.Input.OnSkipDialogue -= OnSkipDialogue;
            Base.Events.Generic.Time.OnPause -= OnGamePaused;
            Base.Events.Generic.Time.OnUnpause -= OnGameUnpaused;
            Events.UI.Other.OnCUIToggle -= OnCUIToggle;
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.Stop();
            }
        }

        private void OnDisable()
        {
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.Stop();
            }
        }

        protected void OnActivate()
        {
            Base.Events.Generic.UI.OnFadeUIOn(base.gameObject);
        }

        protected void Activate()
        {
            this.parentObj.SetActive(true);
        }

        protected void QueueDeactivate(string eventName)
        {
            // Only the end of this prompt's own voice-over counts, and not while skipping is set.
            if (!this.skipping && eventName == this.voiceOver)
            {
                this.voEnded = true;
            }
        }

        protected void Deactivate()
        {
            this.parentObj.SetActive(false);
            this.OnDeactivate();
        }

        protected void OnDeactivate()
        {
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.Stop();
            }
            // PostDeactivate resets the variables before raising the close event, and the UI
            // fade-out comes last.
            this.PostDeactivate();
            Base.Events.Generic.UI.OnFadeUIOff(base.gameObject);
        }

        protected void PostDeactivate()
        {
            this.RefreshVariables();
            Base.Events.Generic.ImagePrompt.OnClose(this._communicateHeader);
        }

        private void OnCUIToggle(bool state)
        {
            // When the CUI toggle is on, the prompt is hidden through alpha 0 without being
            // deactivated.
            this._canvasGroup.alpha = (float)(state ? 0 : 1);
        }

        private void RefreshVariables()
        {
            this.voEnded = false;
            this.showingPrompt = false;
            this.voiceOver = "";
            this._msgShowTimer = 0f;
        }

        private void OnSkipDialogue()
        {
            // Skips are ignored while time is stopped, unless the pause comes from the menu.
            if (Mathf.Approximately(Time.timeScale, 0f) && !GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Menu))
            {
                return;
            }
            // The first press reveals the rest of the text. Only a press with the text already
            // complete stops the voice-over and closes.
            if (!this.WholeTextVisible)
            {
                this.WholeTextVisible = true;
                this.OnWholeTextMadeVisible();
                return;
            }
            this.skipping = true;
            VOSoundManager.StopDialogue();
            this.OnClose();
        }

        private void OnGamePaused(bool state)
        {
            this.ToggleSoundState(!state);
        }

        private void OnGameUnpaused(bool state)
        {
            if (state && !GameSpeedManager.IsPaused)
            {
                this.ToggleSoundState(!state);
            }
        }

        public void ToggleSoundState(bool state)
        {
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.EventInstance.setPaused(state);
            }
        }

        protected void Update()
        {
            if (!this.parentObj.activeInHierarchy)
            {
                return;
            }
            if (!this.IsInteractive)
            {
                return;
            }
            // Same pause rule as skipping: a time scale of zero halts everything unless the menu
            // pause marker is set.
            if (Mathf.Approximately(Time.timeScale, 0f) && !GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Menu))
            {
                return;
            }
            // Counts down the timer set by OpenPrompt. When it passes zero, skipping is cleared
            // and the timer is set back to -1.
            if (this.skippingResetTimer > 0f && (this.skippingResetTimer -= Time.unscaledDeltaTime) <= 0f)
            {
                this.skippingResetTimer = -1f;
                this.skipping = false;
            }
            if (this._lettersShowing < this.description.text.Length)
            {
                // The frame time is clamped to 0.01..0.033 s, and at most one letter appears per
                // frame. At 60 fps each frame adds about 0.0167, so with the 0.04 default a letter
                // appears on every third frame and 0.01 carries over.
                float frameDelta = Time.unscaledDeltaTime;
                frameDelta = Mathf.Clamp(frameDelta, 0.01f, 0.033f);
                this._textShowDelay += frameDelta;
                if (this._textShowDelay >= this.TextShowSpeed)
                {
                    this._textShowDelay -= this.TextShowSpeed;
                    this._lettersShowing++;
                    this.description.TMPText.maxVisibleCharacters = this._lettersShowing;
                }
                // This runs on the frame the last letter appears, because the whole block is
                // skipped once all letters show.
                if (this.WholeTextVisible)
                {
                    this.OnWholeTextMadeVisible();
                }
            }
            // The lifetime countdown starts only once the text is complete and, when there is a
            // voice-over, after its end event.
            if (this.WholeTextVisible && (this.voEnded || string.IsNullOrEmpty(this.voiceOver)))
            {
                this._msgShowTimer += Time.unscaledDeltaTime;
                if (this._msgShowTimer > this.lifetime)
                {
                    this.OnClose();
                }
            }
        }

        private void OnWholeTextMadeVisible()
        {
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.Stop();
            }
            Base.Events.Generic.ImagePrompt.OnLettersShown();
        }

        private bool WholeTextVisible
        {
            get
            {
                return this._lettersShowing >= this.description.text.Length;
            }
            // Only true is handled: it shows every letter at once. Assigning false has no effect.
            set
            {
                if (value)
                {
                    this._lettersShowing = this.description.text.Length;
                    this.description.TMPText.maxVisibleCharacters = this._lettersShowing;
                }
            }
        }

        public void OnClose()
        {
            // Closing before the reveal finishes shows the rest at once and plays the skip sound
            // in place of the typewriter.
            if (this._lettersShowing < this.description.text.Length)
            {
                this._lettersShowing = this.description.text.Length;
                this.description.TMPText.maxVisibleCharacters = this._lettersShowing;
                if (this.typewriterSounds != null)
                {
                    this.typewriterSounds.Stop();
                }
                RuntimeManager.PlayOneShot(HUDImagePrompt.TYPEWRITER_SKIP_SOUND, default(Vector3));
            }
            this.Deactivate();
        }

        private void OpenPrompt(string marker, ImagePromptHolder.ImagePromptData promptData)
        {
            HUDImagePrompt._lastMarker = marker;
            // A prompt opened over another raises the stacked event, then replaces it and restarts
            // its state.
            if (this.showingPrompt)
            {
                Base.Events.Generic.ImagePrompt.OnPromptsStacked();
                if (HUDImagePrompt._lastMarker != marker)
                {
                    return;
                }
                this.RefreshVariables();
            }
            else
            {
                this.RefreshVariables();
            }
            // After a skip, a one-second timer starts; when it runs out, voice-over end events
            // count again.
            if (this.skipping)
            {
                this.skippingResetTimer = 1f;
            }
            this._communicateHeader = marker;
            this.header.text = promptData.Header;
            if (this.subheader)
            {
                this.subheader.text = promptData.Subheader;
            }
            this.description.SetText(promptData.Body);
            TMP_Text tmpText = this.description.TMPText;
            // The text starts fully hidden, and Update reveals it by raising maxVisibleCharacters.
            this._lettersShowing = 0;
            tmpText.maxVisibleCharacters = 0;
            this.description.TMPText.textInfo.lineCount = 3;
            this.image.sprite = promptData.Image;
            this.voiceOver = promptData.VoiceOver;
            this.lifetime = promptData.Lifetime;
            // A zero lifetime gets a default: 3 s without a voice-over, or 1 s after the
            // voice-over ends.
            if (Mathf.Approximately(this.lifetime, 0f))
            {
                this.lifetime = (string.IsNullOrEmpty(this.voiceOver) ? 3f : 1f);
            }
            if (this.typewriterSounds != null)
            {
                this.typewriterSounds.Play();
            }
            this.showingPrompt = true;
            this.Activate();
            // The layout is rebuilt after activation so the new header and body sizes apply in
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(base.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.header.transform.parent as RectTransform);
            this._canvasGroup.alpha = (float)(this.IsInteractive ? 1 : 0);
        }

        [SerializeField]
        private bool disable;

        [SerializeField]
        private TMP_Text header;

        [SerializeField]
        private TMP_Text subheader;

        [SerializeField]
        private TextFormattable description;

        [SerializeField]
        private Image image;

        /// <summary>
        /// Seconds per revealed letter.
        /// </summary>
        [SerializeField]
        private float TextShowSpeed = 0.04f;

        [SerializeField]
        private StudioEventEmitter typewriterSounds;

        [SerializeField]
        private GameObject parentObj;

        private Stack<global::ImagePromptData> promptsToShow = new Stack<global::ImagePromptData>();

        private CanvasGroup _canvasGroup;

        private float _textShowDelay;

        private float _msgShowTimer;

        private float lifetime;

        /// <summary>
        /// Number of letters currently visible; a value equal to the text length means the text is
        /// fully revealed.
        /// </summary>
        private int _lettersShowing;

        private bool voEnded;

        private bool showingPrompt;

        private string voiceOver;

        /// <summary>
        /// A negative value means no skip-reset countdown is running.
        /// </summary>
        private float skippingResetTimer = -1f;

        private bool skipping;

        private static readonly string TYPEWRITER_SKIP_SOUND = "event:/UI/Dialogs/DialogueSkip";

        private string _communicateHeader;

        private static string _lastMarker;

        private const float DEFAULT_CLOSE_DELAY = 3f;

        private const float DEFAULT_CLOSE_DELAY_VO = 1f;
    }
}
