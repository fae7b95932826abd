/*
 * Abstract time-counter trigger that registers a snapshot while the assigned rations match the
 * subclass's RationsType, and clears its snapshots when rations switch to another type.
 */
namespace FieldHospital
{
	public abstract class GameEventTriggerRationsBase : GameEventTriggerTimeCounter
	{
		protected abstract string RationsType { get; }

		protected override bool FinishWhenTimerPasses => true;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			base.InitializeInner(source);
			var player = Base.PlayersManager.FindPlayerAgent<PlayerHuman>();
			player.Actors.FindBuilding("field_kitchen", "", 0);
			// If the stored ration type already matches at setup, a snapshot is registered at
			// once, so timing starts without waiting for a change event.
			if (FSM.TempData.GetString("rationType") == RationsType)
				RegisterSnapshot(null);
			Events.Gameplay.Resources.OnAssignedRationsChange += OnWeatherChanged;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Resources.OnAssignedRationsChange -= OnWeatherChanged;
		}

		private void OnWeatherChanged(string rationsType)
		{
			if (rationsType != RationsType)
			{
				// A switch to any other ration type resets the snapshots and returns before any
				// snapshot is registered.
				ResetSnapshots();
				return;
			}
			RegisterSnapshot(null);
		}
	}
}
