/*
 * Makes a scene object or UI element able to show a tooltip. It looks for an optional
 * ICustomTooltip, ISelectable and HUDControllableElement on itself or nearby, and derives
 * localization keys from tooltipKey. It then asks TooltipManager to show or hide the tooltip on
 * pointer, selection-hover or HUD events. It registers with the manager while enabled and triggers
 * a position refresh whenever its transform moves. Rect gives its screen-space area, and CompareTo
 * orders components by the absolute value of y, largest first.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;

using GameData = Base.GameData;
using RTSCamera = Base.RTSCamera;
using static Base.TransformExtensions;

namespace FieldHospital
{
    public class TooltipComponent : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, IPointerExitHandler, IComparable<TooltipComponent>
    {
        public Rect Rect
        {
            get
            {
                if (transform is RectTransform rt)
                {
                    return rt.GetWorldRect();
                }

                // Non-UI objects reuse the serialized dummyRect size and move it to the object's
                // screen point as seen by the game camera.
                Rect newRect = dummyRect;
                newRect.position = RTSCamera.GameCamera.WorldToScreenPoint(transform.position);
                return newRect;
            }
        }

        public bool IsValid
        {
            get
            {
                // _tooltipTitle is null until Start builds it, so calls made before Start report
                // invalid.
                if (string.IsNullOrEmpty(_tooltipTitle))
                {
                    return false;
                }

                // Objects driven only by pointer events are suppressed while a HUDView is open.
                if (AllowSimpleMouseInteraction && HUDView.Current != null)
                {
                    return false;
                }

                // With a custom provider, validity follows its title; otherwise a non-empty
                // tooltipKey is enough.
                if (_customTooltip != null)
                {
                    return !string.IsNullOrEmpty(TooltipTitle);
                }

                return !string.IsNullOrEmpty(tooltipKey);
            }
        }
        
        private bool AllowSimpleMouseInteraction => _selectable == null && _hudElement == null;

        public string TooltipTitle
        {
            get
            {
                if (_customTooltip == null)
                {
                    // A missing localization key yields an empty title.
                    return GameData.Lang.TryGetValue(_tooltipTitle, out string value) ? value : "";
                }

                return _customTooltip.GetTooltipTitle();
            }
        }

        public string TooltipDescription => _customTooltip == null ? GameData.Lang[_tooltipDescription] : _customTooltip.GetTooltipDescription();

        public int TooltipTime => _customTooltip == null ? 0 : _customTooltip.GetTooltipTime();

        [SerializeField] private string tooltipKey;
        [SerializeField] private bool longHover;
        
        [SerializeField] private Rect dummyRect;

        private global::ICustomTooltip _customTooltip;
        private HUDControllableElement _hudElement;
        private ISelectable _selectable;

        private string _tooltipDescription;
        private string _tooltipTitle;

        /// <summary>
        /// On first enable, OnEnable runs before Start while _selectable and _hudElement are still
        /// null, so its subscription does nothing. The call in Start performs the real
        /// subscription, and later re-enables go through OnEnable.
        /// </summary>
        private void Start()
        {
            _customTooltip = GetComponent<global::ICustomTooltip>();

            // tooltip might be configured directly on the selectable object
            _selectable = FindComponent<ISelectable>();

            // tooltip might be configured directly on the HUD Element
            _hudElement = FindComponent<HUDControllableElement>();

            // For a tooltipKey of "bed" the keys become "bed_title" and "bed_desc".
            _tooltipTitle = tooltipKey + "_title";
            _tooltipDescription = tooltipKey + "_desc";

            SubscribeToEvents();
        }

        private void OnEnable()
        {
            SubscribeToEvents();

            // Registration is skipped while the manager instance is null.
            TooltipManager tm = Base.MonoSingleton<TooltipManager>.Instance;
            if (tm != null)
            {
                tm.AddTooltip(this);
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();

            TooltipManager tm = Base.MonoSingleton<TooltipManager>.Instance;
            if (tm != null)
            {
                tm.RemoveTooltip(this);
            }
        }

        /// <summary>
        /// Last seen position. It starts at zero, so an object not at the origin triggers one
        /// refresh on its first Update.
        /// </summary>
        private Vector3 position;
        
        private void Update()
        {
            if (position == transform.position)
            {
                return;
            }
            
            position = transform.position;
            Base.MonoSingleton<TooltipManager>.Instance.RefreshTooltipPositions(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Pointer events are ignored when a selectable or HUD element exists, because those
            // paths toggle the tooltip through their own events.
            if (!AllowSimpleMouseInteraction)
            {
                return;
            }

            TryToggle(true);
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!AllowSimpleMouseInteraction)
            {
                return;
            }

            TryToggle(false);
        }

        private void OnSelectionHover(ISelectable selectable)
        {
            TryToggle(true);
        }

        private void OnSelectionDeHover(ISelectable selectable)
        {
            TryToggle(false);
        }
        
        private void OnHUDSelect(bool withMouse)
        {
            TryToggle(true, withMouse);
        }

        private void OnHUDDeselect()
        {
            TryToggle(false);
        }

        /// <summary>
        /// A press hides a valid tooltip regardless of which path showed it.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            TryToggle(false);
        }

        private void TryToggle(bool state, bool withMouse = true)
        {
            // Reads as !IsValid || (!withMouse && !TooltipsVisible). An invalid tooltip never
            // toggles, and a non-mouse HUD selection toggles only while the manager's
            // TooltipsVisible is set. Pointer and selection paths pass withMouse as true.
            if (!IsValid || !withMouse && !Base.MonoSingleton<TooltipManager>.Instance.TooltipsVisible)
            {
                return;
            }

            Base.MonoSingleton<TooltipManager>.Instance.ShowTooltip(this, state, withMouse, longHover);
        }

        /// <summary>
        /// The subscriptions mirror UnsubscribeFromEvents exactly; OnHUDDeselect handles both
        /// deselect and dehover.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (_selectable != null)
            {
                Events.Player.Selection.OnHover.Subscribe(_selectable, OnSelectionHover);
                Events.Player.Selection.OnDehover.Subscribe(_selectable, OnSelectionDeHover);
            }

            if (_hudElement)
            {
                _hudElement.onSelect += OnHUDSelect;
                _hudElement.onDeselect += OnHUDDeselect;
                _hudElement.onDehover += OnHUDDeselect;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (_selectable != null)
            {
                Events.Player.Selection.OnHover.Unsubscribe(_selectable, OnSelectionHover);
                Events.Player.Selection.OnDehover.Unsubscribe(_selectable, OnSelectionDeHover);
            }

            if (_hudElement)
            {
                _hudElement.onSelect -= OnHUDSelect;
                _hudElement.onDeselect -= OnHUDDeselect;
                _hudElement.onDehover -= OnHUDDeselect;
            }
        }

        /// <summary>
        /// Searches this object, then its parents, then its children, and returns the first match
        /// or the default value.
        /// </summary>
        private T FindComponent<T>()
        {
            T component = GetComponent<T>();

            if (component == null)
            {
                component = GetComponentInParent<T>();
            }

            if (component == null)
            {
                component = GetComponentInChildren<T>();
            }

            return component;
        }
        
        /// <summary>
        /// Sorts descending by the absolute value of y, so y of 5 comes before -2. This is the
        /// opposite direction to Tooltip.CompareTo, which sorts ascending by the absolute value of
        /// x.
        /// </summary>
        public int CompareTo(TooltipComponent other)
        {
            float thisPos = transform.position.y;
            float otherPos = other.transform.position.y;
            
            if (Mathf.Abs(thisPos) > Mathf.Abs(otherPos))
            {
                return -1;
            }

            if (Mathf.Abs(thisPos) < Mathf.Abs(otherPos))
            {
                return 1;
            }

            return 0;
        }
    }
}
