/*
 * Registers components by a marker string in a static table shared by all instances, so tutorial
 * code can find HUD or world objects by that string. A marker is the serialized field, or the
 * GameObject name when the field is empty. Several objects can share one marker, and lookups by
 * marker return the first registered one. ToggleMarker and ClearMarkers keep a list of switched-on
 * markers and call the OnMarkStateChanged hook on the matching objects. The same hook also
 * receives the tutorial's on/off state, and subclasses override it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace FieldHospital {
	public abstract class TutorialMarker : MonoBehaviour {
		[SerializeField] private string marker = null;
		public string	Marker { 
			get {
				if (!string.IsNullOrEmpty(marker)) {
					return marker;
				}
				return name;
			}
		}

		private static Dictionary<string, List<TutorialMarker>> _markedObjects	= null;
		private static List<string>				_markers		= null;

		protected virtual void Awake() {
			InitializeMarker(this);
			Events.Player.Tutorial.OnToggle += OnTutorialToggle;
		}

		private void OnDestroy() {
			List<TutorialMarker> markerList;
			// Removes this instance and drops the key once no object uses it, so FindMarkedObject
			// never sees an empty list.
			if (_markedObjects != null && _markedObjects.TryGetValue(Marker, out markerList)) {
				markerList.Remove(this);
				if (markerList.Count == 0) {
					_markedObjects.Remove(Marker);
				}
			}
			Events.Player.Tutorial.OnToggle -= OnTutorialToggle;
		}

		protected void InitializeMarker(TutorialMarker marker) {
			if (_markedObjects == null) {
				_markedObjects = new Dictionary<string, List<TutorialMarker>>();
			}

			List<TutorialMarker> markerList;
			if (!_markedObjects.TryGetValue(marker.Marker, out markerList)) {
				markerList = new List<TutorialMarker>();
				_markedObjects[marker.Marker] = markerList;
			}

			markerList.Add(marker);
		}

		private void OnTutorialToggle(bool state) {
			if (!IsMarked(gameObject)) {
				return;
			}

			OnMarkStateChanged(state);
		}

		protected virtual void OnMarkStateChanged(bool state) {

		}

		// Manage marked features accessibility
		#region Static
		public static void ToggleMarker(string marker, bool state) {
			if (_markers == null) {
				_markers = new List<string>();
			}
			if (state) {
				// Switching on a marker that is already on returns without notifying, while
				// switching one off always notifies.
				if (_markers.Contains(marker)) {
					return;
				} else {
					_markers.Add(marker);
				}
			} else {
				_markers.Remove(marker);
			}


			// Every object registered under the marker gets the new state, not just the first.
			foreach (var item in _markedObjects) {
				if (item.Key == marker) {
					for (int i = 0; i < item.Value.Count; i++) {
						item.Value[i].OnMarkStateChanged(state);
					}
				}
			}
		}

		public static void ClearMarkers() {
			if (_markers == null) {
				return;
			}
			_markers.Clear();
			// Notifies every registered object, including those whose marker was never switched
			// on.
			foreach (var item in _markedObjects) {
				for (int i = 0; i < item.Value.Count; i++) {
					item.Value[i].OnMarkStateChanged(false);
				}
			}
		}

		// Is marked anything, not necessary visible
		public static bool IsMarked(GameObject gameObject) {
			if (_markedObjects == null) {
				return false;
			}

			// Linear scan over all registered objects, returning on the first match.
			foreach (var item in _markedObjects) {
				for (int i = 0; i < item.Value.Count; i++) {
					if (item.Value[i].gameObject == gameObject) {
						return true;
					}
				}
			}
			return false;
		}

		public static string FindMarker(GameObject gameObject) {
			if (_markedObjects == null) {
				return null;
			}

			foreach (var item in _markedObjects) {
				for (int i = 0; i < item.Value.Count; i++) {
					if (item.Value[i].gameObject == gameObject) {
						return item.Value[i].Marker;
					}
				}
			}
			return null;
		}

		public static TutorialMarker FindMarkedObject(string marker) {
			if (_markedObjects == null) {
				return null;
			}
			List<TutorialMarker> oneMarkable;
			if (_markedObjects.TryGetValue(marker, out oneMarkable) && oneMarkable.Count > 0) {
				return oneMarkable[0];
			}
			return null;
		}

		public static T FindMarkedObject<T>(string marker)
			where T : TutorialMarker {
			// Returns null when the first object registered under the marker is not of type T.
			return FindMarkedObject(marker) as T;
		}
		#endregion
	}
}
