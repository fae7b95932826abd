/*
 * Passes while DayTimeController.timeOfYear, cast to int, equals the configured number; a value
 * that fails to parse compares as 0.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteSeason : NoActorsSocialReactionPrerequisite
    {
        private readonly int value;

        public SocialReactionPrerequisiteSeason(string value)
        {
            var parsed = int.TryParse(value, out var num);
            this.value = parsed ? num : 0;
        }

        public override bool Meets()
        {
            return (int) DayTimeController.timeOfYear == value;
        }
    }
}
