/*
 * Shows one compendium entry's header, text, image or video, and its sub-contents. The list
 * instance is embedded in the compendium screen. A non-list instance listens for the show event
 * and acts as a popup that can stack several entries, with next, previous, close and a
 * hold-to-skip that turns off the Tutorials option. The game is paused while this is the current
 * view, and activation blocks camera rotation and panning; a non-list instance restores the
 * previous flags on deactivation. Videos are prepared asynchronously with one clip queued at most,
 * and Update starts playback once preparation ends.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Video;

namespace FieldHospital {
	public class HUDCompendiumDescription : HUDView {
		[SerializeField] private Image image;

		[SerializeField] private GameObject gfxParent;

		[SerializeField] private RawImage videoImage;

		[SerializeField] private VideoPlayer videoPlayer;

		[SerializeField] private GameObject videoLoadingOverlay;

		[SerializeField] private TextLocalised entryHeader;

		[SerializeField] private TextLocalised mainContent;

		[SerializeField] private HUDCompendiumSubconent subcontent;

		[SerializeField] private RectTransform contentRect;

		[SerializeField] private ScrollRect descriptionScroll;

		[SerializeField] private GameObject listButtons;

		[SerializeField] private GameObject closeButtons;

		[SerializeField] private GameObject nextButton;

		[SerializeField] private GameObject previousButton;

		[SerializeField] private GameObject backgroundLocker;

		[SerializeField]
		private bool isListDescription;

		[SerializeField]
		private float sizeNoButtons;

		[SerializeField]
		private float sizeHalfButtonsButtons;

		[SerializeField]
		private float sizeAllButtonsButtons;

		private float fillSpeed = 1;

		[SerializeField] private Image skipFill;

		[SerializeField] private HUDButton skipButton;

		public override bool BlocksRadials => true;

		public override bool BlocksDPadRadials => true;

		protected override bool RememberCaller {
			get {
				return true;
			}
		}


		private List<HUDCompendiumSubconent> _subcontents = new List<HUDCompendiumSubconent>();

		private List<HUDCompendiumEntry> compendiums = new List<HUDCompendiumEntry>();

		private float _lastScroll;

		private int currentCompendium;

		private bool lastRotationBlock;
		private bool lastPanningBlock;

		private bool canBeSkipped;

		private float _videoHeight;

		private bool _preparingVideo;

		private VideoClip _queuedVideo;


		public override void Initialize()
		{
			base.Initialize();

			if (!isListDescription)
			{
				Events.UI.Other.OnCompendiumShow += OnShowCompendium;
			}

			_subcontents.Add(subcontent);

			// Stores the video image's height in local units by dividing its world height by the
			// vertical lossy scale, so later sizing keeps that height at any scale.
			Rect rect = videoImage.rectTransform.GetWorldRect();
			_videoHeight = rect.height / videoImage.transform.lossyScale.y;

		}


		protected override void OnActivate()
		{
			lastRotationBlock = CameraMainControls.RotationBlocked;
			lastPanningBlock = CameraMainControls.PanningBlocked;
			CameraMainControls.RotationBlocked = true;
			CameraMainControls.PanningBlocked = true;

			backgroundLocker.SetActive(!isListDescription);
		}


		protected override void OnDeactivate()
		{
			if (!isListDescription)
			{
				CameraMainControls.RotationBlocked = lastRotationBlock;
				CameraMainControls.PanningBlocked = lastPanningBlock;
			}

			currentCompendium = 0;
			compendiums.Clear();
			
			_queuedVideo = null;
			if (videoPlayer.isPlaying)
			{
				videoPlayer.Stop();
			}
		}


		protected override void OnRefresh()
		{
		
		}


		protected override void OnDestroy()
		{
			_queuedVideo = null;

			if (!isListDescription)
			{
				Events.UI.Other.OnCompendiumShow -= OnShowCompendium;
			}

			base.OnDestroy();
		}


		public override void OnBecomeCurrent()
		{
			base.OnBecomeCurrent();

			GameSpeedManager.Pause(GameSpeedManager.PauseType.nestedMenus, false);
		}


		public override void OnStopBeingCurrent()
		{
			base.OnStopBeingCurrent();

			GameSpeedManager.Unpause(GameSpeedManager.PauseType.nestedMenus);
		}


		private void OnShowCompendium(HUDCompendiumEntry entry, bool stackable)
		{
			// An entry already in the stack is ignored, and nothing is shown while the Tutorials
			// option is off.
			if (compendiums.Contains(entry))
			{
				return;
			}

			if (!GameOptions.GetBoolOption("Tutorials"))
			{
				return;
			}
			
			// If the view is not current, it activates and shows this entry; if it is already
			// current, the displayed entry stays and the new one is only added to the stack.
			if (!IsCurrent)
			{
				Activate();
				OnEntryPicked(entry);
			}

			if (stackable)
			{
				compendiums.Add(entry);
			}

			closeButtons.SetActive(true);

			// With two or more stacked entries the navigation buttons appear and the content gets
			// the all-buttons size; otherwise it gets the half-buttons size.
			if (compendiums.Count > 1)
			{
				CheckSide();

				listButtons.SetActive(true);
				SetContentsHeight(sizeAllButtonsButtons);
			}
			else
			{
				listButtons.SetActive(false);
				SetContentsHeight(sizeHalfButtonsButtons);
			}

			// Resets any held scroll so Update stops moving the text.
			_lastScroll = 0f;
		}


		public void ShowFromList(HUDCompendiumEntry entry)
		{
			backgroundLocker.SetActive(!isListDescription);
			gameObject.SetActive(true);
			listButtons.SetActive(false);
			closeButtons.SetActive(false);
			SetContentsHeight(sizeNoButtons);
			OnEntryPicked(entry);

			descriptionScroll.verticalNormalizedPosition = 1;
		}


		private void SetContentsHeight(float height)
		{
			// Fit to container would normally be just a flick of a checkbox, but I should be safe like this for now.
			RectTransform contRect = descriptionScroll.transform as RectTransform;
			contRect.sizeDelta = new Vector2(contRect.sizeDelta.x, height);
		}


		public void OnEntryPicked(HUDCompendiumEntry entry)
		{
			entry.GetGFX(out Sprite sprite, out VideoClip video);

			if (sprite)
			{
				gfxParent.SetActive(true);
				image.sprite = sprite;
				image.gameObject.SetActive(true);
				videoPlayer.gameObject.SetActive(false);
			}
			else if (video)
			{
				gfxParent.SetActive(true);
				image.gameObject.SetActive(false);
				
				// Keeps the clip's aspect ratio at the stored height: a 1920 by 1080 clip at
				// height 300 gets a width of about 533.
				float ratio = (float) video.width / video.height;
				videoImage.rectTransform.sizeDelta = new Vector2(ratio * _videoHeight, _videoHeight);

				if (videoPlayer.isPlaying)
				{
					videoPlayer.Stop();
				}
				
				videoLoadingOverlay.gameObject.SetActive(true);
				
				videoPlayer.gameObject.SetActive(true);

				// If a clip is still preparing, the new one is queued and replaces any earlier
				// queued clip; Update prepares it once the current preparation finishes.
				if (!_preparingVideo)
				{
					videoPlayer.clip = video;
					videoPlayer.Prepare();
					_preparingVideo = true;
				}
				else
				{
					_queuedVideo = video;
				}
			}
			else
			{
				image.gameObject.SetActive(false);
				videoPlayer.gameObject.SetActive(false);
				gfxParent.SetActive(false);
			}

			entryHeader.SetText(entry.Entry);
			mainContent.SetText(entry.Content);

			EnsureSubcontentCount(entry.SubcontentCount);
			// Sub-content slots beyond the entry's count are hidden rather than destroyed, so the
			// pool only grows.
			for (int i = 0; i < _subcontents.Count; i++)
			{
				if (i >= entry.SubcontentCount)
				{
					_subcontents[i].gameObject.SetActive(false);
					continue;
				}
				
				_subcontents[i].gameObject.SetActive(true);
				entry.GetSubcontent(i, out string culture, out Sprite sprite1);
				_subcontents[i].SetData(culture);
			}
			
			// Forces the layout to rebuild now so the content size reflects the new text before
			// anything reads it.
			LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
		}


		private void EnsureSubcontentCount(int count)
		{
			while (_subcontents.Count < count)
			{
				// Clones the template sub-content under the same parent; the template itself stays
				// slot zero.
				HUDCompendiumSubconent inst = Instantiate(subcontent);
				inst.transform.SetParent(subcontent.transform.parent);
				inst.transform.LocalReset();
				_subcontents.Add(inst.GetComponent<HUDCompendiumSubconent>());
			}
		}


		public void NextEntry()
		{
			// The switch-page event reports the entry being left, before the index moves.
			if(compendiums.Count > currentCompendium)
            {
				Events.UI.Other.OnCompendiumSwitchPage.Invoke(compendiums[currentCompendium]);
			}

			int newEntry = currentCompendium + 1;

			// The index stops at the last entry, so Next on the last entry shows it again.
			if (newEntry <= compendiums.Count -1)
			{
				currentCompendium = newEntry;
			}

			if (compendiums.Count > currentCompendium)
			{
				OnEntryPicked(compendiums[currentCompendium]);
			}

			CheckSide();
		}

		public void PreviousEntry()
		{
			if (compendiums.Count > currentCompendium)
			{
				Events.UI.Other.OnCompendiumSwitchPage.Invoke(compendiums[currentCompendium]);
			}

			int newEntry = currentCompendium - 1;

			if (newEntry >= 0)
			{
				currentCompendium = newEntry;
			}

			if (compendiums.Count > currentCompendium)
			{
				OnEntryPicked(compendiums[currentCompendium]);
			}

			CheckSide();
		}

		private void CheckSide()
		{
			// With a stack of three at index 1, both buttons show; at index 2, only previous
			// shows.
			nextButton.SetActive(currentCompendium != compendiums.Count - 1);
			previousButton.SetActive(currentCompendium != 0);
		}

		public void CloseEntry()
		{
			if (compendiums.Count > currentCompendium)
			{
				Events.UI.Other.OnCompendiumClose.Invoke(compendiums);
			}

			Deactivate();
		}

		public void DontShowAgainAndClose()
		{
			PlayersManager.GetPlayerAgent(0);
			GameOptions.SetBoolOption("Tutorials", false);

			CloseEntry();
		}

		protected override void Update()
		{
			base.Update();

			// Once preparation ends, a queued clip is prepared in turn; only when nothing is
			// queued does the overlay hide and playback start.
			if (_preparingVideo && videoPlayer.isPrepared)
			{
				if (_queuedVideo != null)
				{
					videoPlayer.clip = _queuedVideo;
					_queuedVideo = null;

					videoPlayer.Prepare();
				}
				else
				{
					videoLoadingOverlay.gameObject.SetActive(false);
					videoPlayer.Play();

					_preparingVideo = false;
				}
			}
			
			if(!PlayerAgentBase.GamepadInUse)
            {
				// With mouse input, and while skipping is allowed, holding the left button on the
				// selected skip button fills the bar at fillSpeed per second, so about one second
				// at fillSpeed 1. A full bar disables tutorials and closes the view; otherwise the
				// bar drains four times as fast.
				if (canBeSkipped && skipButton.IsSelected && Mouse.current.leftButton.isPressed)
				{
					if (!Mathf.Approximately(skipFill.fillAmount, 1f))
					{
						skipFill.fillAmount += Time.unscaledDeltaTime * fillSpeed;
					}
					else
					{
						DontShowAgainAndClose();
					}
				}
				else
				{
					if (!Mathf.Approximately(skipFill.fillAmount, 0f))
					{
						skipFill.fillAmount -= Time.unscaledDeltaTime * fillSpeed * 4;
					}
				}
			}

			if (Mathf.Approximately(_lastScroll, 0f))
			{
				return;
			}

			// Speed is 2000 units per second times the input, turned into a normalized step by
			// dividing by the content height: input 1 at 60 fps over 1000 units moves about 0.033.
			float amount = 2000 * Time.unscaledDeltaTime * _lastScroll;
			float height = descriptionScroll.content.rect.height;

			float flowNumb = amount / height;
			
			descriptionScroll.verticalNormalizedPosition = Mathf.Clamp01(descriptionScroll.verticalNormalizedPosition + flowNumb);

		}


		public void ToggleSkipHolding(bool state)
        {
			canBeSkipped = state;
        }

		public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			// Scroll is stored on every input phase, before the performed check; other inputs act
			// only when performed, and a list instance leaves them to its caller.
			if (type == INPT_Scroll2)
			{
				_lastScroll = context.ReadValue<Vector2>().y;
				return true;
			}

			if (!context.performed)
			{
				return false;
			}
			
			if (isListDescription)
			{
				return false;
			}
			
			if (type == INPT_Cancel)
			{
				CloseEntry();
				return true;
			}

			if (type == INPT_Action)
			{
				NextEntry();
				return true;
			}

			if (type == INPT_OtherInput1)
			{
				PreviousEntry();
				return true;
			}

			if (type == INPT_OtherInput2_Hold)
			{
				DontShowAgainAndClose();
				return true;
			}

			return base.TryInvokeInput(type, context);
		}
	}
}
