/*
 * Passes when the human's energy percentage is strictly between min and max. An unparsable bound
 * becomes open, so min "" with max "50" passes for any value below 50.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteHasEnergy : SingleActorSocialReactionPrerequisite
    {
        private readonly float valueMax;
        private readonly float valueMin;

        public SocialReactionPrerequisiteHasEnergy(string min, string max)
        {
            if (!float.TryParse(min, out valueMin))
            {
                valueMin = float.NegativeInfinity;
            }

            if (!float.TryParse(max, out valueMax))
            {
                valueMax = float.PositiveInfinity;
            }
        }

        public override bool Meets(ActorHuman actorHuman)
        {
            return actorHuman.EnergyPercentage > valueMin && actorHuman.EnergyPercentage < valueMax;
        }
    }
}
