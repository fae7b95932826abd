/*
 * Follows a building upgrade by its ID and completes when that upgrade is finished. At
 * initialization, a Metadata value of 1 under the upgrade ID counts as already done. Otherwise the
 * finish event is watched. The progress event is subscribed in both cases and reports the room's
 * partial progress for the same upgrade.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerUpgrade : GameEventTrigger
	{
		private string upgrade;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.Upgrade; } }
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			this.upgrade = source.GetString("upgradeID");
			if (!AutoComplete())
			{
				Events.Building.Upgrade.OnFinish += OnUpgrade;
			}
			// This subscription sits outside the if, so upgrade progress is reported even when
			// AutoComplete already succeeded.
			Events.Building.Upgrade.OnProgress += OnUpgradeProgress;
		}

		protected override bool AutoComplete(int count = 1)
		{
			// Only an exact Metadata value of 1 counts; base.AutoComplete runs only when that
			// holds.
			return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Metadata[this.upgrade] == 1 && base.AutoComplete(count);
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Building.Upgrade.OnFinish -= OnUpgrade;
			Events.Building.Upgrade.OnProgress -= OnUpgradeProgress;
		}

		private void OnUpgrade(BuildingRoom room, string id)
		{
			if (id != this.upgrade)
			{
				return;
			}
			// ChangeProgress gets 1 on finish, while OnUpgradeProgress passes the room's
			// percentage for the same ID.
			ChangeProgress(1f);
		}

		private void OnUpgradeProgress(BuildingRoom room, string id)
		{
			if (id != this.upgrade)
			{
				return;
			}
			ChangeProgress(room.GetUpgradeProgressPercent(id));
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("upgradeID", typeof(string)));
				return inConnectors;
			}
		}
	}
}
