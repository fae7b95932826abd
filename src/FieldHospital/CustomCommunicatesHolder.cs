/*
 * Controls the on-screen message log. Pointer enter and exit raise the log-on and log-off events,
 * and this component listens to those same events. Opening the log opens all message instances and
 * blocks camera rotation; closing it resets the scroll and closes them. The canvas group alpha
 * follows cinematics, camera custom states and a simple UI toggle. Scroll input is stored only
 * while the log is open, and Update applies it each frame. Every subscription made in Awake is
 * removed in OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Video;

using Base;
using Base.Events;

namespace FieldHospital
{
	public class CustomCommunicatesHolder : CommunicatesHolder, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField] private ScrollRect scrollView;
		[SerializeField] private GameObject scrollParent = null;
		[SerializeField] private float scrollSpeed = 0.1f;

		private bool isOpen = false;
		private float scrollValue = 0f;

		private bool isPointerOutside = true;

		private CanvasGroup _cg;

		protected override void Awake()
		{
			base.Awake();
			_cg = GetComponent<CanvasGroup>();

			Events.UI.Other.OnSelectionHUDToggle += ToggleCommunicates;
			Events.UI.Other.OnToggleLogOn += ToggleCommunicatesOpen;
			Events.UI.Other.OnToggleLogOff += ToggleCommunicatesClosed;
			Events.Player.Input.OnIGM += ToggleCommunicatesClosed;

			Generic.Cinematics.OnCinematicStarted += OnCinematicStarted;
			Generic.Cinematics.OnCinematicEnded += OnCinematicEnded;

			Generic.Camera.OnCameraCustomStateChange += OnCameraCustomStateToggle;

			Generic.UI.OnToggleSimple += OnToggleVisible;

			Events.UI.Input.OnAxis.Subscribe("Scroll2", OnNavigate);
			Events.UI.Input.OnAction.Subscribe("Action_Mouse", OnAction);

			_cg.alpha = 1f;
		}


		protected override void OnDestroy()
		{
			base.OnDestroy();
			Events.UI.Other.OnSelectionHUDToggle -= ToggleCommunicates;
			Events.UI.Other.OnToggleLogOn -= ToggleCommunicatesOpen;
			Events.UI.Other.OnToggleLogOff -= ToggleCommunicatesClosed;
			Events.Player.Input.OnIGM -= ToggleCommunicatesClosed;

			Generic.Cinematics.OnCinematicStarted -= OnCinematicStarted;
			Generic.Cinematics.OnCinematicEnded -= OnCinematicEnded;

			Generic.Camera.OnCameraCustomStateChange -= OnCameraCustomStateToggle;

			Generic.UI.OnToggleSimple -= OnToggleVisible;

			Events.UI.Input.OnAxis.Unsubscribe("Scroll2", OnNavigate);
			Events.UI.Input.OnAction.Unsubscribe("Action_Mouse", OnAction);
		}


		/// <summary>
		/// isOpen is set before ToggleCommunicates, which passes !isOpen, that is false, as hide,
		/// so ToggleOpenAll receives true.
		/// </summary>
		private void ToggleCommunicatesOpen()
		{
			isOpen = true;

			CameraMainControls.RotationBlocked = true;

			ToggleCommunicates(!isOpen);

			if (scrollParent != null)
			{
				scrollParent.SetActive(true);
			}
		}

		private void ToggleCommunicatesClosed()
		{
			isOpen = false;

			if (scrollView != null)
			{
				scrollView.verticalNormalizedPosition = 1f;
			}

			if (scrollParent != null)
			{
				scrollParent.SetActive(false);
			}

			CameraMainControls.RotationBlocked = false;

			// With isOpen false, ToggleOpenAll receives false whatever the argument.
			ToggleCommunicates(!isOpen);
		}


		/// <summary>
		/// Instances open only when the log is open and hide is false; the HUD selection toggle
		/// event calls this directly with its own flag.
		/// </summary>
		private void ToggleCommunicates(bool hide)
		{
			CommunicateInstance.ToggleOpenAll(isOpen && !hide);
		}


		private void OnCameraCustomStateToggle(string state)
		{
			_cg.alpha = string.IsNullOrEmpty(state) ? 1 : 0;
		}


		private void OnCinematicStarted(VideoPlayer player)
		{
			_cg.alpha = 0f;
		}


		private void OnCinematicEnded(VideoPlayer player)
		{
			_cg.alpha = 1f;
		}


		private void OnToggleVisible(bool visible)
		{
			_cg.alpha = visible ? 1 : 0;
		}


		private void ScrollDown(float direction)
		{
			if (scrollView != null)
			{
				scrollView.verticalNormalizedPosition += direction * scrollSpeed;
			}
		}


		/// <summary>
		/// Input is ignored while closed; the last stored vertical value keeps being applied by
		/// Update every frame until a new axis value replaces it.
		/// </summary>
		private void OnNavigate(string id, InputAction.CallbackContext context)
		{
			if (!isOpen)
			{
				return;
			}

			Vector2 scroll = context.ReadValue<Vector2>();

			scrollValue = scroll.y;
		}

		private void Update()
		{
			// Values within 0.1 of zero count as a dead zone; for example, scrollValue 1 with
			// scrollSpeed 0.1 moves the normalized position by 0.1 per frame.
			if (scrollValue < -0.1f || scrollValue > 0.1f)
			{
				ScrollDown(scrollValue);
			}

			// Blocks camera zoom while the pointer is over a log long enough to show its
			// scrollbar; OnPointerExit clears the flag.
			if (!isPointerOutside && scrollView.verticalScrollbar.gameObject.activeSelf && !CameraMainControls.ZoomingBlocked)
			{
				CameraMainControls.ZoomingBlocked = true;
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			Events.UI.Other.OnToggleLogOn.Invoke();
			isPointerOutside = false;
		}


		public void OnPointerExit(PointerEventData eventData)
		{
			isPointerOutside = true;

			// While dragging, leaving the area does not close the log; OnAction closes it once the
			// mouse action is cancelled outside.
			if (!eventData.dragging)
			{
				Events.UI.Other.OnToggleLogOff.Invoke();
			}

			if (HUDView.Current == null || (HUDView.Current is HUDBuildingCommonView)) // Building view is releasing camera in a weird way
			{
				CameraMainControls.ZoomingBlocked = false;
			}
		}

		public void OnAction(string id, InputAction.CallbackContext context)
		{
			if (isPointerOutside)
			{
				if (context.canceled) // Already released, camera does it
				{
					if (HUDView.Current == null || (HUDView.Current is HUDBuildingCommonView)) // Building view is releasing camera in a weird way
					{
						Events.UI.Other.OnToggleLogOff.Invoke();
					}
				}
			}
		}
	}
}
