/*
 * Passes while DayTimeController.targetFogState, cast to int, equals the configured number; text
 * that fails int parsing becomes 0.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteFog : NoActorsSocialReactionPrerequisite
    {
        private readonly int value;

        public SocialReactionPrerequisiteFog(string value)
        {
            var parsed = int.TryParse(value, out var num);
            this.value = parsed ? num : 0;
        }

        public override bool Meets()
        {
            return (int) DayTimeController.targetFogState == value;
        }
    }
}
