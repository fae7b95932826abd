/*
 * Barracks squads card view whose activation, deactivation and reload methods have empty bodies.
 */
using TMPro;

using Base;

namespace FieldHospital
{
    public class HUDBarracksSquads : HUDCardView
    {
        #region HUD Overrides

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
        }

        #endregion

        private void ReloadSoldiersList()
        {
        }
    }
}
