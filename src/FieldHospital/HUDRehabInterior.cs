/*
 * Drives the heads-up view shown while the camera is in the "RehabInterior" custom state, passing
 * player input to the RehabTableManager singleton and to an emergency-measure subview. Camera
 * state changes open the view when that state is reported and close it when the state is reported
 * empty. While the view is open, performed inputs go to the emergency view if it is active and
 * enabled, otherwise to the table manager. Those inputs then set a refresh flag that Update acts
 * on in the following frame. Update also places target-box markers over the table's boxes for
 * gamepad players and runs a slower pass roughly once a second.
 */
using Base;
using EPOOutline;
using FMODUnity;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital;

public class HUDRehabInterior : HUDView
{
	[SerializeField]
	private Transform[] targetBoxControls;

	[SerializeField]
	private GameObject emergencyDispatchButton;

	[SerializeField]
	private HUDEmergencyMeasureView emergencyView;

	private PlayerHuman player;

	private bool _isActivated;

	private bool _refreshPending;

	private float timer;

	protected override bool RememberCaller => true;

	public override bool BlocksRadials => true;

	public override bool BlocksDPadRadials => true;

	protected override bool ShouldActivateDefaultSubview => false;

	/// <summary>
	/// Both the dispatch button and OpenEmergencyView require the player's "RHB_U9" metadata entry
	/// to equal exactly 1; player is only assigned in OnActivate, so this must not be read before
	/// activation.
	/// </summary>
	private bool EmergencyMeasureAvailable => player.Metadata["RHB_U9"] == 1;

	public override void Awake()
	{
		base.Awake();
		_isActivated = false;
		// Subscribed in Awake and removed in OnDestroy rather than on activation, because this
		// handler is what activates the view in the first place.
		Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraStateChange;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		Base.Events.Generic.Camera.OnCameraCustomStateChange -= OnCameraStateChange;
	}

	public void OnCameraStateChange(string state)
	{
		// A null or empty state means the custom camera state was cleared; the _isActivated check
		// keeps a view that was never opened from being deactivated. Any other state name is
		// ignored.
		if (string.IsNullOrEmpty(state) && _isActivated)
		{
			Deactivate();
		}
		else if (state == "RehabInterior")
		{
			Activate();
		}
	}

	public void OnExitButton()
	{
		// Exits by toggling the camera state instead of calling Deactivate here; the view itself
		// only closes when OnCameraStateChange receives an empty state.
		RTSCamera.ToggleCustomState("RehabInterior");
	}

	protected override void OnActivate()
	{
		PlayerCursorController.HUDBlockSelection = false;
		player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
		_isActivated = true;
	}

	protected override void PostActivate()
	{
		base.PostActivate();
		// Emergency-measure events are only handled between PostActivate and PostDeactivate.
		Events.Gameplay.Emergency.OnEmergencyMeasures += OnEmergencyMeasure;
	}

	protected override void PostDeactivate()
	{
		base.PostDeactivate();
		Events.Gameplay.Emergency.OnEmergencyMeasures -= OnEmergencyMeasure;
	}

	/// <summary>
	/// Empty overrides that never call the base, so switching left or right does nothing in this
	/// view.
	/// </summary>
	public override void OnSwitchLeft(InputAction.CallbackContext context)
	{
	}

	public override void OnSwitchRight(InputAction.CallbackContext context)
	{
	}

	public override void OnBecomeCurrent()
	{
		base.OnBecomeCurrent();
		// The bool cast is Unity's object check, so a missing or destroyed button is skipped.
		if ((bool)emergencyDispatchButton)
		{
			emergencyDispatchButton.SetActive(EmergencyMeasureAvailable);
		}
		Base.Events.Generic.UI.OnToggleSimple(false);
		Events.UI.Timeline.OnToggle.Invoke(true);
	}

	protected override void Update()
	{
		base.Update();
		// The refresh requested by TryInvokeInput runs here, after the table manager has already
		// handled that input.
		if (_refreshPending)
		{
			_refreshPending = false;
			RefreshControls();
		}
		if (MonoSingleton<RehabTableManager>.Instance.IsCardPickedUp && PlayerAgentBase.GamepadInUse)
		{
			Camera gameCamera = RTSCamera.GameCamera;
			RehabPatientCardBox[] targettableBoxes = MonoSingleton<RehabTableManager>.Instance.GetTargettableBoxes();
			// The loop stops at the shorter array: with 4 targettable boxes and 3 controls, the
			// fourth box gets no marker. Spare controls keep their last position.
			for (int i = 0; i < targettableBoxes.Length && i < targetBoxControls.Length; i++)
			{
				targetBoxControls[i].position = gameCamera.WorldToScreenPoint(targettableBoxes[i].TextRootPosition);
			}
		}
		// The timer adds deltaTime until it reaches 1, then resets to 0 and runs RareUpdate. The
		// triggering frame adds no time, so at 60 fps the pass runs about every 61 frames.
		if (timer >= 1f)
		{
			timer = 0f;
			RareUpdate();
		}
		else
		{
			timer += Time.deltaTime;
		}
	}

