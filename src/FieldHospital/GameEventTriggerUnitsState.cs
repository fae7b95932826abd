/*
 * Completes once at least ProgressMax of player 0's units are in a named state and stay that way
 * until the timer from the time-counter base passes. A snapshot starts the timer and
 * ResetSnapshots cancels it. Every add or remove of that state triggers a recount, which starts
 * the timer or resets it.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerUnitsState : GameEventTriggerTimeCounter
	{
		private string state;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.UnitsState; } }
		protected override bool FinishWhenTimerPasses => true;
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			// The base reads its own inputs first, which ProgressMax and the snapshot logic below
			// rely on.
			base.InitializeInner(source);
			state = source.GetString("state");
			// If enough units are already in the state at initialization, the timer starts
			// immediately instead of waiting for the next state change.
			if (CountOccurences() >= ProgressMax)
			{
				RegisterSnapshot();
			}
			// These subscriptions are keyed by the state name, so only changes of this one state
			// call the handler.
			Events.Actors.States.OnStateAdded.Subscribe(state, OnActorStateAddedOrRemoved);
			Events.Actors.States.OnStateRemoved.Subscribe(state, OnActorStateAddedOrRemoved);
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Actors.States.OnStateAdded.Unsubscribe(state, OnActorStateAddedOrRemoved);
			Events.Actors.States.OnStateRemoved.Unsubscribe(state, OnActorStateAddedOrRemoved);
		}

		private void OnActorStateAddedOrRemoved(string state, Actor actor)
		{
			if (CountOccurences() >= ProgressMax)
			{
				// A snapshot is registered only when none is running, so further additions while
				// the threshold holds do not restart the timer. Example: with ProgressMax 3, going
				// from 3 to 4 units keeps the running timer. Dropping to 2 resets it.
				if (CurrentSnapshotCount == 0)
				{
					RegisterSnapshot();
				}
			}
			else
			{
				ResetSnapshots();
			}
		}

		private int CountOccurences()
		{
			PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			return player.Actors.CountActorsWithState(this.state);
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("count", typeof(int)));
				inConnectors.Add(new KeyValuePair<string, Type>("timer", typeof(int)));
				inConnectors.Add(new KeyValuePair<string, Type>("state", typeof(string)));
				return inConnectors;
			}
		}
	}
}
