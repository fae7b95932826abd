/*
 * Counts finished rehabilitations: every rehab-finished event adds one to progress, whichever
 * human finished.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerRehab : GameEventTrigger
	{
		public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.Rehab;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			Events.Gameplay.Wounded.OnRehabFinished += OnRehabCompleted;
		}

		public override void Dispose()
		{
			base.Dispose();
			// Removes the handler added in InitializeInner, so progress stops changing once the
			// trigger is disposed.
			Events.Gameplay.Wounded.OnRehabFinished -= OnRehabCompleted;
		}

		private void OnRehabCompleted(ActorHuman human)
		{
			ChangeProgress(1);
		}

		#region Editor
		/// <summary>
		/// Declares a count input for the editor, which this class itself does not read.
		/// </summary>
		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get {
				return new()
				{
					new("count", typeof(int))
				};
			}
		}
		#endregion Editor
	}
}
