/*
 * Passes when the named string parameter of the first player's building, found by name, equals the
 * configured value; string == is ordinal, so case must match exactly.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteParam : NoActorsSocialReactionPrerequisite
    {
        private readonly string building;
        private readonly string param;
        private readonly string paramValue;

        public SocialReactionPrerequisiteParam(string building, string param, string paramValue)
        {
            this.building = building;
            this.param = param;
            this.paramValue = paramValue;
        }

        public override bool Meets()
        {
            return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindBuilding(building).GetStringParam(param) == paramValue;
        }
    }
}
