/*
 * Scroll list controller for HUD menus. It keeps an ordered list of HUDScrollElement items, tracks
 * the selected one by index, and builds explicit Unity UI navigation between the items and four
 * outside selectables. Initialize, or any read of ScrollRect or ScrollContents, must run before
 * Activate, which resets the scroll and selects the first item. Navigation rebuilds are queued and
 * applied in Update, which also eases toward the selection while a gamepad is in use and otherwise
 * decays mouse-wheel momentum. Items come from children when fetched automatically, otherwise from
 * AddElement, and leave through RemoveElement, ClearContents or the delete input.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine;
using Base;

namespace FieldHospital
{
	[RequireComponent(typeof(ScrollRect))]
	public class HUDScrollView : HUDControllableElement
	{
		[SerializeField]
		private bool containsSelectable;

		[SerializeField]
		[InputMapping("UI", new InputActionType[] { InputActionType.Value })]
		private string scrollInput;

		[SerializeField]
		[InputMapping("UI", new InputActionType[] { InputActionType.Button })]
		private string[] buttonInputs;

		[SerializeField]
		private Selectable selectionUp;

		[SerializeField]
		private Selectable selectionDown;

		[SerializeField]
		private Selectable selectionLeft;

		[SerializeField]
		private Selectable selectionRight;

		[SerializeField]
		private bool removeElementOnOtherInput;

		[SerializeField]
		private bool dontChangeNeighborNavigation;

		[SerializeField]
		private bool fetchElementsAutomatically;

		[SerializeField]
		private bool dontClearOnDeactivate;

		private bool wasInitialized;

		private ScrollRect _scroll;

		private LayoutGroup _layoutGroup;

		private bool _navigationRefreshQueued;

		/// <summary>
		/// -1 means nothing is selected; any other value indexes _elements.
		/// </summary>
		private int _currentElement;

		[SerializeField]
		private List<HUDScrollElement> _elements;

		/// <summary>
		/// Base speed in UI units per second, scaled by the ScrollRect's sensitivity and
		/// deceleration rate.
		/// </summary>
		private float scrollSpeed => 1000f;

		private Vector2 currentScrollSpeed;

		/// <summary>
		/// Gamepad scroll target, set by ScrollTo(RectTransform) and approached each frame in
		/// Update.
		/// </summary>
		private float scrollTargetPos;

		/// <summary>
		/// Set by a non-mouse Select; the next Update moves the selection to the first element.
		/// </summary>
		private bool _selectedScrollview;

		/// <summary>
		/// Working copies of the serialized neighbors, so ModifyNeighbors never changes the
		/// inspector values.
		/// </summary>
		private Selectable SelectionUp;

		private Selectable SelectionDown;

		private Selectable SelectionLeft;

		private Selectable SelectionRight;

		/// <summary>
		/// Unscaled seconds since the last delete; OnInput deletes only after it exceeds 1, which
		/// limits deletes to one per second.
		/// </summary>
		private float lastInputTime;

		/// <summary>
		/// Initializes lazily, so callers may use this before Initialize.
		/// </summary>
		public ScrollRect ScrollRect
		{
			get
			{
				InitializeData();
				return _scroll;
			}
		}

		public RectTransform ScrollContents
		{
			get
			{
				InitializeData();
				return _scroll.content.transform as RectTransform;
			}
		}

		public int ElementsCount => _elements.Count;

		public int SelectionID => _currentElement;

		public bool ContainsSelectable => containsSelectable;

		public HUDScrollElement Current
		{
			get
			{
				if (_currentElement < 0 || _currentElement >= _elements.Count)
				{
					return null;
				}
				return _elements[_currentElement];
			}
		}

		public IEnumerable<HUDScrollElement> Elements => _elements;

		/// <summary>
		/// Requires at least one element.
		/// </summary>
		public HUDScrollElement First => _elements[0];

		/// <summary>
		/// Runs only once. Later calls return at once, so the list is created and auto-fetched
		/// children are initialized with this view only the first time.
		/// </summary>
		private void InitializeData()
		{
			if (wasInitialized)
			{
				return;
			}
			wasInitialized = true;
			_layoutGroup = GetComponentInChildren<LayoutGroup>();
			_elements = new List<HUDScrollElement>();
			if (fetchElementsAutomatically)
			{
				_elements.AddRange(GetComponentsInChildren<HUDScrollElement>());
				foreach (HUDScrollElement element in _elements)
				{
					element.Initialize(this);
				}
			}
			_scroll = GetComponent<ScrollRect>();
			SelectionUp = selectionUp;
			SelectionDown = selectionDown;
			SelectionLeft = selectionLeft;
			SelectionRight = selectionRight;
		}

		public override void Initialize()
		{
			base.Initialize();
			InitializeData();
		}

		public override void Activate()
		{
			_scroll.normalizedPosition = Vector2.one;
			// Starting at -1 makes ForceSelectedElement skip clearing a stale selection.
			_currentElement = -1;
			ScrollTo(0f, lerp: false);
			ForceSelectedElement(0);
			// Only OtherInput1 is registered here; Refresh registers the scroll and button inputs.
			ParentView.RegisterInput(this, "OtherInput1");
		}

		/// <summary>
		/// Out-of-range ids, including any id on an empty list, do nothing. An existing index is
		/// cleared first, without deselecting its element.
		/// </summary>
		public void ForceSelectedElement(int id)
		{
			if (id >= 0 && id < _elements.Count)
			{
				if (_currentElement >= 0)
				{
					SelectElement(-1);
				}
				_elements[id].Controllable.ForceSelect();
			}
		}

		private void Update()
		{
			// Unscaled time keeps the delete cooldown and scrolling independent of Time.timeScale.
			lastInputTime += Time.unscaledDeltaTime;
			// However many RefreshNavigation calls came in, navigation is rebuilt at most once per
			// frame.
			if (_navigationRefreshQueued)
			{
				_navigationRefreshQueued = false;
				RefreshNavigation_Inner();
			}
			if (_selectedScrollview)
			{
				_selectedScrollview = false;
				ForceSelectedElement(0);
			}
			if (PlayerAgentBase.GamepadInUse)
			{
				ScrollTo(scrollTargetPos);
			}
			else if (!Mathf.Approximately(currentScrollSpeed.sqrMagnitude, 0f))
			{
				RectTransform content = _scroll.content;
				Vector3 anchoredPosition = content.anchoredPosition;
				// At 60 fps with sensitivity 1, the content moves at most 1000/60, about 16.7
				// units, this frame.
				content.anchoredPosition = Vector3.MoveTowards(anchoredPosition, anchoredPosition + (Vector3)currentScrollSpeed, scrollSpeed * _scroll.scrollSensitivity * Time.unscaledDeltaTime);
				// Lerp clamps its factor to 1, so momentum stops in a single frame once
				// scrollSpeed * decelerationRate * dt reaches 1; for example 0.135 at 60 fps gives
				// 2.25.
				currentScrollSpeed = Vector3.Lerp(currentScrollSpeed, Vector3.zero, scrollSpeed * _scroll.decelerationRate * Time.unscaledDeltaTime);
			}
		}

		public override void Deactivate()
		{
			ParentView.RemoveInput(this, scrollInput);
			for (int i = 0; i < buttonInputs.Length; i++)
			{
				ParentView.RemoveInput(this, buttonInputs[i]);
			}
			// Lists marked to keep their contents survive reactivation; ClearContents also skips
			// auto-fetched and auto-element lists.
			if (!dontClearOnDeactivate)
			{
				ClearContents();
			}
			ParentView.RemoveInput(this, "OtherInput1");
		}

		/// <summary>
		/// Only records the index and scrolls; it never selects or deselects an element's control.
		/// </summary>
		protected virtual void SelectElement(int index)
		{
			if (_currentElement != index)
			{
				_currentElement = index;
				ScrollToSelectionIfNeeded();
			}
		}

		public void OnOutsideSelection(HUDScrollElement element)
		{
			int elementIndex = -1;
			for (int i = 0; i < _elements.Count; i++)
			{
				if (_elements[i] == element)
				{
					elementIndex = i;
					break;
				}
			}
			// Elements not in the list and the current element are ignored.
			if (elementIndex >= 0 && elementIndex != _currentElement)
			{
				SelectElement(elementIndex);
				_currentElement = elementIndex;
				ScrollToSelectionIfNeeded();
			}
		}

		/// <summary>
		/// Moves along x for a horizontal layout and along y otherwise. With lerp it closes 5*dt of
		/// the gap, about 8% per frame at 60 fps.
		/// </summary>
		private void ScrollTo(float pos, bool lerp = true)
		{
			RectTransform content = _scroll.content;
			float x = content.anchoredPosition.x;
			float y = content.anchoredPosition.y;
			if (_layoutGroup is HorizontalLayoutGroup)
			{
				x = (lerp ? Mathf.Lerp(x, pos, 5f * Time.unscaledDeltaTime) : pos);
			}
			else
			{
				y = (lerp ? Mathf.Lerp(y, pos, 5f * Time.unscaledDeltaTime) : pos);
			}
			content.anchoredPosition = new Vector2(x, y);
		}

		public void ScrollTo(RectTransform position)
		{
			float pos;
			// When HUDViewBase.ScrollTo reports no position, the previous target is kept.
			if (HUDViewBase.ScrollTo(position, _scroll, _layoutGroup, out pos))
			{
				scrollTargetPos = pos;
			}
		}

		private void ScrollToSelectionIfNeeded()
		{
			// Runs only while a gamepad is in use.
			if (!(Current == null) && PlayerAgentBase.GamepadInUse)
			{
				ScrollTo(Current.transform as RectTransform);
			}
		}

		/// <summary>
		/// Reparents and resets the transform only when the element is not already under the
		/// content. With dontChangeSiblingID the list index follows the sibling index: sibling 2 in
		/// a five-item list is inserted at index 2. Otherwise the element goes last in both the
		/// hierarchy and the list. Navigation is not rebuilt here.
		/// </summary>
		public void AddElement(HUDScrollElement element, bool dontChangeSiblingID = false)
		{
			if (element.transform.parent != ScrollContents)
			{
				element.transform.SetParent(ScrollContents);
				element.transform.LocalReset();
			}
			else if (!dontChangeSiblingID)
			{
				element.transform.SetAsLastSibling();
			}
			if (!element.gameObject.activeSelf)
			{
				element.gameObject.SetActive(value: true);
			}
			element.Initialize(this);
			if (dontChangeSiblingID)
			{
				int siblingIndex = element.transform.GetSiblingIndex();
				if (_elements.Count > siblingIndex)
				{
					_elements.Insert(siblingIndex, element);
				}
				else
				{
					_elements.Add(element);
				}
			}
			else
			{
				_elements.Add(element);
			}
		}

		public void RemoveElement(HUDScrollElement element, bool returnToPool = true, bool destroy = false)
		{
			if (!_elements.Contains(element))
			{
				return;
			}
			// Removing the selected element at index 3 selects index 2, while index 0 stays 0.
			// Removing an element before the selection shifts the index down by one, so it still
			// names the same element.
			if (_currentElement > -1 && _elements[_currentElement] == element)
			{
				int previousIndex = _currentElement - 1;
				if (previousIndex < 0)
				{
					previousIndex = 0;
				}
				_currentElement = -1;
				SelectElement(previousIndex);
			}
			else if (_currentElement > -1 && _elements.IndexOf(element) < _currentElement)
			{
				_currentElement--;
			}
			element.Deselect();
			// Clears the outgoing control's links so it no longer points into this list.
			SetNavigationOf(element.Selectable, null, null, null, null);
			_elements.Remove(element);
			// Destroy takes priority over returnToPool; with neither set, the object is only
			// hidden.
			if (destroy)
			{
				Object.Destroy(element.gameObject);
			}
			else if (returnToPool)
			{
				ObjectPool.ReturnToPool(element.Poolable);
			}
			else
			{
				element.gameObject.SetActive(value: false);
			}
			// Force-selects the new current element's control so focus stays in the list.
			if ((bool)Current)
			{
				Current.Controllable.ForceSelect();
			}
			RefreshNavigation();
		}

		public void ClearContents(bool returnToPool = true)
		{
			// Lists filled by fetching children, or holding HUDScrollAutoElement items, are never
			// cleared here.
			if (_elements.Count > 0 && _elements[0] is HUDScrollAutoElement || fetchElementsAutomatically)
			{
				return;
			}
			// Outside neighbors are unlinked first. Every element is then deselected and stripped
			// of its navigation before being pooled or hidden.
			ResetNavigationToElements();
			for (int i = 0; i < _elements.Count; i++)
			{
				_elements[i].Deselect();
				SetNavigationOf(_elements[i].Selectable, null, null, null, null);
			}
			_currentElement = -1;
			if (returnToPool)
			{
				for (int j = 0; j < _elements.Count; j++)
				{
					ObjectPool.ReturnToPool(_elements[j].Poolable);
				}
			}
			else
			{
				for (int k = 0; k < _elements.Count; k++)
				{
					_elements[k].gameObject.SetActive(value: false);
				}
			}
			_elements.Clear();
		}

		public override void OnAction(InputAction.CallbackContext context)
		{
		}

		public override void OnInput(string id, InputAction.CallbackContext context)
		{
			// Deletes only when OtherInput1 is released, deleting is enabled, more than a second
			// has passed since the last delete, and the current element is deleteable.
			if (context.canceled && id == "OtherInput1" && removeElementOnOtherInput && !(lastInputTime <= 1f))
			{
				if (Current == null)
				{
					return;
				}

				if (!Current.Deleteable)
				{
					return;
				}

				int count = _elements.Count;
				_elements[_currentElement].OnRemoved();
				// OnRemoved may remove the element itself; the count check stops a second element
				// from being removed in that case.
				if (count == _elements.Count)
				{
					RemoveElement(_elements[_currentElement], returnToPool: true, destroy: false);
				}
				lastInputTime = 0f;
			}
		}

		public void OnScroll(Vector2 delta)
		{
			if (!Mathf.Approximately(delta.sqrMagnitude, 0f))
			{
				// The wheel delta is inverted and scaled: delta (0, 1) with sensitivity 1 gives
				// speed (0, -1000).
				Vector2 newScrollSpeed = -delta * scrollSpeed * _scroll.scrollSensitivity;
				// While already moving with negative y, a weaker push in the same direction keeps
				// the stronger momentum; any other input replaces it.
				if (!(currentScrollSpeed.y < 0f && newScrollSpeed.y < 0f && newScrollSpeed.sqrMagnitude < currentScrollSpeed.sqrMagnitude))
				{
					currentScrollSpeed = newScrollSpeed;
				}
			}
		}

		public override void Select(bool withMouse)
		{
			// Only non-mouse selection leads to the first element being selected on the next
			// Update.
			_selectedScrollview = !withMouse;
		}

		public override void Deselect()
		{
			if (_currentElement >= 0 && _currentElement < _elements.Count)
			{
				_elements[_currentElement].Deselect();
			}
			_currentElement = -1;
		}

		public void AfterElementSelected()
		{
			// Turning the layout group off and on marks its layout for rebuild, so size changes
			// from selection take effect.
			_layoutGroup.enabled = false;
			_layoutGroup.enabled = true;
		}

		public void AfterElementDeselected()
		{
			_layoutGroup.enabled = false;
			_layoutGroup.enabled = true;
		}

		public override void Refresh()
		{
			RefreshInput(scrollInput);
			for (int i = 0; i < buttonInputs.Length; i++)
			{
				RefreshInput(buttonInputs[i]);
			}
		}

		private void RefreshInput(string input)
		{
			// Removing before registering keeps a single registration per input.
			ParentView.RemoveInput(this, input);
			ParentView.RegisterInput(this, input);
		}

		public void RefreshNavigation()
		{
			// An empty list queues nothing, so outside neighbors keep their last links.
			if (_elements.Count != 0)
			{
				_navigationRefreshQueued = true;
			}
		}

		/// <summary>
		/// Grid and horizontal groups have their own rules; any other layout, including none, is
		/// treated as vertical.
		/// </summary>
		private void RefreshNavigation_Inner()
		{
			if (_layoutGroup is GridLayoutGroup)
			{
				RefreshNavigation_Grid();
			}
			else if (_layoutGroup is HorizontalLayoutGroup)
			{
				RefreshNavigation_Horizontal();
			}
			else
			{
				RefreshNavigation_Vertical();
			}
		}

		/// <summary>
		/// Elements link left and right in list order, with the ends linking to the outside
		/// neighbors, and all share the outside up and down. The outside up and down neighbors link
		/// back to the middle element (index 2 of 5, or 2 of 4), and left and right link back to
		/// the ends.
		/// </summary>
		private void RefreshNavigation_Horizontal()
		{
			if (_elements.Count <= 0)
			{
				return;
			}
			for (int i = 0; i < _elements.Count; i++)
			{
				Selectable left = ((i != 0) ? _elements[i - 1].Selectable : SelectionLeft);
				Selectable right = ((i != _elements.Count - 1) ? _elements[i + 1].Selectable : SelectionRight);
				SetNavigationOf(_elements[i].Selectable, SelectionUp, SelectionDown, left, right);
			}
			if (!dontChangeNeighborNavigation)
			{
				TrySetNavigationOfDownElement(_elements[_elements.Count / 2].Selectable);
				TrySetNavigationOfUpElement(_elements[_elements.Count / 2].Selectable);
				TrySetNavigationOfLeftElement(_elements[0].Selectable);
				TrySetNavigationOfRightElement(_elements[_elements.Count - 1].Selectable);
			}
		}

		/// <summary>
		/// Same as the horizontal rule with the axes swapped: list order runs up and down, and left
		/// and right link back to the middle element.
		/// </summary>
		private void RefreshNavigation_Vertical()
		{
			if (_elements.Count <= 0)
			{
				return;
			}
			for (int i = 0; i < _elements.Count; i++)
			{
				Selectable up = ((i != 0) ? _elements[i - 1].Selectable : SelectionUp);
				Selectable down = ((i != _elements.Count - 1) ? _elements[i + 1].Selectable : SelectionDown);
				SetNavigationOf(_elements[i].Selectable, up, down, SelectionLeft, SelectionRight);
			}
			if (!dontChangeNeighborNavigation)
			{
				TrySetNavigationOfLeftElement(_elements[_elements.Count / 2].Selectable);
				TrySetNavigationOfRightElement(_elements[_elements.Count / 2].Selectable);
				TrySetNavigationOfUpElement(_elements[0].Selectable);
				TrySetNavigationOfDownElement(_elements[_elements.Count - 1].Selectable);
			}
		}

		/// <summary>
		/// Neighbors are found spatially by testing a point one cell plus spacing away, in world
		/// units, against each element's rect. A cell 100 wide with spacing 10 at scale 1 steps 110
		/// units. A missing neighbor falls back to the outside selectable. For each outside
		/// selectable, the element it links back to is picked by comparing transforms with
		/// IsCloserToThan.
		/// </summary>
		private void RefreshNavigation_Grid()
		{
			GridLayoutGroup gridLayoutGroup = _layoutGroup as GridLayoutGroup;
			Vector2 horizontalStep = Vector2.right * (gridLayoutGroup.spacing.x + gridLayoutGroup.cellSize.x) * gridLayoutGroup.transform.lossyScale.x;
			Vector2 verticalStep = Vector2.up * (gridLayoutGroup.spacing.y + gridLayoutGroup.cellSize.y) * gridLayoutGroup.transform.lossyScale.y;
			Selectable leftEdgeElement = null;
			Selectable rightEdgeElement = null;
			Selectable topEdgeElement = null;
			Selectable bottomEdgeElement = null;
			for (int i = 0; i < _elements.Count; i++)
			{
				Vector2 center = (_elements[i].transform as RectTransform).GetWorldRect().center;
				Selectable leftNeighbor = FindSelectableWithPoint(center - horizontalStep);
				Selectable rightNeighbor = FindSelectableWithPoint(center + horizontalStep);
				Selectable upNeighbor = FindSelectableWithPoint(center + verticalStep);
				Selectable downNeighbor = FindSelectableWithPoint(center - verticalStep);
				if (!leftNeighbor)
				{
					leftNeighbor = SelectionLeft;
					if ((bool)leftNeighbor && (leftEdgeElement == null || !leftEdgeElement.transform.IsCloserToThan(leftNeighbor.transform, _elements[i].transform)))
					{
						leftEdgeElement = _elements[i].Selectable;
					}
				}
				if (!rightNeighbor)
				{
					rightNeighbor = SelectionRight;
					if ((bool)rightNeighbor && (rightEdgeElement == null || !rightEdgeElement.transform.IsCloserToThan(rightNeighbor.transform, _elements[i].transform)))
					{
						rightEdgeElement = _elements[i].Selectable;
					}
				}
				if (!upNeighbor)
				{
					upNeighbor = SelectionUp;
					if ((bool)upNeighbor && (topEdgeElement == null || !topEdgeElement.transform.IsCloserToThan(upNeighbor.transform, _elements[i].transform)))
					{
						topEdgeElement = _elements[i].Selectable;
					}
				}
				if (!downNeighbor)
				{
					downNeighbor = SelectionDown;
					if ((bool)downNeighbor && (bottomEdgeElement == null || !bottomEdgeElement.transform.IsCloserToThan(downNeighbor.transform, _elements[i].transform)))
					{
						bottomEdgeElement = _elements[i].Selectable;
					}
				}
				SetNavigationOf(_elements[i].Selectable, upNeighbor, downNeighbor, leftNeighbor, rightNeighbor);
			}
			if (!dontChangeNeighborNavigation)
			{
				TrySetNavigationOfDownElement(bottomEdgeElement);
				TrySetNavigationOfLeftElement(leftEdgeElement);
				TrySetNavigationOfRightElement(rightEdgeElement);
				TrySetNavigationOfUpElement(topEdgeElement);
			}
		}

		/// <summary>
		/// Unlinks the outside neighbors from the list before its elements are removed.
		/// </summary>
		private void ResetNavigationToElements()
		{
			if (!dontChangeNeighborNavigation)
			{
				TrySetNavigationOfDownElement(null);
				TrySetNavigationOfLeftElement(null);
				TrySetNavigationOfRightElement(null);
				TrySetNavigationOfUpElement(null);
			}
		}

		/// <summary>
		/// With ignoreNulls, a null argument leaves that side unchanged; pass false to clear sides.
		/// Links change only when navigation is next rebuilt.
		/// </summary>
		public void ModifyNeighbors(Selectable toLeft, Selectable toRight, Selectable toUp, Selectable toDown, bool ignoreNulls = true)
		{
			if (toLeft != null || !ignoreNulls)
			{
				SelectionLeft = toLeft;
			}
			if (toRight != null || !ignoreNulls)
			{
				SelectionRight = toRight;
			}
			if (toUp != null || !ignoreNulls)
			{
				SelectionUp = toUp;
			}
			if (toDown != null || !ignoreNulls)
			{
				SelectionDown = toDown;
			}
		}

		/// <summary>
		/// Returns the first element whose world rect contains the point, or null, so overlapping
		/// rects resolve to the lower index.
		/// </summary>
		private Selectable FindSelectableWithPoint(Vector2 point)
		{
			for (int i = 0; i < _elements.Count; i++)
			{
				if ((_elements[i].transform as RectTransform).GetWorldRect().Contains(point))
				{
					return _elements[i].Selectable;
				}
			}
			return null;
		}

		/// <summary>
		/// Sets only the outside neighbor's link toward the list; a null target clears it.
		/// </summary>
		private void TrySetNavigationOfUpElement(Selectable target)
		{
			if ((bool)SelectionUp)
			{
				Navigation navigation = SelectionUp.navigation;
				navigation.selectOnDown = target;
				SelectionUp.navigation = navigation;
			}
		}

		private void TrySetNavigationOfDownElement(Selectable target)
		{
			if ((bool)SelectionDown)
			{
				Navigation navigation = SelectionDown.navigation;
				navigation.selectOnUp = target;
				SelectionDown.navigation = navigation;
			}
		}

		private void TrySetNavigationOfLeftElement(Selectable target)
		{
			if ((bool)SelectionLeft)
			{
				Navigation navigation = SelectionLeft.navigation;
				navigation.selectOnRight = target;
				SelectionLeft.navigation = navigation;
			}
		}

		private void TrySetNavigationOfRightElement(Selectable target)
		{
			if ((bool)SelectionRight)
			{
				Navigation navigation = SelectionRight.navigation;
				navigation.selectOnLeft = target;
				SelectionRight.navigation = navigation;
			}
		}

		/// <summary>
		/// Overwrites all four explicit links, with null clearing a link. Navigation is a struct,
		/// so it is copied, edited and assigned back.
		/// </summary>
		private void SetNavigationOf(Selectable selectable, Selectable up = null, Selectable down = null, Selectable left = null, Selectable right = null)
		{
			if (!(selectable == null))
			{
				Navigation navigation = selectable.navigation;
				navigation.selectOnLeft = left;
				navigation.selectOnRight = right;
				navigation.selectOnUp = up;
				navigation.selectOnDown = down;
				selectable.navigation = navigation;
			}
		}
	}
}
