/*
 * Tracks how many civilians the player at index 0 has and completes when that count is enough. The
 * count is checked once at initialization. After that, each civilian-count change event writes the
 * new count straight into progress.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerCivilianUnitsCount : GameEventTrigger
	{
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.CivilianUnitsCount; } }
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			// The current civilian count is passed to AutoComplete. The change event is subscribed
			// only when that count does not complete the trigger already.
			if (!AutoComplete(player.Actors.CiviliansCount))
			{
				Events.Player.State.OnCiviliansCountChanged += OnCiviliansCountChanged;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Player.State.OnCiviliansCountChanged -= OnCiviliansCountChanged;
		}

		private void OnCiviliansCountChanged(int count)
		{
			// Progress is set to the reported count rather than incremented, so a drop in
			// civilians lowers progress again.
			ForceProgress(count);
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("count", typeof(int)));
				return inConnectors;
			}
		}
	}
}
