/*
 * Adds one step for every admission overflow event, with no filtering; the subscription lasts from
 * InitializeInner until Dispose.
 */
namespace FieldHospital
{
    public class GameEventTriggerAdmissionOverflow : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.AdmissionOverflow;

        protected override void InitializeInner(ITriggerSource source)
        {
            Events.Gameplay.Wounded.OnAdmissionOverflow += OnOverflow;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Wounded.OnAdmissionOverflow -= OnOverflow;
        }

        private void OnOverflow()
        {
            ChangeProgress(1);
        }
    }
}
