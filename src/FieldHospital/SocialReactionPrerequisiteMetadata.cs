/*
 * Passes when the first player's Metadata value for the given type lies strictly between min and
 * max. An unparsable min becomes 0 and an unparsable max becomes positive infinity, so with both
 * blank a value of exactly 0 fails.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteMetadata : NoActorsSocialReactionPrerequisite
    {
        private readonly string type;
        private readonly float valueMax;
        private readonly float valueMin;

        public SocialReactionPrerequisiteMetadata(string type, string min, string max)
        {
            this.type = type;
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
            PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            double value = player.Metadata[type];
            return value > valueMin && value < valueMax;
        }
    }
}
