/*
 * Passes while DayTimeController.targetRainState, cast to int, equals the configured number;
 * unparsable text compares as 0.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteRain : NoActorsSocialReactionPrerequisite
    {
        private readonly int value;

        public SocialReactionPrerequisiteRain(string value)
        {
            var parsed = int.TryParse(value, out var num);
            this.value = parsed ? num : 0;
        }

        public override bool Meets()
        {
            return (int) DayTimeController.targetRainState == value;
        }
    }
}
