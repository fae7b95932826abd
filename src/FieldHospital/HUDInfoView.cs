/*
 * Shows a queue of information entries, each with a header, a description and an optional image
 * and video, and lets the player step through them. OnQueuePrompt appends entries. The first entry
 * opens the view on entry 0; later ones only refresh the navigation hints. Forward and back act on
 * button release, with a 0.4 s guard after each page change, while a hold skips past the end and
 * so closes the view. Closing clears the queue and raises the info close event.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

namespace FieldHospital
{
    public class HUDInfoView : HUDView
    {
        /// <summary>
        /// Read when the view becomes current; Initialize resets it to false.
        /// </summary>
        public static bool PauseOnOpen { get; set; }

        protected override bool RememberCaller
        {
            get
            {
                return true;
            }
        }

        public override bool BlocksRadials
        {
            get
            {
                return true;
            }
        }

        public override bool BlocksDPadRadials
        {
            get
            {
                return true;
            }
        }

        private GameObject ImageParentObject
        {
            get
            {
                return this.image.transform.parent.gameObject;
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            HUDInfoView.PauseOnOpen = false;
            Base.Events.Generic.Info.OnQueue += this.OnQueuePrompt;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Base.Events.Generic.Info.OnQueue -= this.OnQueuePrompt;
        }

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            if (HUDInfoView.PauseOnOpen)
            {
                GameSpeedManager.Pause(GameSpeedManager.PauseType.Selection, false);
            }
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            // The game is unpaused every time, whether or not opening paused it.
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.Selection);
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            base.OnAction(context);
            this.ForwardInput(context);
        }

        public override void OnOtherInput1(InputAction.CallbackContext context)
        {
            base.OnOtherInput1(context);
            this.BackInput(context);
        }

        public override void OnAction_Mouse(InputAction.CallbackContext context)
        {
            base.OnAction_Mouse(context);
            this.ForwardInput(context);
        }

        public override void OnOtherAction_Mouse(InputAction.CallbackContext context)
        {
            base.OnOtherAction_Mouse(context);
            this.BackInput(context);
        }

        public override void OnAction_Hold(InputAction.CallbackContext context)
        {
            base.OnAction_Hold(context);
            this.SkipInput(context);
        }

        public override void OnAction_Mouse_Hold(InputAction.CallbackContext context)
        {
            base.OnAction_Mouse_Hold(context);
            this.SkipInput(context);
        }

        /// <summary>
        /// Steps only on the release phase, and not within 0.4 s of the last page change.
        /// </summary>
        private void ForwardInput(InputAction.CallbackContext context)
        {
            if (!context.canceled)
            {
                return;
            }
            if (Time.unscaledTime < this._blockInputDelay)
            {
                return;
            }
            this.CycleInfo(1);
        }

        private void BackInput(InputAction.CallbackContext context)
        {
            if (!context.canceled)
            {
                return;
            }
            if (Time.unscaledTime < this._blockInputDelay)
            {
                return;
            }
            this.CycleInfo(-1);
        }

        private void SkipInput(InputAction.CallbackContext context)
        {
            if (!context.performed)
            {
                return;
            }
            // A large step always runs past the last entry; for example, index 1 of 3 becomes
            // 1001, so CycleInfo closes the view.
            this.CycleInfo(1000);
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            // Entries are cleared on close, so the next queued entry starts a fresh list.
            this._entries.Clear();
            Base.Events.Generic.Info.OnClose();
        }

        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// Moves by the given direction. An index below 0 is clamped to the first entry. An index
        /// at or beyond the count deactivates the view and returns before any widgets or controls
        /// are updated. Going back from entry 0 therefore just redraws entry 0.
        /// </summary>
        private void CycleInfo(int direction)
        {
            this._currentInfo += direction;
            if (this._currentInfo < 0)
            {
                this._currentInfo = 0;
            }
            else if (this._currentInfo >= this._entries.Count)
            {
                this.Deactivate();
                return;
            }
            HUDInfoView.Entry entry = this._entries[this._currentInfo];
            this.header.SetText(entry.header);
            this.description.SetText(entry.description);
            // The image and video areas are each hidden when the entry lacks them, so media from
            // one entry does not stay on the next.
            if (entry.image)
            {
                this.ImageParentObject.SetActive(true);
                this.image.sprite = entry.image;
            }
            else
            {
                this.ImageParentObject.SetActive(false);
            }
            if (entry.clip)
            {
                this.videoPlayer.gameObject.SetActive(true);
                this.videoPlayer.clip = entry.clip;
                this.videoPlayer.Play();
            }
            else
            {
                this.videoPlayer.gameObject.SetActive(false);
            }
            // Starts the input guard that ForwardInput and BackInput check.
            this._blockInputDelay = Time.unscaledTime + 0.4f;
            this.RefreshControls();
            LayoutRebuilder.ForceRebuildLayoutImmediate(base.transform as RectTransform);
        }

        private void OnQueuePrompt(string header, string description, Sprite image, VideoClip clip)
        {
            this._entries.Add(new HUDInfoView.Entry(header, description, image, clip));
            // Opening starts at -1 so the forward step lands on entry 0. When the view is already
            // open, the new entry just becomes reachable and the controls update.
            if (!base.gameObject.activeSelf)
            {
                this.Activate();
                this._currentInfo = -1;
                this.CycleInfo(1);
                return;
            }
            this.RefreshControls();
        }

        private void RefreshControls()
        {
            // With 3 entries at index 1, both next and previous show and the hold-to-close text is
            // used. At index 2, next hides and the simple close text appears.
            this.nextEntryControlParent.SetActive(this._currentInfo < this._entries.Count - 1);
            this.prevEntryControlParent.SetActive(this._currentInfo > 0);
            this.closeText.SetText((this._currentInfo >= this._entries.Count - 1) ? "HUD_Info_Close_Simple" : "HUD_Info_Close_Hold");
        }

        [SerializeField]
        private TextFormattable header;

        [SerializeField]
        private TextFormattable description;

        [SerializeField]
        private Image image;

        [SerializeField]
        private VideoPlayer videoPlayer;

        [SerializeField]
        private GameObject nextEntryControlParent;

        [SerializeField]
        private GameObject prevEntryControlParent;

        [SerializeField]
        private TextLocalised closeText;

        private List<HUDInfoView.Entry> _entries = new List<HUDInfoView.Entry>();

        private int _currentInfo;

        private float _blockInputDelay;

        /// <summary>
        /// One queued page; the constructors without an image or clip set those to null.
        /// </summary>
        private struct Entry
        {
            public Entry(string header, string description)
            {
                this.header = header;
                this.description = description;
                this.image = null;
                this.clip = null;
            }

            public Entry(string header, string description, Sprite image)
            {
                this.header = header;
                this.description = description;
                this.image = image;
                this.clip = null;
            }

            public Entry(string header, string description, VideoClip clip)
            {
                this.header = header;
                this.description = description;
                this.image = null;
                this.clip = clip;
            }

            public Entry(string header, string description, Sprite image, VideoClip clip)
            {
                this.header = header;
                this.description = description;
                this.image = image;
                this.clip = clip;
            }

            public string header;

            public string description;

            public Sprite image;

            public VideoClip clip;
        }
    }
}
