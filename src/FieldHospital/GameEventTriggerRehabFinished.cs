/*
 * Time-counter trigger that registers one snapshot each time a human starts waiting after rehab.
 * The timing and finishing are left to GameEventTriggerTimeCounter.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerRehabFinished : GameEventTriggerTimeCounter
	{
		public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.RehabFinished;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			// The base setup receives the same source, including the editor's count and timer
			// inputs.
			base.InitializeInner(source);
			Events.Gameplay.Wounded.OnWaitingAfterRehab += OnRehabCompleted;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Wounded.OnWaitingAfterRehab -= OnRehabCompleted;
		}

		private void OnRehabCompleted(ActorHuman human)
		{
			RegisterSnapshot(null);
		}

		#region Editor
		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get {
				return new()
				{
					new("count", typeof(int)),
					new("timer", typeof(int))
				};
			}
		}
		#endregion Editor
	}
}
