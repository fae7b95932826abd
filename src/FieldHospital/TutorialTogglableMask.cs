/*
 * Turns this object's Mask and Image on or off together whenever the tutorial refreshes its HUD
 * categories. Both are on while the category is visible. With maskInactiveIfCategoryVisible set
 * this flips, so a hidden category turns them on.
 */
using UnityEngine;
using UnityEngine.UI;
namespace FieldHospital {
	public class TutorialTogglableMask : MonoBehaviour {
#pragma warning disable 0649 // Disables never assigned warnings
		[SerializeField] TutorialManager.UITogglableCategory category;
		[SerializeField] bool maskInactiveIfCategoryVisible;
#pragma warning restore 0649 // Restores warnings

		private Mask	_mask	= null;
		private Image	_image	= null;

		private void Awake() {
			_mask = GetComponent<Mask>();
			_image = GetComponent<Image>();
			Events.Player.Tutorial.OnTutorialRefreshToggledElemends += OnTutorialRefresh;
		}

		private void OnDestroy() {
			Events.Player.Tutorial.OnTutorialRefreshToggledElemends -= OnTutorialRefresh;
		}

		private void OnTutorialRefresh() {
			// Toggle inverse for mask maybe
			bool toggle = TutorialManager.ShouldUIElementBeVisible(category);
			if (maskInactiveIfCategoryVisible) {
				toggle = !toggle;
			}
			_mask.enabled = toggle;
			_image.enabled = toggle;
		}
	}
}
