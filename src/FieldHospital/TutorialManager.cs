/*
 * Holds the tutorial's control over input and the HUD as a singleton that other code queries
 * through static members. Each public static entry returns quietly when no instance exists. The
 * focus and show calls first switch the tutorial on, then record which marker, marker child,
 * selectable or overlay object is in focus. IsControlAvailable, IsSelectableAvailable and
 * BlocksInputs use that record to gate player actions. Focusing a marker or showing an object
 * routes the accept input here; the first accept after a short grace period clears the focus and
 * raises OnSimpleClick. A separate bit mask of hidden HUD categories switches hudElements on and
 * off and is saved and restored through the serialization methods.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace FieldHospital {
	// Handles input and refreshes hud elements
	public class TutorialManager : MonoSingleton<TutorialManager>, PlayerInput.ISimpleAcceptDeclineActions {
		/// <summary>
		/// Each category is its own bit, so several can be combined in one mask with bitwise or.
		/// </summary>
		public enum UITogglableCategory {
			Timeline = 1 << 0,
			KHandHRBars = 1 << 1,
			MoraleBar = 1 << 2,
			Food = 1 << 3,
			RedMed = 1 << 4,
			GreenMed = 1 << 5,
			BlueMed = 1 << 6,
			Drafts = 1 << 7,
			Freight = 1 << 8,
			Alcohol = 1 << 9,
			HiringPts = 1 << 10,
			NextTrain = 1 << 11,
			Log = 1 << 12,
			OperationEmergencyIcon = 1 << 13,
			HudRadialPC = 1 << 14,
		}

		[System.Serializable]
		public class TutorialHUDElement {
			/// <summary>
			/// May hold several bits, and FocusElement matches an entry if any bit overlaps.
			/// </summary>
			public UITogglableCategory	category;
			public GameObject			element;
			/// <summary>
			/// FocusElement uses the element's first child when set, and RefreshToggledElements
			/// leaves such entries untouched.
			/// </summary>
			public bool					getChild;
		}

		#region Inspector properties
		[SerializeField] private RectTransform		overlay		= null;
		[SerializeField] private RectTransform		overlayMask	= null;
		[SerializeField] private Image				overlayImage= null;
		[SerializeField] private Transform			togglablesParent = null;
		[SerializeField] private TutorialHUDElement[]	hudElements	= null;
		#endregion

		#region Private variables
		/// <summary>
		/// A set bit hides that category, so the default 0 shows everything.
		/// </summary>
		private UITogglableCategory				_elementsToggleMask = 0;
		/// <summary>
		/// Free-form tutorial progress counters keyed by name; a missing key reads as 0.
		/// </summary>
		private Dictionary<string, int>			_tutotorialValues = new Dictionary<string, int>();
		private bool							tutorialActive		= false;
		private bool							tutorialForcingContext = false;
		private string							focusedControl		= null;
		/// <summary>
		/// 0 means the marked object itself, and n above 0 means its child at index n - 1.
		/// </summary>
		private int								focusedControlID	= 0;
		private Selection						focusedSelectable	= null;
		private string							showingObject		= null;
		private bool							tutorialArrowPointing = false;
		private bool							focusingMarker		= false;
		/// <summary>
		/// Unscaled time keeps the click grace period running while the game time scale is 0.
		/// </summary>
		private float							tutorialClickStart	= 0.0f;

		private GameObject[]					togglables			= null;
		#endregion

		#region Properties
		public static bool IsActive {
			get {
				return MonoSingleton<TutorialManager>.Instance != null
					&& MonoSingleton<TutorialManager>.Instance.tutorialActive;
			}
		}
		public static bool BlocksInputs {
			get {
				return IsActive
					&& MonoSingleton<TutorialManager>.Instance.tutorialForcingContext;
			}
		}
		/// <summary>
		/// True only while inputs are blocked and a marker, a focused marker or an overlay object
		/// is actually in focus.
		/// </summary>
		public static bool BlockDeactivation {
			get {
				return BlocksInputs &&
					(!string.IsNullOrEmpty(MonoSingleton<TutorialManager>.Instance.focusedControl)
					|| MonoSingleton<TutorialManager>.Instance.focusingMarker
					|| !string.IsNullOrEmpty(MonoSingleton<TutorialManager>.Instance.showingObject)
				);
			}
		}
		#endregion

		public override void Awake() {
			base.Awake();
			Events.Player.Tutorial.OnMarkerHUDRefresh += OnTutorialMarkerHUDRefresh;

			// Caches every child of togglablesParent and hides them, so ShowTutorialObject can
			// later pick one by name.
			togglables = new GameObject[togglablesParent.childCount];
			for (int i = 0; i < togglables.Length; i++) {
				togglables[i] = togglablesParent.GetChild(i).gameObject;
				togglables[i].SetActive(false);
			}
		}

		public override void OnDestroy() {
			base.OnDestroy();
			Events.Player.Tutorial.OnMarkerHUDRefresh -= OnTutorialMarkerHUDRefresh;
		}

		#region Public methods
		public static void Toggle(bool state) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				Debug.LogError("Trying to toggle tutorial when there's none!");
				return;
			}

			// Returning on an unchanged state means OnToggle is raised only on real transitions.
			if (MonoSingleton<TutorialManager>.Instance.tutorialActive == state) {
				return;
			}
			MonoSingleton<TutorialManager>.Instance.tutorialActive = state;

			// Turning the tutorial off clears every focus so no gating lingers afterwards.
			if (!state) {
				MonoSingleton<TutorialManager>.Instance.tutorialForcingContext = false;
				MonoSingleton<TutorialManager>.Instance.focusedSelectable	= null;
				MonoSingleton<TutorialManager>.Instance.focusedControl		= null;
				MonoSingleton<TutorialManager>.Instance.focusingMarker		= false;
				MonoSingleton<TutorialManager>.Instance.showingObject		= null;
				MonoSingleton<TutorialManager>.Instance.focusedControlID	= 0;
				MonoSingleton<TutorialManager>.Instance.tutorialArrowPointing	
																			= false;
			}
			Events.Player.Tutorial.OnToggle.Invoke(state);
		}

		public static void ForceControl(string marker, int childID = 0, bool pointArrow = true, string prompt = "", Sprite image = null, bool force = true) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}

			Toggle(true);
			MonoSingleton<TutorialManager>.Instance.tutorialForcingContext	
				= !string.IsNullOrEmpty(marker) & force;
			MonoSingleton<TutorialManager>.Instance.focusingMarker	= false;
			MonoSingleton<TutorialManager>.Instance.focusedControl	= marker;
			MonoSingleton<TutorialManager>.Instance.focusedControlID = childID;

			if (!string.IsNullOrEmpty(marker) & pointArrow) {
				MonoSingleton<TutorialManager>.Instance.tutorialArrowPointing = true;
				TutorialMarker markedObject = TutorialMarker.FindMarkedObject(marker);
				if (markedObject != null) {
					Transform target = markedObject.transform;
					// Example: childID 2 on a marker with three children points at GetChild(1);
					// with only one child, null is passed instead.
					if (childID > 0) {
						if (target.childCount < childID) {
							target = null;
						} else {
							target = target.GetChild(childID - 1);
						}
					}

					// If the marker is not registered yet, no arrow is placed here, but
					// tutorialArrowPointing stays true so OnTutorialMarkerHUDRefresh can retry
					// later.
					HUDTutorialArrow.PointAt(target, true, prompt, image);
				}
			} else {
				HUDTutorialArrow.PointAt(null, true, "", null);
				MonoSingleton<TutorialManager>.Instance.tutorialArrowPointing = false;
			}
		}

		public static void FocusMarker(string marker, string prompt, Sprite image) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}

			Toggle(true);
			MonoSingleton<TutorialManager>.Instance.tutorialForcingContext = false;
			MonoSingleton<TutorialManager>.Instance.tutorialArrowPointing = false;
			MonoSingleton<TutorialManager>.Instance.focusedControl	= marker;
			MonoSingleton<TutorialManager>.Instance.focusedControlID = 0;
			// A non-empty marker blocks other input and waits for an accept click; an empty marker
			// clears the marker focus and the arrow.
			if (!string.IsNullOrEmpty(marker)) {
				MonoSingleton<TutorialManager>.Instance.tutorialForcingContext = true;
				MonoSingleton<TutorialManager>.Instance.focusingMarker = true;
				MonoSingleton<TutorialManager>.Instance.AllowTutorialClick();
				MonoSingleton<TutorialManager>.Instance.tutorialArrowPointing = true;
				TutorialMarker markedObject = TutorialMarker.FindMarkedObject(marker);
				if (markedObject != null) {
					HUDTutorialArrow.PointAt(markedObject.transform, false, prompt, image);
				}
			} else {
				MonoSingleton<TutorialManager>.Instance.focusingMarker = false;
				HUDTutorialArrow.PointAt(null, true, "", null);
			}
		}

		public static void ShowTutorialObject(string name) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}

			Toggle(true);
			MonoSingleton<TutorialManager>.Instance.showingObject = name;
			for (int i = 0; i < MonoSingleton<TutorialManager>.Instance.togglables.Length; i++) {
				// Activates only the togglable whose GameObject name matches and hides all the
				// others, so an empty name hides them all.
				MonoSingleton<TutorialManager>.Instance.togglables[i]
					.SetActive(name == MonoSingleton<TutorialManager>.Instance.togglables[i].name);
			}
			if (!string.IsNullOrEmpty(name)) {
				MonoSingleton<TutorialManager>.Instance.AllowTutorialClick();
			}
		}

		public static void FocusSelectable(Selection selectable, bool force = true) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}

			Toggle(true);
			// Forcing needs an actual selectable, since IsSelectableAvailable compares against it.
			MonoSingleton<TutorialManager>.Instance.tutorialForcingContext = force && selectable != null;
			MonoSingleton<TutorialManager>.Instance.focusedSelectable	= selectable;
		}

		public static void SetTutorialValue(string key, int value) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}
			MonoSingleton<TutorialManager>.Instance._tutotorialValues[key] = value;
		}

		public static int GetTutorialValue(string key) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return 0;
			}
			int value;
			// TryGetValue leaves value at 0 when the key is missing.
			MonoSingleton<TutorialManager>.Instance._tutotorialValues
				.TryGetValue(key, out value);
			return value;
		}
		#endregion

		#region Private methods
		private void AllowTutorialClick() {
			tutorialClickStart = Time.unscaledTime;
			// Registers this manager as the accept/decline handler, so OnAccept reaches
			// OnTutorialClick.
			PlayerAgent.Input.SimpleAcceptDecline.SetCallbacks(MonoSingleton<TutorialManager>.Instance);
		}

		private void OnTutorialClick() {
			// We prevent muliple clicks to be considered
			// so if the player clicks from nothing to display something but spams the click button to get out
			// it's not valid
			if (Time.unscaledTime < tutorialClickStart + 0.5f) {
				return;
			}

			// Focus is cleared before the event is raised, so listeners that set up the next step
			// are not overwritten.
			PlayerAgent.Input.SimpleAcceptDecline.SetCallbacks(null);
			FocusMarker("", "", null);
			ShowTutorialObject("");
			Events.Player.Tutorial.OnSimpleClick.Invoke();
		}

		/// <summary>
		/// Positions the highlight overlay over the object's world rect and matches its rotation.
		/// </summary>
		private void SetFocusMaskOn(GameObject obj) {
			overlay.gameObject.SetActive(true);
			overlayImage.sprite = null;
			RectTransform rt = obj.transform as RectTransform;
			Rect r = rt.GetWorldRect();
			overlay.transform.position = r.center;
			// Dividing by lossyScale turns the world size into the overlay's local units.
			overlay.sizeDelta = r.size / overlay.transform.lossyScale;
			overlay.transform.rotation = rt.rotation;

			overlayMask.transform.position = new Vector3(Screen.width / 2, Screen.height / 2);
			// Centres the mask on screen and makes it twice the screen width on both axes, so it
			// covers the whole view.
			overlayMask.sizeDelta = new Vector2(Screen.width * 2, Screen.width * 2);
		}

		private void RemoveFocusMask() {
			overlay.gameObject.SetActive(false);
		}

		// Used internally by interface implementations
		public static bool IsControlAvailable(GameObject gameObject) {
			bool availability;
			if (IsControlAvailableInner(out availability)) {
				return availability;
			}
			
			// Special case, is this it?
			if (MonoSingleton<TutorialManager>.Instance.focusedControlID == 0) {
				string tocheck = TutorialMarker.FindMarker(gameObject);
				return MonoSingleton<TutorialManager>.Instance.focusedControl == tocheck;
			} else {
				string parentName = TutorialMarker.FindMarker(gameObject.transform.parent.gameObject);
				// Sibling index plus one matches the 1-based focusedControlID. For example, ID 3
				// accepts the third child of the object marked with focusedControl.
				int childID = gameObject.transform.GetSiblingIndex() + 1;
				return MonoSingleton<TutorialManager>.Instance.focusedControl == parentName
					&& MonoSingleton<TutorialManager>.Instance.focusedControlID == childID;
			}
		}

		public static bool IsControlAvailable(ITutorialMarkable markable) {
			bool availability;
			if (IsControlAvailableInner(out availability)) {
				return availability;
			}

			if (MonoSingleton<TutorialManager>.Instance.focusedControlID == 0) {
				return  MonoSingleton<TutorialManager>.Instance.focusedControl == markable.Marker;
			} else {
				string parentName = TutorialMarker.FindMarker(markable.Parent);
				return MonoSingleton<TutorialManager>.Instance.focusedControl == parentName
					&& MonoSingleton<TutorialManager>.Instance.focusedControlID == markable.ChildIndex;
			}
		}

		/// <summary>
		/// Returns true when it has decided, with the answer in availability, and false when the
		/// caller must match the focused control itself. The checks run in order: no manager,
		/// focused marker, shown object, no focused control.
		/// </summary>
		private static bool IsControlAvailableInner(out bool availability) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				availability = true;
				return true;
			}

			// Some nasty ass early returns
			if (MonoSingleton<TutorialManager>.Instance.focusingMarker) {
				// While a marker is focused, every control is allowed only if the focus does not
				// block input.
				availability = !MonoSingleton<TutorialManager>.Instance.tutorialForcingContext;
				return true;
			}
			if (!string.IsNullOrEmpty(MonoSingleton<TutorialManager>.Instance.showingObject)) {
				availability = false;
				return true;
			}
			if (string.IsNullOrEmpty(MonoSingleton<TutorialManager>.Instance.focusedControl)) {
				availability = true;
				return true;
			}
			availability = false;
			return false;
		}
		
		public static bool IsSelectableAvailable(ISelectable selectable) {
			if (MonoSingleton<TutorialManager>.Instance == null
				|| MonoSingleton<TutorialManager>.Instance.focusedSelectable == null) {
				return true;
			}

			// Can only use forcing context if there is an expected selectable
			if (!MonoSingleton<TutorialManager>.Instance.tutorialForcingContext) {
				return true;
			}

			return selectable.Selection == MonoSingleton<TutorialManager>.Instance.focusedSelectable;
		}

		private void OnTutorialMarkerHUDRefresh() {
			// Re-aims the arrow using the same child rule as ForceControl, but without prompt or
			// image.
			if (!tutorialArrowPointing) {
				return;
			}
			// Maybe refresh tutorial arrow
			if (string.IsNullOrEmpty(focusedControl)) {
				return;
			}

			TutorialMarker markedObject = TutorialMarker.FindMarkedObject(focusedControl);
			if (markedObject != null) {
				Transform target = markedObject.transform;
				if (focusedControlID > 0) {
					if (target.childCount < focusedControlID) {
						target = null;
					} else {
						target = target.GetChild(focusedControlID - 1);
					}
				}

				HUDTutorialArrow.PointAt(target, true, "", null);
			}

		}
		#endregion

		#region ISimpleAcceptDeclineActions implementation
		public void OnAccept(InputAction.CallbackContext context) {
			// Only the performed phase counts, so the start and cancel callbacks of one press do
			// not trigger a second click.
			if (!context.performed) {
				return;
			}
			OnTutorialClick();
		}

		public void OnDecline(InputAction.CallbackContext context) {
		}
		#endregion

		#region UI Togglable categories
		public static void ToggleElements(UITogglableCategory mask, bool toggle) {
			if(MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}

			// Showing clears the given bits and hiding sets them. For example, hiding Food |
			// Alcohol sets both bits at once.
			if (toggle) {
				MonoSingleton<TutorialManager>.Instance._elementsToggleMask &= ~mask;
			} else {
				MonoSingleton<TutorialManager>.Instance._elementsToggleMask |= mask;
			}
			MonoSingleton<TutorialManager>.Instance.RefreshToggledElements();
		}

		public static void FocusElement(UITogglableCategory category) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}
			// With tutorials turned off in the options, any existing highlight is removed instead.
			if (!GameOptions.GetBoolOption("Tutorials")) {
				RemoveFocus();
				return;
			}

			GameObject accessed = null;
			foreach (var item in MonoSingleton<TutorialManager>.Instance.hudElements) {
				// The first entry sharing a bit wins, but a getChild entry with no children is
				// skipped in favour of later ones.
				if ((item.category & category) > 0) {
					if (item.getChild) {
						if (item.element.transform.childCount <= 0) {
							continue;
						}
						accessed = item.element.transform.GetChild(0).gameObject;
						break;
					} else {
						accessed = item.element;
						break;
					}
				}
			}

			if (accessed) {
				MonoSingleton<TutorialManager>.Instance.SetFocusMaskOn(accessed);
			}
		}

		public static void RemoveFocus() {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}
			MonoSingleton<TutorialManager>.Instance.RemoveFocusMask();
		}

		private void RefreshToggledElements() {
			foreach (var item in hudElements) {
				bool visibility = ShouldUIElementBeVisible(item.category);
				GameObject target = null;
				// getChild entries are never switched on or off here.
				if (!item.getChild) {
					target = item.element;
					if (target.activeSelf != visibility) {
						target.SetActive(visibility);
						// OnToggleLogOff is raised only when the Log element actually turns from
						// hidden to shown.
						if (visibility && item.category == UITogglableCategory.Log) {
							Events.UI.Other.OnToggleLogOff.Invoke();
						}
					}
				}

			}

			// Always raised, so listeners such as TutorialTogglableMask re-read the mask even if
			// nothing changed here.
			Events.Player.Tutorial.OnTutorialRefreshToggledElemends.Invoke();
		}

		public static bool ShouldUIElementBeVisible(UITogglableCategory category) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return true;
			}
			return ((category & MonoSingleton<TutorialManager>.Instance._elementsToggleMask) == 0);
		}
		#endregion

		#region Serialization
		public static void GetSerializationData(out int toggleMask, out StringIntPair[] valueItems) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				toggleMask = 0;
				valueItems = new StringIntPair[0];
				return;
			}
			toggleMask = (int)MonoSingleton<TutorialManager>.Instance._elementsToggleMask;
			valueItems = SpecificPairUtility.FromDictionary(MonoSingleton<TutorialManager>.Instance._tutotorialValues);
		}

		public static void SetSerializationData(int toggleMask, StringIntPair[] valueItems) {
			if (MonoSingleton<TutorialManager>.Instance == null) {
				return;
			}
			if (!Base.GameOptions.GetBoolOption("Tutorials")) {
				// Loading with tutorials disabled restores an all-visible HUD no matter which mask
				// was saved.
				toggleMask = 0;
			}
			MonoSingleton<TutorialManager>.Instance._elementsToggleMask = (UITogglableCategory)toggleMask;
			MonoSingleton<TutorialManager>.Instance.RefreshToggledElements();
			// The values are replaced after the refresh, which reads only the mask.
			MonoSingleton<TutorialManager>.Instance._tutotorialValues = SpecificPairUtility.ToDictionary(valueItems);
		}
		#endregion
	}
}
