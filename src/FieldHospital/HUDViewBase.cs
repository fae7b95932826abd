/*
 * Base for a HUD screen that routes input actions to its child HUDControllableElements. Each On*
 * handler passes an action name to TryInvokeInput, which first tries a view-level handler
 * registered with RegisterSelfAction and then the element registered for that name; Action goes to
 * the selected control before either. Select keeps a single current control and can remember the
 * previous one. Read2DAxisInput turns navigation input into single steps, and Update repeats a
 * held direction. Initialize must run before Update or any input handler, because it creates the
 * collections they use.
 */
using System;
using System.Collections.Generic;
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace FieldHospital
{
	public abstract class HUDViewBase : MonoBehaviour, IHUDInitializable
	{
		/// <summary>
		/// The handlers below pass these same literal strings to TryInvokeInput, so they double as
		/// keys in _registeredElements and _selfActions.
		/// </summary>
		public const string INPT_Action = "Action";

		public const string INPT_Action_Hold = "Action_Hold";

		public const string INPT_Cancel = "Cancel";

		public const string INPT_Cancel_Hold = "Cancel_Hold";

		public const string INPT_OtherInput1 = "OtherInput1";

		public const string INPT_OtherInput1_Hold = "OtherInput1_Hold";

		public const string INPT_OtherInput2 = "OtherInput2";

		public const string INPT_OtherInput2_Hold = "OtherInput2_Hold";

		public const string INPT_SwitchLeft = "SwitchLeft";

		public const string INPT_SwitchRight = "SwitchRight";

		public const string INPT_Switch2Left = "Switch2Left";

		public const string INPT_Switch2Right = "Switch2Right";

		public const string INPT_Action_Mouse = "Action_Mouse";

		public const string INPT_Action_Mouse_Hold = "Action_Mouse_Hold";

		public const string INPT_OtherAction_Mouse = "OtherAction_Mouse";

		public const string INPT_OtherAction_Mouse_Hold = "OtherAction_Mouse_Hold";

		public const string INPT_MouseMiddle = "MouseMiddle";

		public const string INPT_Scroll1 = "Scroll1";

		public const string INPT_Scroll2 = "Scroll2";

		public const string INPT_Select = "Select";

		public const string INPT_UI_Quit = "UI_Quit";

		[SerializeField]
		private bool disable;

		/// <summary>
		/// When set, Select stores the outgoing control in _lastControl, and DefaultControl returns
		/// it instead of defaultControl.
		/// </summary>
		[SerializeField]
		private bool rememberLastControl;

		[SerializeField]
		private HUDControllableElement defaultControl;

		[SerializeField]
		private HUDControllableElement defaultControlConsoles;

		/// <summary>
		/// Set by OnMousePos to the first scroll view under the pointer and read by OnScrollMouse;
		/// null when the pointer is over none.
		/// </summary>
		protected HUDScrollView hoveredOverScrollView;

		protected HUDControllableElement currentControl;

		protected HUDControllableElement[] _hudElements;

		/// <summary>
		/// One element per action name; registering the same name again replaces the earlier
		/// element.
		/// </summary>
		protected Dictionary<string, HUDControllableElement> _registeredElements;

		/// <summary>
		/// Checked before _registeredElements. A handler that returns false lets the input fall
		/// through to the registered element.
		/// </summary>
		protected Dictionary<string, Func<InputAction.CallbackContext, bool>> _selfActions;

		/// <summary>
		/// Live prompt instance per target RectTransform, so each target shows at most one prompt.
		/// </summary>
		protected Dictionary<RectTransform, HUDControlsHelperInstance> _controlHelpers;

		/// <summary>
		/// Static, so binding paths resolved by one view are reused by all views. Nothing in this
		/// class clears it.
		/// </summary>
		protected static Dictionary<string, string> _cachedMappings;

		/// <summary>
		/// Display names of navigation buttons handled this frame. Update clears it at the start of
		/// each frame.
		/// </summary>
		private List<string> _pressedThisFrame;

		/// <summary>
		/// Together with lastControl, lastDelta and initial, this drives held-direction repeat: the
		/// first repeat waits 0.5 s and later ones come every 0.1 s.
		/// </summary>
		private float _pressedTimer;

		/// <summary>
		/// The remembered selection, separate from lastControl below, which is the held navigation
		/// button.
		/// </summary>
		private HUDControllableElement _lastControl;

		private const float _pressedTimerMaxInitial = 0.5f;

		private const float _pressedTimerMaxConsecutive = 0.1f;

		private ButtonControl lastControl;

		private Vector2 lastDelta;

		private bool initial;

		public abstract void Activate();

		public abstract void Deactivate();

		public abstract void Refresh();

		protected virtual HUDControllableElement DefaultControl
		{
			get
			{
				if (this.rememberLastControl && this._lastControl)
				{
					return this._lastControl;
				}
				return this.defaultControl;
			}
		}

		/// <summary>
		/// False by default; HUDViewChild defers to its parent view.
		/// </summary>
		public virtual bool IsInteractible
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returning false stops OnCancel from deactivating the view when nothing else handled
		/// Cancel.
		/// </summary>
		protected virtual bool AllowDeactivateWithBackButton
		{
			get
			{
				return true;
			}
		}

		public virtual void Initialize()
		{
			// Passing true includes inactive children, so elements hidden at startup are still
			// found by OnMousePos.
			this._hudElements = base.GetComponentsInChildren<HUDControllableElement>(true);
			this._registeredElements = new Dictionary<string, HUDControllableElement>();
			this._selfActions = new Dictionary<string, Func<InputAction.CallbackContext, bool>>();
			this._controlHelpers = new Dictionary<RectTransform, HUDControlsHelperInstance>();
			this._pressedThisFrame = new List<string>();
		}

		public bool DontInitialize
		{
			get
			{
				return this.disable;
			}
		}

		protected virtual void OnDestroy()
		{
		}

		/// <summary>
		/// Clears currentControl before calling Deselect, so anything Deselect calls back into sees
		/// no selection.
		/// </summary>
		public virtual void Select(HUDControllableElement control, bool withMouse = false)
		{
			if (this.currentControl == control)
			{
				return;
			}
			if (this.rememberLastControl && this.currentControl)
			{
				this._lastControl = this.currentControl;
			}
			if (this.currentControl != null)
			{
				HUDControllableElement hudControllableElement = this.currentControl;
				this.currentControl = null;
				hudControllableElement.Deselect();
			}
			this.currentControl = control;
			if (control != null)
			{
				control.Select(withMouse);
			}
		}

		public bool IsSelected(HUDControllableElement control)
		{
			return this.currentControl == control;
		}

		/// <summary>
		/// "---" stands for no action and is never registered.
		/// </summary>
		public void RegisterInput(HUDControllableElement element, string action)
		{
			if (action == "---")
			{
				return;
			}
			this._registeredElements[action] = element;
		}

		public void RemoveInput(HUDControllableElement element, string action)
		{
			if (action == "---")
			{
				return;
			}
			HUDControllableElement hudControllableElement;
			// Removes the mapping only if it still points to this element, so an element cannot
			// drop an action that another element has since claimed.
			if (!this._registeredElements.TryGetValue(action, out hudControllableElement))
			{
				return;
			}
			if (hudControllableElement != element)
			{
				return;
			}
			this._registeredElements.Remove(action);
		}

		/// <summary>
		/// Returns true when a self action returns true or when any element is registered for the
		/// name; the registered case counts as handled whatever OnInput does.
		/// </summary>
		public virtual bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			if (this.OnSelfAction(type, context))
			{
				return true;
			}
			HUDControllableElement hudControllableElement;
			if (this._registeredElements.TryGetValue(type, out hudControllableElement))
			{
				hudControllableElement.OnInput(type, context);
				return true;
			}
			return false;
		}

		/// <summary>
		/// An inactive current control is ignored, so the input falls back to the Action mapping.
		/// </summary>
		public virtual bool TryInvokeOnAction(InputAction.CallbackContext context)
		{
			if (this.currentControl != null && this.currentControl.gameObject.activeInHierarchy)
			{
				this.currentControl.OnAction(context);
				return true;
			}
			return false;
		}

		public virtual void OnAction(InputAction.CallbackContext context)
		{
			if (this.TryInvokeOnAction(context))
			{
				return;
			}
			this.TryInvokeInput("Action", context);
		}

		public virtual void OnAction_Mouse(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Action_Mouse", context);
		}

		public virtual void OnAction_Hold(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Action_Hold", context);
		}

		public virtual void OnAction_Mouse_Hold(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Action_Mouse_Hold", context);
		}

		public virtual void OnOtherAction_Mouse(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherAction_Mouse", context);
		}

		public virtual void OnOtherAction_Mouse_Hold(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherAction_Mouse_Hold", context);
		}

		public virtual void OnMouseMiddle(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("MouseMiddle", context);
		}

		/// <summary>
		/// The view is deactivated only if nothing handled Cancel, the view allows it, and the
		/// callback is in the performed phase, so the started and canceled phases do not trigger
		/// it.
		/// </summary>
		public virtual void OnCancel(InputAction.CallbackContext context)
		{
			if (TutorialManager.BlockDeactivation)
			{
				return;
			}
			if (!this.TryInvokeInput("Cancel", context) && this.AllowDeactivateWithBackButton && context.performed)
			{
				this.Deactivate();
			}
		}

		public virtual void OnOtherInput1(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherInput1", context);
		}

		public virtual void OnOtherInput1_Hold(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherInput1_Hold", context);
		}

		public virtual void OnOtherInput2(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherInput2", context);
		}

		public virtual void OnOtherInput2_Hold(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("OtherInput2_Hold", context);
		}

		public virtual void OnSwitchLeft(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("SwitchLeft", context);
		}

		public virtual void OnSwitchRight(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("SwitchRight", context);
		}

		public virtual void OnSwitch2Left(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Switch2Left", context);
		}

		public virtual void OnSwitch2Right(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Switch2Right", context);
		}

		public virtual void OnSwitchLeft2(InputAction.CallbackContext context)
		{
		}

		public virtual void OnSwitchRight2(InputAction.CallbackContext context)
		{
		}

		public virtual void OnScroll1(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Scroll1", context);
		}

		public virtual void OnScroll2(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Scroll2", context);
		}

		public virtual void OnSelect(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("Select", context);
		}

		/// <summary>
		/// Acts only in the performed phase and only for an active current control. The direction
		/// comes from Read2DAxisInput, which also records the button for repeat.
		/// </summary>
		public virtual void OnNavigate(InputAction.CallbackContext context)
		{
			if (!context.performed)
			{
				return;
			}
			if (this.currentControl == null)
			{
				return;
			}
			if (!this.currentControl.gameObject.activeInHierarchy)
			{
				return;
			}
			this.currentControl.OnNavigate(this.Read2DAxisInput(context), this.IsContextDPad(context));
		}

		/// <summary>
		/// Tests the pointer position against each scroll view's world rect and stops at the first
		/// hit in child order. It leaves null if none matches or if Initialize has not run.
		/// </summary>
		public virtual void OnMousePos(InputAction.CallbackContext context)
		{
			Vector2 mousePosition = context.ReadValue<Vector2>();
			this.hoveredOverScrollView = null;
			if (this._hudElements != null)
			{
				for (int i = 0; i < this._hudElements.Length; i++)
				{
					HUDScrollView hudscrollView = this._hudElements[i] as HUDScrollView;
					if (hudscrollView && (hudscrollView.transform as RectTransform).GetWorldRect().Contains(mousePosition))
					{
						this.hoveredOverScrollView = hudscrollView;
						return;
					}
				}
			}
		}

		/// <summary>
		/// A control counts as a D-Pad only if its display name is exactly "D-Pad".
		/// </summary>
		protected bool IsContextDPad(InputAction.CallbackContext context)
		{
			return context.control.displayName == "D-Pad";
		}

		public virtual void OnUI_Quit(InputAction.CallbackContext context)
		{
			this.TryInvokeInput("UI_Quit", context);
		}

		/// <summary>
		/// Clears per-frame presses, then repeats the held direction. For example, holding right
		/// for 0.75 s gives the step from OnNavigate plus repeats at about 0.5, 0.6 and 0.7 s.
		/// </summary>
		protected virtual void Update()
		{
			this._pressedThisFrame.Clear();
			this._pressedTimer += Time.unscaledDeltaTime;
			// initial is false until the first repeat, so the wait is 0.5 s before it and 0.1 s
			// after.
			if (this.currentControl != null && this.lastControl != null && this.lastDelta != Vector2.zero && this._pressedTimer > (this.initial ? 0.1f : 0.5f))
			{
				this.initial = true;
				this.currentControl.OnNavigate(this.lastDelta, false);
				this._pressedTimer = 0f;
			}
			// After the held button is released, the repeat state resets, so the next press waits
			// the full 0.5 s again.
			ButtonControl buttonControl = this.lastControl;
			if (buttonControl != null && !buttonControl.isPressed)
			{
				this.lastDelta = Vector2.zero;
				this.lastControl = null;
				this.initial = false;
				this._pressedTimer = 0f;
			}
		}

		/// <summary>
		/// The same reset Update performs on release; subclasses can call it to cancel a pending
		/// repeat.
		/// </summary>
		protected void ResetLastPressed()
		{
			this.lastDelta = Vector2.zero;
			this.lastControl = null;
			this.initial = false;
			this._pressedTimer = 0f;
		}

		/// <summary>
		/// For a D-Pad, returns the raw value and records the newly pressed direction for repeat.
		/// For other controls, it rebuilds a unit step from the button newly pressed this frame and
		/// returns zero if there is none.
		/// </summary>
		protected Vector2 Read2DAxisInput(InputAction.CallbackContext context)
		{
			Vector2 axisInput = context.ReadValue<Vector2>();
			if (this.IsContextDPad(context))
			{
				foreach (InputControl inputControl in context.action.controls)
				{
					DpadControl dpadControl = inputControl as DpadControl;
					if (dpadControl == null)
					{
						continue;
					}
					// Checks up, right, down and left in that order, so one direction per D-Pad is
					// recorded; lastDelta keeps the raw vector, which may be diagonal.
					if (dpadControl.up.wasPressedThisFrame)
					{
						this.lastControl = dpadControl.up;
					}
					else if (dpadControl.right.wasPressedThisFrame)
					{
						this.lastControl = dpadControl.right;
					}
					else if (dpadControl.down.wasPressedThisFrame)
					{
						this.lastControl = dpadControl.down;
					}
					else if (dpadControl.left.wasPressedThisFrame)
					{
						this.lastControl = dpadControl.left;
					}
					else
					{
						continue;
					}
					this.lastDelta = axisInput;
					this._pressedTimer = 0f;
				}
			}
			else
			{
				Vector2 rawInput = axisInput;
				axisInput = Vector2.zero;
				foreach (InputControl inputControl in context.action.controls)
				{
					ButtonControl buttonControl = inputControl as ButtonControl;
					if (buttonControl == null)
					{
						continue;
					}
					// A name already handled this frame is skipped, so controls that share a
					// display name give only one step.
					if (!this._pressedThisFrame.Contains(inputControl.displayName) && buttonControl.wasPressedThisFrame)
					{
						// The direction comes from the display-name suffix. Any name not ending in
						// Right, Left or Up counts as down, and when several are pressed the last
						// one wins.
						if (inputControl.displayName.EndsWith("Right"))
						{
							axisInput = Vector2.right;
						}
						else if (inputControl.displayName.EndsWith("Left"))
						{
							axisInput = -Vector2.right;
						}
						else if (inputControl.displayName.EndsWith("Up"))
						{
							axisInput = Vector2.up;
						}
						else
						{
							axisInput = -Vector2.up;
						}
						this.lastControl = buttonControl;
						this.lastDelta = axisInput;
						this._pressedTimer = 0f;
						this._pressedThisFrame.Add(inputControl.displayName);
					}
					else if (this._pressedThisFrame.Contains(inputControl.displayName) && buttonControl.wasReleasedThisFrame)
					{
						this._pressedTimer = 0f;
						this._pressedThisFrame.Remove(inputControl.displayName);
					}
				}
				// Drops the step when the raw axis is under 0.499 on the step's axis. For example,
				// a step of (1,0) with raw x 0.3 returns zero, though the repeat state set above
				// stays.
				if (Mathf.Abs(axisInput.x) > 0.5f && Mathf.Abs(rawInput.x) < 0.499f)
				{
					axisInput = Vector2.zero;
				}
				else if (Mathf.Abs(axisInput.y) > 0.5f && Mathf.Abs(rawInput.y) < 0.499f)
				{
					axisInput = Vector2.zero;
				}
			}
			return axisInput;
		}

		public virtual void OnScrollMouse(InputAction.CallbackContext context)
		{
			if (this.hoveredOverScrollView != null)
			{
				this.hoveredOverScrollView.OnScroll(context.ReadValue<Vector2>());
			}
		}

		/// <summary>
		/// A missing id and a handler that returns false both count as not handled.
		/// </summary>
		private bool OnSelfAction(string id, InputAction.CallbackContext context)
		{
			Func<InputAction.CallbackContext, bool> func;
			return this._selfActions.TryGetValue(id, out func) && func(context);
		}

		protected void RegisterSelfAction(string id, Func<InputAction.CallbackContext, bool> action)
		{
			this._selfActions[id] = action;
		}

		/// <summary>
		/// Elements flagged DontUseControl never get a prompt.
		/// </summary>
		public void TryShowHelper(string id, IHUDControl element)
		{
			if (element.DontUseControl)
			{
				return;
			}
			this.TryShowHelper(id, element.ControlPos, element.ControlScale);
		}

		/// <summary>
		/// Does nothing if rt already has a prompt, if the action is not found, or if no sprite
		/// matches the binding path.
		/// </summary>
		public void TryShowHelper(string id, RectTransform rt, float scale = 1f)
		{
			if (this._controlHelpers.ContainsKey(rt))
			{
				return;
			}
			InputAction inputAction = PlayerAgent.Input.asset.FindAction(id, false);
			if (inputAction == null)
			{
				return;
			}
			if (HUDViewBase._cachedMappings == null)
			{
				HUDViewBase._cachedMappings = new Dictionary<string, string>();
			}
			string path;
			if (!HUDViewBase._cachedMappings.TryGetValue(id, out path))
			{
				// With several bindings, uses the first whose group mask equals the player's
				// active binding mask, otherwise index 0. For example, with bindings for two
				// groups and the mask set to the second, index 1 is chosen.
				int bindingIndexOnActionToDisplay = 0;
				if (inputAction.bindings.Count > 1)
				{
					for (int i = 0; i < inputAction.bindings.Count; i++)
					{
						InputBinding bindingMask = InputBinding.MaskByGroup(inputAction.bindings[i].groups);
						InputBinding? activeBindingMask = PlayerAgent.Input.bindingMask;
						if (activeBindingMask != null && bindingMask == activeBindingMask.GetValueOrDefault())
						{
							bindingIndexOnActionToDisplay = i;
							break;
						}
					}
				}
				string displayString;
				inputAction.GetBindingDisplayString(bindingIndexOnActionToDisplay, out displayString, out path, default(InputBinding.DisplayStringOptions));
				// Keyed by action id alone, so the path resolved first is reused on every later
				// call.
				HUDViewBase._cachedMappings[id] = path;
			}
			Sprite sprite = HUDControlsHelperContainer.FindSprite(path);
			if (sprite == null)
			{
				return;
			}
			HUDControlsHelperInstance helper = ObjectPool.GetFromPool("UI_ControlHelper").GetComponent<HUDControlsHelperInstance>();
			RectTransform viewRect = base.transform as RectTransform;
			RectTransform targetRect = rt.transform as RectTransform;
			// The offset x is 0 when the target's centre lies left of this view's centre and 1
			// otherwise; y is always 0.5.
			bool isTargetOnLeft = viewRect.GetWorldRect().center.x > targetRect.GetWorldRect().center.x;
			Vector2 offset = new Vector2((float)(isTargetOnLeft ? 0 : 1), 0.5f);
			helper.Attach(sprite, targetRect, offset, scale);
			this._controlHelpers[rt] = helper;
		}

		public void TryHideHelper(IHUDControl element)
		{
			if (element.DontUseControl)
			{
				return;
			}
			this.TryHideHelper(element.ControlPos);
		}

		/// <summary>
		/// Returns the prompt to the pool and forgets it; a target without a prompt is ignored.
		/// </summary>
		public void TryHideHelper(RectTransform rt)
		{
			HUDControlsHelperInstance helper;
			if (this._controlHelpers.TryGetValue(rt, out helper))
			{
				ObjectPool.ReturnToPool(helper.Poolable);
				this._controlHelpers.Remove(rt);
			}
		}

		public HUDControllableElement GetCurrentControl()
		{
			return this.currentControl;
		}

		/// <summary>
		/// Screen-space distance from the pointer to worldPos, where the pointer is the screen
		/// centre while a gamepad is in use. Returns 0 when there is no game camera. When sqrtDist
		/// is true, the result is the squared distance.
		/// </summary>
		public static float GetDistanceToPointer(Vector3 worldPos, float scaleFactor = 1f, bool sqrtDist = false)
		{
			Camera gameCamera = RTSCamera.GameCamera;
			if (gameCamera == null)
			{
				return 0f;
			}
			Vector2 pointerPos = PlayerAgentBase.GamepadInUse ? new Vector2((float)Screen.width, (float)Screen.height) / 2f : Mouse.current.position.ReadValue();
			Vector2 targetScreenPos = gameCamera.WorldToScreenPoint(worldPos);
			if (sqrtDist)
			{
				return Vector3.SqrMagnitude(pointerPos - targetScreenPos);
			}
			return Vector3.Magnitude(pointerPos - targetScreenPos);
		}

		/// <summary>
		/// Works out a scroll offset that shows position with a margin of 1.333 element sizes and
		/// returns false when no scroll is needed. Grid layouts count as horizontal when wider than
		/// tall. The viewport is taken to be the content's parent.
		/// </summary>
		public static bool ScrollTo(RectTransform position, ScrollRect scrollRect, LayoutGroup layoutGroup, out float targetPos)
		{
			RectTransform content = scrollRect.content;
			RectTransform viewport = content.parent as RectTransform;
			targetPos = 0f;
			bool isHorizontal = layoutGroup is HorizontalLayoutGroup;
			if (layoutGroup is GridLayoutGroup)
			{
				Rect worldRect = (layoutGroup.transform as RectTransform).GetWorldRect();
				isHorizontal = (worldRect.width > worldRect.height);
			}
			if (isHorizontal)
			{
				float minScroll = 0f;
				Rect contentRect = content.rect;
				float contentWidth = contentRect.width;
				Rect tempRect = viewport.rect;
				float maxScroll = contentWidth - tempRect.width;
				// Content smaller than the viewport cannot scroll, so the range collapses to [0,
				// 0].
				if (maxScroll < minScroll)
				{
					maxScroll = minScroll;
				}
				float currentScroll = content.anchoredPosition.x;
				if (currentScroll < 0f)
				{
					currentScroll *= -1f;
				}
				float elementPos = position.anchoredPosition.x;
				if (elementPos < 0f)
				{
					elementPos *= -1f;
				}
				tempRect = position.rect;
				float elementWidth = tempRect.width;
				// Walks up to the content, subtracting each intermediate parent's offset so the
				// position is measured in content space.
				for (RectTransform ancestor = position.parent as RectTransform; ancestor != content && ancestor != null; ancestor = (ancestor.parent as RectTransform))
				{
					elementPos -= ancestor.anchoredPosition.x;
				}
				elementPos -= layoutGroup.padding.left + elementWidth * (1f - position.pivot.x);
				float elementPosCopy = elementPos;
				tempRect = viewport.rect;
				// The acceptable scroll range runs from element end minus viewport plus margin to
				// element start minus margin. For example, element 500, width 100 and viewport 400
				// give 233.3 to 366.7, so a current scroll of 100 targets 233.3, the nearer bound.
				float minScrollToShow = elementPosCopy - tempRect.width + elementWidth * 1.333f;
				float maxScrollToShow = elementPos - elementWidth * 1.333f;
				minScrollToShow = Mathf.Clamp(minScrollToShow, minScroll, maxScroll);
				maxScrollToShow = Mathf.Clamp(maxScrollToShow, minScroll, maxScroll);
				if (currentScroll >= minScrollToShow && currentScroll <= maxScrollToShow)
				{
					return false;
				}
				targetPos = ((Mathf.Abs(minScrollToShow - currentScroll) < Mathf.Abs(maxScrollToShow - currentScroll)) ? minScrollToShow : maxScrollToShow);
				return true;
			}
			else
			{
				float minScroll = 0f;
				Rect contentRect = content.rect;
				float contentHeight = contentRect.height;
				Rect tempRect = viewport.rect;
				float maxScroll = contentHeight - tempRect.height;
				if (maxScroll < 0f)
				{
					maxScroll = 0f;
				}
				// Unlike the horizontal branch, the content's y offset is used as is, while the
				// element's y is turned positive.
				float currentScroll = content.anchoredPosition.y;
				float elementPos = position.anchoredPosition.y;
				if (elementPos < 0f)
				{
					elementPos *= -1f;
				}
				tempRect = position.rect;
				float elementHeight = tempRect.height;
				for (RectTransform ancestor = position.parent as RectTransform; ancestor != content && ancestor != null; ancestor = (ancestor.parent as RectTransform))
				{
					elementPos -= ancestor.anchoredPosition.y;
				}
				elementPos -= layoutGroup.padding.top + elementHeight * (1f - position.pivot.y);
				float elementPosCopy = elementPos;
				tempRect = viewport.rect;
				float minScrollToShow = elementPosCopy - tempRect.height + elementHeight * 1.333f;
				float maxScrollToShow = elementPos - elementHeight * 1.333f;
				minScrollToShow = Mathf.Clamp(minScrollToShow, minScroll, maxScroll);
				maxScrollToShow = Mathf.Clamp(maxScrollToShow, minScroll, maxScroll);
				if (currentScroll >= minScrollToShow && currentScroll <= maxScrollToShow)
				{
					return false;
				}
				targetPos = ((Mathf.Abs(minScrollToShow - currentScroll) < Mathf.Abs(maxScrollToShow - currentScroll)) ? minScrollToShow : maxScrollToShow);
				return true;
			}
		}

		/// <summary>
		/// Points first's navigation at second in direction and, when bothSides is set, points
		/// second back in the opposite direction. An inactive second counts as null and clears the
		/// link; the mirrored call then returns early because its first is null.
		/// </summary>
		protected void LinkSelectables(Selectable first, Selectable second, Direction direction, bool bothSides = true)
		{
			if (first == null)
			{
				return;
			}
			// Navigation is a struct, so it is edited as a copy and assigned back below.
			Navigation navigation = first.navigation;
			if (second != null && !second.gameObject.activeSelf)
			{
				second = null;
			}
			switch (direction)
			{
			case Direction.Right:
				navigation.selectOnRight = second;
				break;
			case Direction.Up:
				navigation.selectOnUp = second;
				break;
			case Direction.Left:
				navigation.selectOnLeft = second;
				break;
			case Direction.Down:
				navigation.selectOnDown = second;
				break;
			}
			first.navigation = navigation;
			if (bothSides)
			{
				this.LinkSelectables(second, first, direction.Opposite(), false);
			}
		}
	}
}
