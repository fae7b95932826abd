/*
 * Keeps a registry of tooltip components and, on a toggle input, shows a pooled tooltip for each
 * on-screen one, then reveals one at a time, chosen by the mouse or by gamepad navigation.
 * AddTooltip and RemoveTooltip maintain the registry. ToggleTooltips flips the shared
 * TooltipsVisible flag, swaps the player's input maps, and fills or empties visibleTooltips
 * through ShowTooltip. RefreshTooltipPositions then places every pooled tooltip, scales all but
 * the selected one to zero, and pushes that one off its anchor and inside the screen. Many UI
 * events force the tooltips off, and the Cursor, Camera and General maps are disabled while
 * tooltips are shown and restored afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Base;
using Base.Events;
using static FieldHospital.Events;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
	public class TooltipManager : MonoSingleton<TooltipManager>, PlayerInput.ITooltipNavigationActions
	{
		/// <summary>
		/// Pool key passed to ObjectPool.GetFromPool for every tooltip instance.
		/// </summary>
		[SerializeField]
		private string tooltipPrefabName;

		/// <summary>
		/// Canvas parent for tooltips and for their detached root images and connectors; also
		/// searched for the control hints toggle.
		/// </summary>
		[SerializeField]
		private RectTransform tooltipParent;

		private HUDControllerStateToggle tooltipsControls;

		/// <summary>
		/// Cap on the one-unit nudges in FixOverlaps, so a tooltip moves at most 1000 units away
		/// from where it started.
		/// </summary>
		private const int MaxIterationCount = 1000;

		/// <summary>
		/// Every registered component, shown or not; sorted each time tooltips are turned on.
		/// </summary>
		private readonly List<TooltipComponent> tooltips = new List<TooltipComponent>();

		/// <summary>
		/// Component/tooltip pairs currently taken from the pool; the list is replaced after each
		/// add so it stays ordered by the Tooltip values.
		/// </summary>
		private List<KeyValuePair<TooltipComponent, Tooltip>> visibleTooltips = new List<KeyValuePair<TooltipComponent, Tooltip>>();

		/// <summary>
		/// Index into visibleTooltips of the tooltip selected by gamepad navigation; reset to 0
		/// whenever tooltips are toggled.
		/// </summary>
		private int tooltipIndexOverride;

		private bool wasInputLocked;

		/// <summary>
		/// Enabled state of the Cursor map captured by OverrideControls(true) and restored by
		/// OverrideControls(false); the camera and general flags work the same way.
		/// </summary>
		private bool isCursorInput;

		private bool isGeneralInput;

		private bool isCameraInput;

		/// <summary>
		/// Looks the toggle up lazily on first use and caches it; stays null while tooltipParent is
		/// unset.
		/// </summary>
		private HUDControllerStateToggle TooltipsControls
        {
			get
			{
				if (tooltipParent == null)
				{
					return null;
				}
				if (tooltipsControls == null)
				{
					tooltipsControls = tooltipParent.GetComponentInChildren<HUDControllerStateToggle>();
				}
				return tooltipsControls;
			}
		}

		/// <summary>
		/// Lets other code check visibility without an instance; false when no manager exists.
		/// </summary>
		public static bool AreTooltipsVisible => MonoSingleton<TooltipManager>.Instance != null && MonoSingleton<TooltipManager>.Instance.TooltipsVisible;

		public bool TooltipsVisible { get; private set; }

		/// <summary>
		/// Routes the TooltipNavigation action callbacks to this manager and makes each listed UI,
		/// menu, tutorial and controller state event hide the tooltips; the control hints start
		/// hidden.
		/// </summary>
		private void Start()
		{
			PlayerAgent.Input.TooltipNavigation.SetCallbacks(MonoSingleton<TooltipManager>.Instance);
			UI.Other.OnAdmissionInteriorFocusChange.SubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnCUIToggle.SubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnUIDeactivated.SubscribeSelf(OnTooltipsOffEvent);
			UI.Radials.OnCUIRadial.SubscribeSelf(OnTooltipsOffEvent);
			UI.Radials.OnSpecificRadial.SubscribeSelf(OnTooltipsOffEvent);
			Events.Player.Input.OnIGM.SubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnCompendiumShow.SubscribeSelf(OnTooltipsOffEvent);
			Events.Player.Tutorial.OnToggle.SubscribeSelf(OnTooltipsOffEvent);
			Generic.OnControllerStateChange.SubscribeSelf(OnTooltipsOffEvent);
			if ((bool)TooltipsControls)
			{
				TooltipsControls.gameObject.SetActive(value: false);
			}
		}

		/// <summary>
		/// Drops the registry, hands each visible tooltip back to the pool and removes the same
		/// subscriptions that Start added.
		/// </summary>
		private void OnDisable()
		{
			tooltips.Clear();
			foreach (var (_, tooltip) in visibleTooltips)
			{
				ObjectPool.ReturnToPool(tooltip);
			}
			visibleTooltips.Clear();
			UI.Other.OnAdmissionInteriorFocusChange.UnsubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnCUIToggle.UnsubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnUIDeactivated.UnsubscribeSelf(OnTooltipsOffEvent);
			UI.Radials.OnCUIRadial.UnsubscribeSelf(OnTooltipsOffEvent);
			UI.Radials.OnSpecificRadial.UnsubscribeSelf(OnTooltipsOffEvent);
			Events.Player.Input.OnIGM.UnsubscribeSelf(OnTooltipsOffEvent);
			UI.Other.OnCompendiumShow.UnsubscribeSelf(OnTooltipsOffEvent);
			Events.Player.Tutorial.OnToggle.UnsubscribeSelf(OnTooltipsOffEvent);
			Generic.OnControllerStateChange.UnsubscribeSelf(OnTooltipsOffEvent);
		}

		public void AddTooltip(TooltipComponent tooltipComponent)
        {
			tooltips.Add(tooltipComponent);
		}

		/// <summary>
		/// Unregisters the component and releases any visible tooltip built for it; walking
		/// backward keeps the indexes valid while entries are removed.
		/// </summary>
		public void RemoveTooltip(TooltipComponent tooltipComponent)
		{
			tooltips.Remove(tooltipComponent);
			for (var index = visibleTooltips.Count - 1; index >= 0; index--)
			{
				if (visibleTooltips[index].Key == tooltipComponent)
				{
					RemoveTooltip(visibleTooltips[index]);
					visibleTooltips.Remove(visibleTooltips[index]);
				}
			}
		}

		private void OnTooltipsOffEvent(EventBase e)
		{
			ToggleTooltips(active: false);
		}

		/// <summary>
		/// Brings tooltips to the requested state. Asking to hide when already hidden still clears
		/// any visible tooltips and resets navigation. Otherwise TooltipsVisible already equals
		/// !active, and the parameterless overload flips it to active.
		/// </summary>
		private void ToggleTooltips(bool active)
		{
			if (TooltipsVisible == active)
			{
				if (active)
				{
					return;
				}
				// ShowTooltip with false empties the whole visible list, so only the first pass
				// does any work.
				foreach (var item in tooltips)
				{
					ShowTooltip(item, isVisible: false);
				}
				tooltipIndexOverride = 0;
				return;
			}
			TooltipsVisible = !active;
			ToggleTooltips();
		}

		/// <summary>
		/// Flips visibility, announces it through OnTooltipsToggle, shows or hides the control
		/// hints and swaps input maps, then builds or releases tooltips for every valid component.
		/// Sorting before showing fixes the order ShowTooltip sees components in, which decides
		/// which of two components with the same title gets the tooltip.
		/// </summary>
		private void ToggleTooltips()
		{
			if (MonoSingleton<TooltipManager>.Instance == null)
			{
				return;
			}
			TooltipsVisible = !TooltipsVisible;
			Events.UI.Other.OnTooltipsToggle.Invoke(TooltipsVisible);
			TooltipsControls.gameObject.SetActive(TooltipsVisible);
			OverrideControls(TooltipsVisible);
			tooltipIndexOverride = 0;
			if (TooltipsVisible)
			{
				tooltips.Sort();
			}
			foreach (var item in tooltips)
			{
				if (item.IsValid)
				{
					ShowTooltip(item, TooltipsVisible);
				}
			}
			if (TooltipsVisible)
			{
				RefreshTooltipPositions(isMouse: false);
			}
		}

		/// <summary>
		/// Must run with true before false: with the default false flags, restoring would disable
		/// all three maps.
		/// </summary>
		private void OverrideControls(bool overrideControls)
		{
			if (overrideControls)
			{
				isCursorInput = PlayerAgent.Input.Cursor.enabled;
				isCameraInput = PlayerAgent.Input.Camera.enabled;
				isGeneralInput = PlayerAgent.Input.General.enabled;
				PlayerAgent.Input.Cursor.Disable();
				PlayerAgent.Input.Camera.Disable();
				PlayerAgent.Input.General.Disable();
			}
			else
			{
				if (isCursorInput)
				{
					PlayerAgent.Input.Cursor.Enable();
				}
				else
				{
					PlayerAgent.Input.Cursor.Disable();
				}
				if (isCameraInput)
				{
					PlayerAgent.Input.Camera.Enable();
				}
				else
				{
					PlayerAgent.Input.Camera.Disable();
				}
				if (isGeneralInput)
				{
					PlayerAgent.Input.General.Enable();
				}
				else
				{
					PlayerAgent.Input.General.Disable();
				}
			}
		}

		/// <summary>
		/// Falls back to the screen centre when no mouse is present; the halving is integer, so a
		/// 1921-pixel-wide screen gives x = 960.
		/// </summary>
		private static Vector2 MousePos
		{
			get
			{
				if (UnityEngine.InputSystem.Mouse.current != null)
				{
					return UnityEngine.InputSystem.Mouse.current.position.ReadValue();
				}
				return new Vector2(Screen.width / 2, Screen.height / 2);
			}
		}

		/// <summary>
		/// When showing, skips components that are inactive, have zero scale, share a title with a
		/// visible tooltip, or lie outside the camera viewport. The anchor is the centre of a
		/// RectTransform's world rect or the camera's screen point for a world transform, and
		/// Vector3.zero if neither applies. Passing isVisible false releases every visible tooltip,
		/// not just this component's.
		/// </summary>
		public void ShowTooltip(TooltipComponent tooltipComponent, bool isVisible, bool isMouse = false, bool isLongHover = false)
		{
			if (isVisible)
			{
				var value = Vector3.zero;
				if (!tooltipComponent.transform.gameObject.activeInHierarchy || tooltipComponent.transform.lossyScale == Vector3.zero)
                {
					return;
				}
				if (visibleTooltips.Any((t) => t.Key.TooltipTitle == tooltipComponent.TooltipTitle))
                {
					return;
				}
				if (tooltipComponent.transform is RectTransform { } rectTransform)
				{
					var worldRect = rectTransform.GetWorldRect();
					value = new Vector3(worldRect.center.x, worldRect.center.y);
				}
				else if (RTSCamera.GameCamera != null)
				{
					var position = tooltipComponent.transform.position;
					var v = RTSCamera.GameCamera.WorldToViewportPoint(position);
					// Viewport coordinates outside 0..1 mean the point is off screen, so no
					// tooltip is made.
					if (v == Vector3.zero || v.x < 0f || v.y < 0f || v.x > 1f || v.y > 1f)
					{
						return;
					}
					value = RTSCamera.GameCamera.WorldToScreenPoint(position);
				}
                var tooltip = ObjectPool.GetFromPool(tooltipPrefabName).GetComponent<Tooltip>();
                tooltip.transform.SetParent(tooltipParent);
				// Root image and connector are lifted out under tooltipParent at sibling index 0
				// so they render behind the other children; RemoveTooltip puts them back before
				// pooling.
				tooltip.RootImage.transform.SetParent(tooltipParent);
				tooltip.RootImage.transform.SetSiblingIndex(0);
				tooltip.Connector.transform.SetParent(tooltipParent);
				tooltip.Connector.transform.SetSiblingIndex(0);
				tooltip.transform.position = value;
				// Keyboard and gamepad tooltips start at zero scale until RefreshTooltipPositions
				// picks the one to show; mouse tooltips appear at once.
				if (!isMouse)
				{
					tooltip.transform.localScale = Vector3.zero;
				}
				if ((bool)tooltip)
				{
					tooltip.SetTooltip(tooltipComponent, isMouse, isLongHover);
				}
				visibleTooltips.Add(new KeyValuePair<TooltipComponent, Tooltip>(tooltipComponent, tooltip));
				// Keeps the list ordered by the Tooltip values' default ordering, which is the
				// order gamepad indexes refer to.
				visibleTooltips = visibleTooltips.OrderBy((t) => t.Value).ToList();
			}
			else
			{
				for (var i = visibleTooltips.Count - 1; i >= 0; i--)
				{
					RemoveTooltip(visibleTooltips[i]);
					visibleTooltips.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Reattaches the detached connector and root image to the tooltip so they go back to the
		/// pool with it.
		/// </summary>
		private static void RemoveTooltip(KeyValuePair<TooltipComponent, Tooltip> tooltip)
		{
			tooltip.Value.Connector.transform.SetParent(tooltip.Value.transform);
			tooltip.Value.RootImage.transform.SetParent(tooltip.Value.transform);
			ObjectPool.ReturnToPool(tooltip.Value);
		}

		/// <summary>
		/// Snaps every visible tooltip, its root image and its connector to its anchor and hides it
		/// with zero scale, then reveals one: the one nearest the mouse when isMouse is true,
		/// otherwise the one at tooltipIndexOverride. The chosen tooltip is moved clear of its
		/// component's rect and then shifted back inside the screen.
		/// </summary>
		public void RefreshTooltipPositions(bool isMouse)
        {
			if (visibleTooltips.Count == 0)
			{
				return;
			}
			var tooltipPair = visibleTooltips[0];
			foreach (var (key, tooltip) in visibleTooltips)
			{
				tooltip.transform.localScale = Vector3.zero;
				var position = ((key.transform is RectTransform) ? key.transform.position : RTSCamera.GameCamera.WorldToScreenPoint(key.transform.position));
				tooltip.transform.position = position;
				tooltip.RootImage.transform.position = position;
				tooltip.Connector.transform.position = position;
			}
			if (isMouse)
			{
				// The distance to the current best is recomputed each pass, so each item is
				// compared with the nearest found so far; world-space items outside the viewport
				// are skipped.
				foreach (var item in visibleTooltips)
				{
					var itemScreenPosition = Vector3.zero;
					var bestPosition = ((tooltipPair.Key.transform is RectTransform) ? tooltipPair.Key.transform.position : RTSCamera.GameCamera.WorldToScreenPoint(tooltipPair.Key.transform.position));
					var bestDistance = Vector2.Distance(MousePos, bestPosition);
					if (item.Key.transform is RectTransform { } rectTransform)
					{
						var worldRect = rectTransform.GetWorldRect();
						itemScreenPosition = new Vector3(worldRect.center.x, worldRect.center.y);
					}
					else if (RTSCamera.GameCamera != null)
					{
						var itemWorldPosition = item.Key.transform.position;
						var v = RTSCamera.GameCamera.WorldToViewportPoint(itemWorldPosition);
						if (v == Vector3.zero || v.x < 0f || v.y < 0f || v.x > 1f || v.y > 1f)
						{
							continue;
						}
						itemScreenPosition = RTSCamera.GameCamera.WorldToScreenPoint(itemWorldPosition);
					}
					if (Vector2.Distance(MousePos, itemScreenPosition) < bestDistance)
					{
						tooltipPair = item;
					}
				}
				if (tooltipPair.Value == null)
				{
					return;
				}
			}
			else
			{
				tooltipPair = visibleTooltips[tooltipIndexOverride];
			}
            tooltipPair.Value.transform.localScale = Vector3.one;
			var tooltipRectTransform = tooltipPair.Value.RectTransform;
			FixOverlaps(tooltipPair.Key.transform.position, tooltipRectTransform, tooltipPair.Key.Rect);
			var tooltipWorldRect = tooltipPair.Value.RectTransform.GetWorldRect();
			// All four checks use the rect measured once before any shift. Example: xMin = -30
			// moves it 30 right; xMax = 1950 on a 1920-wide screen moves it 30 left.
			if (tooltipWorldRect.xMin <= 0f)
			{
				tooltipRectTransform.localPosition += Vector3.left * tooltipWorldRect.xMin;
			}
			if (tooltipWorldRect.xMax >= Screen.width)
			{
				tooltipRectTransform.localPosition += Vector3.left * (tooltipWorldRect.xMax - Screen.width);
			}
			if (tooltipWorldRect.yMin <= 0f)
			{
				tooltipRectTransform.localPosition += Vector3.down * tooltipWorldRect.yMin;
			}
			if (tooltipWorldRect.yMax >= Screen.height)
			{
				tooltipRectTransform.localPosition += Vector3.down * (tooltipWorldRect.yMax - Screen.height);
			}
		}

		/// <summary>
		/// Nudges the tooltip one unit per step while it overlaps otherRect: vertically toward the
		/// screen centre, judged from the anchor position, or horizontally toward it when the
		/// anchor is exactly at centre height. The anchor is read once, so the direction stays
		/// fixed for the whole loop.
		/// </summary>
		private static void FixOverlaps(Vector3 position, RectTransform rectTransform, Rect otherRect)
		{
			var screenCenter = new Vector3((float)Screen.width * 0.5f, (float)Screen.height * 0.5f);
			var positionX = position.x;
			var positionY = position.y;
			var iterations = 0;
			while (rectTransform.GetWorldRect().Overlaps(otherRect) && iterations < MaxIterationCount)
			{
				if (positionY < screenCenter.y)
				{
					rectTransform.localPosition += Vector3.up;
				}
				else if (positionY > screenCenter.y)
				{
					rectTransform.localPosition += Vector3.down;
				}
				else if (positionX > screenCenter.x)
				{
					rectTransform.localPosition += Vector3.left;
				}
				else
				{
					rectTransform.localPosition += Vector3.right;
				}
				iterations++;
			}
		}

		/// <summary>
		/// Both navigation handlers ignore phases other than performed, and an empty list, which
		/// also keeps the modulo in OnNavigate from dividing by zero.
		/// </summary>
		public void OnTooltipNavigateGamepad(InputAction.CallbackContext context)
		{
			if (!context.performed || visibleTooltips.Count == 0)
			{
				return;
			}
			OnNavigate(context.ReadValue<Vector2>());
		}

		public void OnTooltipNavigateGamepadStick(InputAction.CallbackContext context)
		{
			if (!context.performed || visibleTooltips.Count == 0)
			{
				return;
			}
			OnNavigate(context.ReadValue<Vector2>());
		}

		/// <summary>
		/// Forwards the input to the building HUD when that view is current, then hides tooltips.
		/// </summary>
		public void OnOtherInput2(InputAction.CallbackContext context)
		{
			if (HUDView.Current is HUDBuildingCommonView hUDBuildingCommonView)
			{
				hUDBuildingCommonView.OnOtherInput2(context);
				ToggleTooltips(active: false);
			}
		}

		/// <summary>
		/// A positive x+y steps forward and anything else steps back, wrapping around. Example:
		/// with 3 tooltips at index 0, a step back gives (0 - 1 + 3) % 3 = 2.
		/// </summary>
		private void OnNavigate(Vector2 value)
		{
			if (!Mathf.Approximately(value.sqrMagnitude, 0f))
			{
				tooltipIndexOverride = ((((value.x + value.y > 0f) ? (tooltipIndexOverride + 1) : (tooltipIndexOverride - 1)) + visibleTooltips.Count) % visibleTooltips.Count);
				RefreshTooltipPositions(isMouse: false);
			}
		}

		/// <summary>
		/// Ignored when not performed, while the in-game menu HUD is current, or while a radial
		/// menu is shown.
		/// </summary>
		public void OnToggleTooltips(InputAction.CallbackContext context)
		{
			if (!context.performed || HUDView.Current is HUDIGM || HUDRadialView.IsShown)
			{
				return;
			}
			ToggleTooltips();
		}

		/// <summary>
		/// Hides on any callback phase, since the context is not checked.
		/// </summary>
		public void OnCloseTooltips(InputAction.CallbackContext context)
		{
			ToggleTooltips(active: false);
		}
	}
}
