/*
 * Adds one to progress each time a rehab overflow is reported. The event carries no data, so every
 * occurrence counts the same.
 */
namespace FieldHospital
{
	public class GameEventTriggerRehabOverflow : GameEventTrigger
	{
		public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.RehabOverflow;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			Events.Gameplay.Wounded.OnRehabOverflow += OnOverflow;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Wounded.OnRehabOverflow -= OnOverflow;
		}

		private void OnOverflow()
		{
			ChangeProgress(1);
		}
	}
}
