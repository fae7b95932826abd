/*
 * Marker that exposes the first Image on this object or its children.
 */
using UnityEngine.UI;
namespace FieldHospital {
	// Simple UI markable
	public class TutorialMarkerUI : TutorialMarker {
		public Image MaskableImage {get; private set;}

		protected override void Awake() {
			base.Awake();
			MaskableImage = GetComponentInChildren<Image>();
		}
	}
}
