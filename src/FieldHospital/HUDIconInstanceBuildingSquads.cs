/*
 * Adds nothing to the subselection icon base; this separate type lets squads use it.
 */
namespace FieldHospital
{
    public class HUDIconInstanceBuildingSquads : HUDIconInstanceBuildingSubselection
    {

    }
}
