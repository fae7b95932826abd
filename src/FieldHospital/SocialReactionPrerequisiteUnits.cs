/*
 * Passes when the first player's number of actors with the given job lies strictly between min and
 * max, optionally limited to one building.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteUnits : NoActorsSocialReactionPrerequisite
    {
        private readonly float valueMax;
        private readonly float valueMin;
        private readonly string building;
        private readonly string job;

        public SocialReactionPrerequisiteUnits(string actorsJob, string actorsBuildings, string min, string max)
        {
            building = actorsBuildings;
            job = actorsJob;
            if (!float.TryParse(min, out valueMin))
            {
                valueMin = 0;
            }

            if (!float.TryParse(max, out valueMax))
            {
                valueMax = float.PositiveInfinity;
            }
        }

        public override bool Meets()
        {
            PlayerHuman player = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // A null or empty building counts across all buildings; an unparsed min is 0, so a
            // count of 0 fails and 1 passes.
            int value = string.IsNullOrEmpty(building) ? player.Actors.CountAllActorsWithJob(job) : player.Actors.CountAllActorsWithJobInBuilding(job, building);
            return value > valueMin && value < valueMax;
        }
    }
}
