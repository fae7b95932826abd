/*
 * Adds nothing to the subselection icon base; this separate type lets staff use it.
 */
namespace FieldHospital
{
    public class HUDIconInstanceBuildingStaff : HUDIconInstanceBuildingSubselection
    {

    }
}
