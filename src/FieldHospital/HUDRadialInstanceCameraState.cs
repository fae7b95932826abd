/*
 * Radial entry that switches the camera to the custom state named by its context, which doubles as
 * the localisation key for its name. Each known context has a fixed building icon. While enabled,
 * the entry shows a tutorial marker when HUDRadialView.TutorialForcedRadial equals its context.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialInstanceCameraState : HUDRadialInstance<string>
    {
        #region Inspector fields

        [SerializeField] private GameObject tutorialMarker;

        #endregion

        #region Properties

        public override string InfoName => GameData.Lang[Context];

        /// <summary>
        /// The "GlobalMap" entry appears only when the human player has a "scout_tent" building
        /// room; every other context only needs to be unhidden.
        /// </summary>
        public override bool ShouldBeActive =>
            !IsHidden && (Context != "GlobalMap" ||
                          Base.PlayersManager.FindPlayerAgent<PlayerHuman>().Actors.FindBuildingRoom("scout_tent") !=
                          null);

        protected override Sprite Icon
        {
            get
            {
                string icon;

                // Each known context maps to the icon of a fixed GameData.Buildings entry; any
                // other context passes null to IconContainer.FindIcon.
                switch (Context)
                {
                    case "GlobalMap":
                        icon = GameData.Buildings.scout_tent_t1.icon;
                        break;
                    case "AdmissionInterior":
                        icon = GameData.Buildings.admission_tent_t1.icon;
                        break;
                    case "RehabInterior":
                        icon = GameData.Buildings.rehab_tent_t1.icon;
                        break;
                    default:
                        icon = null;
                        break;
                }

                return IconContainer.FindIcon(icon);
            }
        }

        #endregion

        protected override void OnEnable()
        {
            ToggleRadialTutorial();
            // Removing before adding keeps one subscription even if OnEnable runs again without an
            // OnDisable.
            Events.UI.Radials.OnRadialTutorial -= ToggleRadialTutorial;
            Events.UI.Radials.OnRadialTutorial += ToggleRadialTutorial;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Events.UI.Radials.OnRadialTutorial -= ToggleRadialTutorial;
        }

        private void ToggleRadialTutorial()
        {
            tutorialMarker.SetActive(Context != null && HUDRadialView.TutorialForcedRadial == Context);
        }

        public override void Invoke()
        {
            // Closes any open HUD view first, then reports the navigation and changes the camera
            // state.
            if (HUDView.Current)
            {
                HUDView.Current.Deactivate();
            }

            Events.UI.Radials.OnRadialNavigatePointer.Invoke(InfoName);
            RTSCamera.ToggleCustomState(Context);
        }
    }
}
