/*
 * Radial entry that jumps to a building. Its context is a GameData.Buildings key, and it appears
 * only once the human player's matching building exists and is built. Invoking it closes any HUD
 * view, resets the camera state and bounds, and selects that building at the stored subview.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialInstanceBuilding : HUDRadialInstance<string>
    {
        #region Properties

        /// <summary>
        /// Name lookup and the building search use the data's id_no_tier value rather than the raw
        /// context.
        /// </summary>
        private string Building => GameData.Buildings[Context].id_no_tier;

        public override string InfoName => GameData.Lang[Building];
        protected override Sprite Icon => IconContainer.FindIcon(GameData.Buildings[Context].icon);

        public int Subview { get; set; } //Subview for the ActorBuilding -> Opens the building view0, 1, 2 ...

        public override bool IsHidden => false;

        public override bool ShouldBeActive
        {
            get
            {
                if (IsHidden)
                    return false;

                var building =
                    (Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding(Building, "");
                // Fails when no building is found as well as when it is not yet built.
                return building && building.IsBuilt;
            }
        }

        #endregion

        public override void Initialize(string context)
        {
            base.Initialize(context);

            // Resets to 0 on every Initialize, so a reused pooled entry does not keep an earlier
            // subview.
            Subview = 0;
        }

        public override void Invoke()
        {
            if (HUDView.Current)
            {
                HUDView.Current.Deactivate();
            }

            // Clears any custom camera state and returns to bounds 0 before selecting the
            // building.
            RTSCamera.ToggleCustomState("");
            RTSCamera.ApplyCameraBounds(0);

            Events.UI.Radials.OnRadialNavigatePointer.Invoke(InfoName);

            var human = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            var building = human.Actors
                .FindBuilding(Building, "");

            human.Selection.Select(building, 0, Subview);
        }
    }
}
