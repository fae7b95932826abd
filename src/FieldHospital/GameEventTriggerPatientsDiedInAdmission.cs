/*
 * Counts deaths of humans inside an admission tent as a game event trigger that builds on a time
 * counter. Initialization reads three flags and subscribes to actor deaths, and Dispose
 * unsubscribes. Each death that passes the flags registers one snapshot with the base counter.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerPatientsDiedInAdmission : GameEventTriggerTimeCounter
	{
		public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.PatientsDiedInAdmission;

		private bool countIdle;
		private bool countWaitingForOperation;
		private bool countWaitingForSpecialOperation;

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			base.InitializeInner(source);
			countIdle = source.GetBool("idle");
			countWaitingForOperation = source.GetBool("waitingOpRegular");
			countWaitingForSpecialOperation = source.GetBool("waitingOpSpecial");
			// This subscription is paired with the unsubscribe in Dispose; without it the handler
			// would keep firing after the trigger is gone.
			Events.Actors.States.OnDeath += OnActorDeath;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Actors.States.OnDeath -= OnActorDeath;
		}

		private void OnActorDeath(Actor actor, bool disposed)
		{
			if (disposed)
				return;
			if (!(actor is ActorHuman human))
				return;
			var building = human.ActorContaining as ActorBuilding;
			if (!building || !building.IsType("admission_tent"))
				return;
			// A positive ready_for_operation marks a waiting patient, split by to_be_disabled into
			// special or regular; anyone else counts as idle.
			if (human.GetParam("ready_for_operation") > 0f)
			{
				if (human.GetParam("to_be_disabled") > 0f)
				{
					if (!countWaitingForSpecialOperation)
						return;
				}
				else if (!countWaitingForOperation)
				{
					return;
				}
			}
			else if (!countIdle)
			{
				return;
			}
			RegisterSnapshot(null);
		}

		#region Editor
		/// <summary>
		/// The three bool names must match the keys read in InitializeInner.
		/// </summary>
		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get {
				return new()
				{
					new("count", typeof(int)),
					new("timer", typeof(int)),
					new("idle", typeof(bool)),
					new("waitingOpRegular", typeof(bool)),
					new("waitingOpSpecial", typeof(bool)),
				};
			}
		}
		#endregion Editor
	}
}