	private void RareUpdate()
	{
		// Prepared cards are only refreshed while the emergency view is showing.
		if (((Behaviour)emergencyView).isActiveAndEnabled)
		{
			MonoSingleton<RehabTableManager>.Instance.RefreshPreparedCards();
		}
	}

	protected override void OnRefresh()
	{
	}

	public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
	{
		// Returning false leaves the input unconsumed while the view is closed.
		if (!_isActivated)
		{
			return false;
		}
		// A canceled context is never performed, so this check must come before the performed
		// filter. It resets inspect scrolling to 0 when the scroll input is released.
		if (context.canceled && type == INPT_Scroll2)
		{
			MonoSingleton<RehabTableManager>.Instance.OnInspectScroll(0f);
		}
		// Started and canceled phases are still reported as consumed.
		if (!context.performed)
		{
			return true;
		}
		if (((Behaviour)emergencyView).isActiveAndEnabled)
		{
			// Cancel closes the emergency view only if the player has not been warned; otherwise
			// Cancel is forwarded to the view like any other input.
			if (type == INPT_Cancel && !emergencyView.PlayerWarned)
			{
				CloseEmergencyView();
			}
			else
			{
				emergencyView.TryInvokeInput(type, context);
			}
			// While the emergency view is open, the table manager gets nothing and no refresh is
			// requested.
			return true;
		}
		switch (type)
		{
		case INPT_OtherInput1:
			OpenEmergencyView();
			break;
		case INPT_Cancel:
			MonoSingleton<RehabTableManager>.Instance.OnCancel();
			break;
		case INPT_Action:
			MonoSingleton<RehabTableManager>.Instance.OnAction();
			break;
		case INPT_Scroll2:
			MonoSingleton<RehabTableManager>.Instance.OnInspectScroll(context.ReadValue<Vector2>().y);
			break;
		}
		// Set for every performed type, including types that match no case.
		_refreshPending = true;
		return true;
	}

	public override void OnNavigate(InputAction.CallbackContext context)
	{
		if (!context.performed)
		{
			return;
		}
		if (((Behaviour)emergencyView).isActiveAndEnabled)
		{
			if (!emergencyView.PlayerWarned)
			{
				emergencyView.OnNavigate(context);
			}
		}
		else
		{
			// Navigation refreshes the controls at once instead of waiting for the next Update.
			MonoSingleton<RehabTableManager>.Instance.OnNavigationInput(Read2DAxisInput(context));
			RefreshControls();
		}
	}

	public override void OnScrollMouse(InputAction.CallbackContext context)
	{
		if (_isActivated && context.performed)
		{
			// The mouse wheel moves pending card positions; this is separate from Scroll2, which
			// drives inspect scrolling.
			MonoSingleton<RehabTableManager>.Instance.ScrollPendingCardPositions(context.ReadValue<Vector2>().y);
		}
	}

	private void OnEmergencyMeasure(PlayerActorsContainer.EmergencyType type)
	{
		emergencyView.ToggleWarning(false);
		CloseEmergencyView();
	}

	public void CloseEmergencyView()
	{
		// Closing is refused while the player is warned. Gamepad players get focus moved to the
		// first non-empty box so that something stays selected.
		if (!emergencyView.PlayerWarned)
		{
			emergencyView.Deactivate();
			if ((bool)emergencyDispatchButton)
			{
				emergencyDispatchButton.SetActive(EmergencyMeasureAvailable);
			}
			if (PlayerAgentBase.GamepadInUse)
			{
				MonoSingleton<RehabTableManager>.Instance.FocusFirstNonEmptyBox();
			}
		}
	}

	private void RefreshControls()
	{
		bool isCardPickedUp = MonoSingleton<RehabTableManager>.Instance.IsCardPickedUp;
		Transform[] boxControls = targetBoxControls;
		for (int i = 0; i < boxControls.Length; i++)
		{
			// Each control is shown only while a card is picked up, and SetActive is called only
			// when the state actually differs.
			if (boxControls[i].gameObject.activeSelf != isCardPickedUp)
			{
				boxControls[i].gameObject.SetActive(isCardPickedUp);
			}
		}
	}

	protected override void OnDeactivate()
	{
		_isActivated = false;
		// Closes an open emergency view along with the HUD and re-shows the simple UI that
		// OnBecomeCurrent hid.
		if (((Behaviour)emergencyView).isActiveAndEnabled)
		{
			emergencyView.Deactivate();
		}
		Base.Events.Generic.UI.OnToggleSimple(true);
	}

	public void OpenEmergencyView()
	{
		// Does nothing when the measure is unavailable; otherwise hides the dispatch button while
		// the view is open and clears the table selection.
		if (EmergencyMeasureAvailable)
		{
			if ((bool)emergencyDispatchButton)
			{
				emergencyDispatchButton.SetActive(value: false);
			}
			emergencyView.Activate();
			MonoSingleton<RehabTableManager>.Instance.ResetSelection();
		}
	}
}
