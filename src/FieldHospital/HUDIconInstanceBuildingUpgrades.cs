namespace FieldHospital
{
    /// <summary>
    /// Adds nothing to HUDIconInstanceBuildingSubselection; the name and gamepad button come from
    /// the base.
    /// </summary>
    public class HUDIconInstanceBuildingUpgrades : HUDIconInstanceBuildingSubselection
    {
    }
}
