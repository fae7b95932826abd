/*
 * Runs the admission-table HUD view. It activates when the camera's custom state becomes
 * "AdmissionInterior" and deactivates when that state empties. Input is forwarded to the
 * AdmissionTableManager singleton, and RefreshState then works out which control-hint groups to
 * show. Handlers usually set _refreshPending so that Update rebuilds the hints once per frame.
 * Update also repeats held navigation and fades short queued messages. Messages arrive through an
 * event, duplicates are dropped, and each one shows for communicateLength seconds, one at a time.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Base;
using TMPro;
using System.Collections.Generic;

namespace FieldHospital
{
	public class HUDAdmissionInterior : HUDView
	{
		[Header("Game objects")]
		[SerializeField] private GameObject assigningViewControls = null;
		[SerializeField] private GameObject assigningSelectedControls = null;
		[SerializeField] private GameObject inspectingViewControls = null;
		[SerializeField] private GameObject movingRestMarkerControls = null;
		[SerializeField] private GameObject gamepadSelection = null, gamepadChangeWardAssigningSelected = null, gamepadChangeWardAssigningRegular = null;

		[Header("Canvases")]
		[SerializeField] private CanvasGroup kbSpecialOperationControl = null;
		[SerializeField] private CanvasGroup gamepadSpecialOperationControlSelected = null, gamepadToDeniedControl = null, gamepadToPendingControl = null, gamepadSwitchFolder = null,
			gamepadInspect = null, gamepadRemoveAssignmentControl = null, gamepadChangeWardInspecting = null;

		[Header("Texts")]
		[SerializeField] private TextLocalised switchModeButtonText = null;
		[SerializeField] private TextLocalised switchModeButtonTextGamepad = null; [SerializeField] private TextLocalised switchModeSelectionButtonTextGamepad = null;
		[SerializeField] private TextLocalised backButtonText = null;
		[SerializeField] private TextFormattable specialOperationText = null; [SerializeField] private TextFormattable specialOperationGamepadText = null;
        [SerializeField] private PerAspectTransformContainer[] perAspectTransforms = null;

        [Header("Communicate")]
        [SerializeField] private TMP_Text communicateText = null;
        [SerializeField] private CanvasGroup communicateObject = null;
        [SerializeField][Range(0, 5)] private float communicateLength = 0;

        protected override bool RememberCaller => true;
		public override bool BlocksRadials => true;
		public override bool BlocksDPadRadials => true;
		/// <summary>
		/// This is true between OnActivate and OnDeactivate. While it is false, TryInvokeInput and
		/// OnScrollMouse ignore input.
		/// </summary>
		private bool _isActivated;
		private bool _showingCommunicate;
        private float _communicateTimer;

        /// <summary>
        /// The queue holds the waiting messages and _currentCommunicate holds the one on screen.
        /// OnCommunicate checks both to drop duplicates.
        /// </summary>
        private Queue<string> _queuedCommunicates;
        private string _currentCommunicate;

		/// <summary>
		/// Handlers set this flag so that RefreshState runs once in the next Update, after the
		/// manager has processed the input.
		/// </summary>
		private bool _refreshPending;
		/// <summary>
		/// This is the held navigation direction. While it is nonzero, Update repeats the cycle.
		/// </summary>
		private Vector2 _lastScroll;
		private float _nextScrollUpdate;
		private bool _scrollJustStarted;
		/// <summary>
		/// A held direction acts on the next frame, repeats after 0.45 s, and then repeats every
		/// 0.12 s.
		/// </summary>
		private const float SCROLL_DELAY = .12f;
		private const float SCROLL_DELAY_INITIAL = .45f;

		public override void Awake()
		{
			base.Awake();
			_isActivated = false;
            _showingCommunicate = false;
            _queuedCommunicates = new Queue<string>();
            communicateObject.alpha = 0;
            // These subscriptions last for the object's lifetime. OnCardFocusChange is subscribed
            // only between PostActivate and PostDeactivate, and OnDestroy also removes it in case
            // the view is destroyed while active.
            Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraStateChange;
			Events.UI.Other.OnAdmissionInteriorCommunicate += OnCommunicate;
            Base.Events.Generic.OnControllerStateChange += RefreshState;
		}
		protected override void OnDestroy()
		{
			base.OnDestroy();
			Base.Events.Generic.Camera.OnCameraCustomStateChange -= OnCameraStateChange;
            Events.UI.Other.OnAdmissionInteriorCommunicate -= OnCommunicate;
            Base.Events.Generic.OnControllerStateChange -= RefreshState;
			Events.UI.Other.OnCardFocusChange -= OnFocusedCard;
		}
		protected override void OnActivate()
		{
			PlayerCursorController.HUDBlockSelection = false;
			_isActivated = true;

            // Per-aspect positions are recomputed on every activation, not just once.
            foreach (PerAspectTransformContainer container in perAspectTransforms)
                container.UpdatePosition();
        
        
			RefreshState();
		}
		protected override void PostActivate()
		{
			base.PostActivate();
			Events.UI.Other.OnCardFocusChange += OnFocusedCard; ;
		}
		public override void OnBecomeCurrent()
		{
			base.OnBecomeCurrent();
			// OnStopBeingCurrent gets no matching call. The true call is made only in
			// OnDeactivate.
			Base.Events.Generic.UI.OnToggleSimple.Invoke(false);
			RefreshState();
		}
		public override void OnStopBeingCurrent()
		{
			base.OnStopBeingCurrent();
			// Clearing the held direction stops the repeat from continuing after another view
			// takes over.
			_lastScroll = default;
			RefreshState();
		}

		protected override void Update()
		{
			base.Update();
			if (_lastScroll.sqrMagnitude > 0)
			{
				if (_nextScrollUpdate < Time.unscaledTime)
				{
					if (MonoSingleton<AdmissionTableManager>.Instance.CurrentlyInspecting)
					{
						// The x value is truncated to an int, so a partial stick deflection of 0.7
						// becomes 0 and CycleCards ignores it. Only a full ±1 cycles while
						// inspecting. Outside inspection, the whole vector goes to TryCycleCards.
						CycleCards((int)_lastScroll.x);
					}
					else
						MonoSingleton<AdmissionTableManager>.Instance.TryCycleCards(_lastScroll);
                    // The timing is traced from the current time. For a press at t = 10, the cycle
                    // runs on the next frame, then next at about 10.47, then about 0.12 s after
                    // each later one.
                    _nextScrollUpdate = Time.unscaledTime;
					if (_scrollJustStarted)
					{
						_scrollJustStarted = false;
						_nextScrollUpdate += SCROLL_DELAY_INITIAL;
					}
					else
						_nextScrollUpdate += SCROLL_DELAY;
				}
				// While a direction is held, the hints are refreshed every frame, not only when a
				// cycle fires.
				_refreshPending = true;
			}
			if (_refreshPending)
			{
				RefreshState();
				_refreshPending = false;
			}

            if (_showingCommunicate)
            {
                _communicateTimer -= Time.unscaledDeltaTime;
                // During the last second the alpha follows the timer linearly from 1 to 0. If
                // communicateLength is under 1, the box drops straight to that alpha on the next
                // frame.
                if (_communicateTimer <= 1f)
                {
                     communicateObject.alpha = _communicateTimer;
                }
                if (_communicateTimer <= 0f)
                {
                    // HideCommunicate moves straight on to the next queued message, if there is
                    // one.
                    HideCommunicate();  
                }
            }

			// The gamepad hints follow the pending and denied boxes each frame by projecting their
			// world positions to the screen.
			if (PlayerAgentBase.GamepadInUse)
			{
				Camera cam = RTSCamera.GameCamera;
				gamepadToPendingControl.transform.position = cam.WorldToScreenPoint(MonoSingleton<AdmissionTableManager>.Instance.PendingBox.TextRootPosition);
				gamepadToDeniedControl.transform.position = cam.WorldToScreenPoint(MonoSingleton<AdmissionTableManager>.Instance.DeniedBox.TextRootPosition);
			}
		}

		protected override void OnRefresh()
		{
		}

		public void OnCameraStateChange(string state)
		{
			// An empty state closes the view only if it is active, "AdmissionInterior" opens it,
			// and any other state is ignored.
			if (string.IsNullOrEmpty(state) && _isActivated)
				Deactivate();
			else if (state == "AdmissionInterior")
				Activate();
		}
		public void OnSwitchModeButton()
		{
			// Focus toggles between the denied box and the pending box, matching the button label
			// set in RefreshState.
			if (MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsDenied)
				MonoSingleton<AdmissionTableManager>.Instance.SelectPendingBox();
			else
				MonoSingleton<AdmissionTableManager>.Instance.SelectDeniedBox();

			_refreshPending = true;
		}
		public void OnExitButton()
		{
			MonoSingleton<AdmissionTableManager>.Instance.OnCancel();
			_refreshPending = true;
		}
		public void OnInspectCycle(int direction)
		{
			MonoSingleton<AdmissionTableManager>.Instance.TryCycleCards(new Vector2(direction, 0));
		}
		public void CycleCards(int direction)
		{
			// A zero direction, such as a truncated partial stick input, is ignored.
			if (direction != 0)
				MonoSingleton<AdmissionTableManager>.Instance.CycleCards(direction);
		}

        public void OnCommunicate(string communicateText)
        {
            // Text that is already queued or on screen is dropped. The same text can be shown
            // again once it has finished and the queue has emptied, because _currentCommunicate is
            // then reset.
            if (_queuedCommunicates.Contains(communicateText) || _currentCommunicate == communicateText)
            {
                return;
            }

            _queuedCommunicates.Enqueue(communicateText);

            if (!_showingCommunicate)
            {
                ShowCommunicate();
            }
        }

        private void ShowCommunicate()
        {
            communicateObject.alpha = 1;
            // Dequeue needs a non-empty queue. Both callers only get here after an enqueue or a
            // Count check.
            _currentCommunicate = _queuedCommunicates.Dequeue();
            communicateText.SetText(_currentCommunicate);
            _showingCommunicate = true;
            _communicateTimer = communicateLength;

        }

        private void HideCommunicate()
        {
            _showingCommunicate = false;
            if (_queuedCommunicates.Count != 0)
            {
                ShowCommunicate();
            }
            else
            {
                // The current text is cleared so the same text is accepted again later.
                _currentCommunicate = "";
            }
        }
		public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			// Returns false only while inactive. Otherwise it reports true for any type, including
			// ones it does not handle.
			if (!_isActivated)
				return false;

			if (context.canceled)
			{
				// Releasing the scroll2 input sends 0 so the manager stops the inspect scroll.
				if (type == INPT_Scroll2)
					MonoSingleton<AdmissionTableManager>.Instance.OnInspectScroll(0f);
			}
			if (context.performed)
			{
				switch (type)
				{
					case INPT_Cancel: MonoSingleton<AdmissionTableManager>.Instance.OnCancel(); break;
					case INPT_Action: MonoSingleton<AdmissionTableManager>.Instance.OnAction(); break;
					case INPT_OtherInput1: MonoSingleton<AdmissionTableManager>.Instance.OnOtherAction1(); break;
					case INPT_OtherInput2: MonoSingleton<AdmissionTableManager>.Instance.OnOtherAction2(); break;
					case INPT_SwitchLeft: MonoSingleton<AdmissionTableManager>.Instance.CycleWards(-1); break;
					case INPT_SwitchRight: MonoSingleton<AdmissionTableManager>.Instance.CycleWards(1); break;
					case INPT_OtherAction_Mouse: MonoSingleton<AdmissionTableManager>.Instance.OnRMBClick(); break;
					case INPT_MouseMiddle: MonoSingleton<AdmissionTableManager>.Instance.OnScrollPress(); break;
					case INPT_Scroll2:
						{
							float value = context.ReadValue<Vector2>().y;
							MonoSingleton<AdmissionTableManager>.Instance.OnInspectScroll(value);
						}
						break;
				}
				// Any performed input, whether or not it matched a case, schedules a hint refresh.
				_refreshPending = true;
			}
			return true;
		}
		/// <summary>
		/// Both switch handlers go through TryInvokeInput, so they share its activation check and
		/// the deferred refresh.
		/// </summary>
		public override void OnSwitchLeft(InputAction.CallbackContext context) { TryInvokeInput(INPT_SwitchLeft, context); }
		public override void OnSwitchRight(InputAction.CallbackContext context) { TryInvokeInput(INPT_SwitchRight, context); }

		public override void OnNavigate(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				// Navigation is ignored while tooltips are visible.
				if (MonoSingleton<TooltipManager>.Instance.TooltipsVisible) return;

				// Only a fresh press, coming from zero, starts the initial delay. Changing
				// direction while holding keeps the current timing.
				if (Mathf.Approximately(_lastScroll.sqrMagnitude, 0))
				{
					_scrollJustStarted = true;
					_nextScrollUpdate = Time.unscaledTime;
				}
				_lastScroll = context.ReadValue<Vector2>();
			}

			else if (context.canceled)
				_lastScroll = Vector2.zero;
		}
		public override void OnScrollMouse(InputAction.CallbackContext context)
		{
			if (!_isActivated || !context.performed) return;
			// The wheel refreshes the hints immediately, not through _refreshPending.
			MonoSingleton<AdmissionTableManager>.Instance.TryScrollCards(context.ReadValue<Vector2>().y);
			RefreshState();
		}

		private void OnFocusedCard(PatientCard card)
		{
			// The keyboard special-operation hint follows the focused card's patient. RefreshState
			// later recomputes it with a default argument.
			kbSpecialOperationControl.gameObject.SetActive(MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(card.Patient));
			RefreshLayouts();
		}

		private void RefreshState()
		{
			// All four groups are hidden first so that at most one ends up visible. An early
			// return leaves them all hidden.
			assigningViewControls.SetActive(false);
			inspectingViewControls.SetActive(false);
			assigningSelectedControls.SetActive(false);
			movingRestMarkerControls.SetActive(false);

			if (!IsCurrent)
				return;
			if (MonoSingleton<AdmissionTableManager>.Instance == null)
				return;

			if (MonoSingleton<AdmissionTableManager>.Instance.CurrentlyInspecting)
			{
				inspectingViewControls.SetActive(true);
				switchModeButtonText.transform.parent.gameObject.SetActive(false);

				// Ward switching is hidden by alpha 0, not by deactivating the object.
				gamepadChangeWardInspecting.alpha = MonoSingleton<AdmissionTableManager>.Instance.InspectionWardSwitchingAvailable ? 1 : 0;
				backButtonText.SetText("button_back");
			}
			else if (MonoSingleton<AdmissionTableManager>.Instance.CurrentlyAssigning)
			{
				switchModeButtonText.transform.parent.gameObject.SetActive(true);
				// The label names the target box. Focus on denied offers "change to pending", and
				// the reverse.
				string text = MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsDenied ? "HUD_ADM_ChangeToPending" : "HUD_ADM_ChangeToDenied";
				switchModeButtonText.SetText(text);
				switchModeButtonTextGamepad.SetText(text);

				backButtonText.SetText("hud_exit");

				//gamepad or kb?
				if (PlayerAgentBase.GamepadInUse)
				{
					//rest marker or selected doctor?
					if (MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.IsRestMarkerPicked())
					{
						movingRestMarkerControls.SetActive(true);
					}
					else if (MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.IsAnyDoctorSelected())
					{
						// The ward-change hint appears only when more than one ward is available.
						gamepadChangeWardAssigningSelected.SetActive(MonoSingleton<AdmissionTableManager>.Instance.AvailableWards > 1);
						assigningSelectedControls.SetActive(true);

						//pending patient?
						if (MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.FindFocusedPendingCard())
						{
							gamepadSpecialOperationControlSelected.gameObject.SetActive(MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(default));
							gamepadRemoveAssignmentControl.gameObject.SetActive(false);
							gamepadInspect.gameObject.SetActive(false);
							gamepadToPendingControl.gameObject.SetActive(!MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsPending);
							gamepadToDeniedControl.gameObject.SetActive(MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsPending);
							gamepadSelection.SetActive(true);
							gamepadSwitchFolder.gameObject.SetActive(false);
						}
						//assigned patient?
						else if (MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.GetPickedPatient())
						{
							gamepadSpecialOperationControlSelected.gameObject.SetActive(false);
							gamepadRemoveAssignmentControl.gameObject.SetActive(true);
							gamepadInspect.gameObject.SetActive(false);
							gamepadToPendingControl.gameObject.SetActive(!MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsPending);
							gamepadToDeniedControl.gameObject.SetActive(MonoSingleton<AdmissionTableManager>.Instance.CurrentFocusIsPending);
							gamepadSelection.SetActive(true);
							gamepadSwitchFolder.gameObject.SetActive(false);
						}
						//nothing?
						else
						{
							bool selected = MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.IsAnyPatientSelected();
							switchModeSelectionButtonTextGamepad.SetText(text);
							gamepadSpecialOperationControlSelected.gameObject.SetActive(selected && MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(default));
							gamepadInspect.gameObject.SetActive(false);
							gamepadToPendingControl.gameObject.SetActive(false);
							gamepadToDeniedControl.gameObject.SetActive(false);
							gamepadInspect.gameObject.SetActive(selected);
							gamepadRemoveAssignmentControl.gameObject.SetActive(false);
							// This condition is true whenever the rest marker is selected or any
							// patient is selected.
							gamepadSelection.SetActive(MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.RestMarkerIsSelected || (!MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.RestMarkerIsSelected && selected));
							// The folder-switch hint shows only when no patient is selected.
							gamepadSwitchFolder.gameObject.SetActive(!selected);
						}
					}
					else
					{
						assigningViewControls.SetActive(true);
						gamepadChangeWardAssigningRegular.SetActive(MonoSingleton<AdmissionTableManager>.Instance.AvailableWards > 1);
					}
				}
				else
				{
					assigningViewControls.SetActive(true);
					gamepadChangeWardAssigningRegular.SetActive(false);
				}

				//after everything is sane --- special operation button
				kbSpecialOperationControl.gameObject.SetActive(MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(default));

				//and then we setup the text for the special operation button
				string colorCode = MonoSingleton<AdmissionTableManager>.Instance.CurrentWard switch
				{
					"physical" => "<#Events_MedRed>",
					"chemical" => "<#Events_MedGreen>",
					_ => "<#Events_MedBlue>",
				};
				// The text is the localised label, then a new line with two "-50%" figures, the
				// second tagged with the sand-glass colour.
				string boxText = GameData.Lang["HUD_AdmissionInterior_SpecialOp"] + "\n-50% " + colorCode + " -50% <#Events_SandGlass>";
				specialOperationText.SetText(boxText);
				specialOperationGamepadText.SetText(boxText);

				RefreshLayouts();
			}
		}

		void RefreshLayouts()
		{
			// Layouts are rebuilt immediately so sizes match the children toggled above in the
			// same frame.
			LayoutRebuilder.ForceRebuildLayoutImmediate(kbSpecialOperationControl.transform as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(assigningViewControls.transform as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(specialOperationGamepadText.transform as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(inspectingViewControls.transform as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(assigningSelectedControls.transform as RectTransform);
		}

		protected override void OnDeactivate()
		{
            _isActivated = false;
            _communicateTimer = 0;
            communicateObject.alpha = 0;
            HideCommunicate();
            // This mirrors the false sent in OnBecomeCurrent.
            Base.Events.Generic.UI.OnToggleSimple.Invoke(true);
		}
		protected override void PostDeactivate()
		{
			base.PostDeactivate();
			// This is paired with the subscription in PostActivate.
			Events.UI.Other.OnCardFocusChange -= OnFocusedCard;
		}
	}
}
