/*
 * Counts selections of one configured ration type. Each rations-change event naming that type adds
 * one to the trigger's progress, and events naming other types are ignored.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerRationsChanged : GameEventTrigger
	{
		public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.RationsChanged;

		private string rationsType;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			// OnRationsChanged compares event values to this one with an exact, case-sensitive
			// string match.
			rationsType = source.GetString("rationsType");
			Events.Gameplay.Resources.OnAssignedRationsChange += OnRationsChanged;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Resources.OnAssignedRationsChange -= OnRationsChanged;
		}

		private void OnRationsChanged(string newRationsType)
		{
			if (newRationsType != rationsType)
				return;
			ChangeProgress(1);
		}

		#region Editor
		/// <summary>
		/// Editor list of inputs; its name must match the key that InitializeInner reads with
		/// GetString.
		/// </summary>
		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get {
				return new()
				{
					new("rationsType", typeof(string))
				};
			}
		}
		#endregion Editor
	}
}
