/*
 * Marker that also exposes the Selection component found on this object or its children.
 */
using UnityEngine;
namespace FieldHospital {
	[RequireComponent(typeof(Selection))]
	public class TutorialMarkerSelectable : TutorialMarker {
		public Selection Selection { get; private set; }

		protected override void Awake() {
			base.Awake();
			Selection = GetComponentInChildren<Selection>();
		}
	}
}
