/*
 * Radial entry that moves the camera to one of the numbered camera bounds. Its int context is the
 * bounds index, and its name, icon and description keys are "CameraJump_" followed by that index.
 * The entry shows only when more than one bounds set exists and it is not the set already in use.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialInstanceCameraJump : HUDRadialInstance<int>
    {
        #region Inspector fields

        [SerializeField] private GameObject tutorialMarker;

        #endregion

        #region Properties

        public override string InfoName => GameData.Lang[_contextString];

        /// <summary>
        /// For example, with three bounds and bounds 1 in use, only the entries for 0 and 2 are
        /// active.
        /// </summary>
        public override bool ShouldBeActive =>
            !IsHidden && RTSCamera.BoundsCount > 1 && RTSCamera.GetCurrentlyUsedBounds() != Context;


        protected override Sprite Icon => IconContainer.FindIcon(_contextString);

        #endregion

        #region Private fields

        private string _contextString;

        #endregion

        #region Public methods

        public override void Invoke()
        {
            RTSCamera.ToggleCustomState("");

            Events.UI.Radials.OnRadialNavigatePointer.Invoke(InfoName);
            // Clears any custom camera state first, then applies the chosen bounds and closes an
            // open HUD view.
            RTSCamera.ApplyCameraBounds(Context);
            if (HUDView.Current)
            {
                HUDView.Current.Deactivate();
            }
        }

        protected override void OnEnable()
        {
            ToggleRadialTutorial();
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
            // The marker shows when the forced radial equals "CameraJump_" followed by this index.
            tutorialMarker.SetActive(HUDRadialView.TutorialForcedRadial != null &&
                                     HUDRadialView.TutorialForcedRadial == $"CameraJump_{Context}");
        }

        protected override string MakeDescription()
        {
            return "CameraJump_" + Context + "_desc";
        }

        public override void Initialize(int context)
        {
            // Built before base.Initialize because InitializeInner reads Icon, which uses this
            // string.
            _contextString = "CameraJump_" + context;
            base.Initialize(context);
        }

        #endregion
    }
}
