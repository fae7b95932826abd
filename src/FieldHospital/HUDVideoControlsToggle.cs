/*
 * Shows the skip control during a cinematic only after the player presses skip once. The skip
 * listener is added when a cinematic starts and removed after the first press, when the cinematic
 * ends, or on disable. The control is hidden again whenever a cinematic ends.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDVideoControlsToggle : MonoBehaviour
    {
        [SerializeField] private HUDControllerStateToggle controllerStateToggle;

        public void OnEnable()
        {
            controllerStateToggle.gameObject.SetActive(false);

            Base.Events.Generic.Cinematics.OnCinematicStarted += CinematicStarted;
            Base.Events.Generic.Cinematics.OnCinematicEnded += CinematicEnded;
        }

        private void OnDisable()
        {
            Base.Events.Generic.Cinematics.OnCinematicStarted -= CinematicStarted;
            Base.Events.Generic.Cinematics.OnCinematicEnded -= CinematicEnded;
            Events.Player.Input.OnSkipCinematic -= EnableSkipButton;
        }

        private void CinematicStarted(UnityEngine.Video.VideoPlayer player)
        {
            Events.Player.Input.OnSkipCinematic += EnableSkipButton;
        }

        private void CinematicEnded(UnityEngine.Video.VideoPlayer player)
        {
            Events.Player.Input.OnSkipCinematic -= EnableSkipButton;

            controllerStateToggle.gameObject.SetActive(false);
        }

        private void EnableSkipButton()
        {
            // Unsubscribes on the first press, so later presses in the same cinematic do nothing
            // here.
            Events.Player.Input.OnSkipCinematic -= EnableSkipButton;

            controllerStateToggle.gameObject.SetActive(true);
        }
    }
}
