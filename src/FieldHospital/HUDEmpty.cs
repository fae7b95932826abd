/*
 * A HUD view whose activate, deactivate and refresh hooks all do nothing.
 */
namespace FieldHospital
{
    public class HUDEmpty : HUDView
    {
        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }
    }
}
