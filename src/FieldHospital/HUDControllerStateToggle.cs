/*
 * Shows the gamepad hint parent and image or the mouse-and-keyboard ones, whichever matches the
 * current input device. It refreshes on enable and whenever the controller-state event fires. Any
 * of the four references may be left empty and is then skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using Base;

namespace FieldHospital {
	public class HUDControllerStateToggle : MonoBehaviour {
#pragma warning disable 0649 // Disables never assigned warnings
		[SerializeField] private GameObject controllerStateParent;
		[SerializeField] private GameObject mouseKBStateParent;
		[SerializeField] private Image controllerStateImage;
		[SerializeField] private Image mouseKBStateImage;
#pragma warning restore 0649 // Restores warnings

		void OnEnable() {
			// Refreshing before subscribing makes the hint correct right away, not only after the
			// next device change.
			Refresh();
			Base.Events.Generic.OnControllerStateChange += Refresh;
		}

		void OnDisable() {
			Base.Events.Generic.OnControllerStateChange -= Refresh;
		}

		private void Refresh() {
			bool controler = PlayerAgentBase.GamepadInUse;
			if (controllerStateParent) {
				controllerStateParent.SetActive(controler);
				
			}
			if (controllerStateImage) {
				controllerStateImage.enabled = controler;
			}

			if (mouseKBStateParent) {
				mouseKBStateParent.SetActive(!controler);
			}
			if (mouseKBStateImage) {
				mouseKBStateImage.enabled = !controler;
			}
		}
	}
}
