/*
 * Watches player 0's available combat power against a threshold using one of three comparisons
 * read from the "mode" input. If the comparison already holds at initialization, AutoComplete is
 * called and no events are watched. Otherwise deaths, spawns, added states and units leaving a
 * holder each re-check the comparison.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerXCombatPowerInTrenches : GameEventTrigger
	{
		private enum Mode
		{
			Below,
			Above,
			Equal
		}

		private Mode mode;
		private int combatPower;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.XCombatPowerInTrenches; } }
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			// The int maps by enum order: 0 Below, 1 Above, 2 Equal. Any other value hits the
			// default branch in CheckCombatPower and never matches.
			this.mode = (Mode)source.GetInt("mode");
			this.combatPower = source.GetInt("combatPower");
			if (!CheckCombatPower())
			{
				Events.Actors.States.OnDeath += OnActorDeath;
				Events.Actors.States.OnSpawn += OnSpawn;
				Events.Actors.States.OnStateAdded += OnAddedState;
				Events.ActorsHolder.OnLeave += OnActorLeave;
			}
			else
			{
				AutoComplete();
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.Actors.States.OnSpawn -= OnSpawn;
			Events.Actors.States.OnStateAdded -= OnAddedState;
			Events.ActorsHolder.OnLeave -= OnActorLeave;
		}

		private bool CheckCombatPower()
		{
			PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			int power = player.Actors.CountAvailableCombatPower(true);
			switch (this.mode)
			{
				case Mode.Below:
					// Comparisons are strict apart from Equal. Example: with power 10 and
					// threshold 10, Below and Above are false and only Equal is true.
					return power < this.combatPower;
				case Mode.Above:
					return power > this.combatPower;
				case Mode.Equal:
					return power == this.combatPower;
				default:
					return false;
			}
		}

		private void OnActorDeath(Actor actor, bool dispose)
		{
			CheckActor(actor);
		}

		private void OnSpawn(Actor actor)
		{
			CheckActor(actor);
		}

		private void OnAddedState(string state, Actor actor)
		{
			CheckActor(actor);
		}

		private void OnActorLeave(ActorHolder holder, ActorHuman human)
		{
			CheckActor(human);
		}

		private void CheckActor(Actor actor)
		{
			// Only actors whose CombatPower param is above 0 cause a re-check. Each passing
			// re-check adds 1 to progress.
			if (actor.GetParam("CombatPower") > 0f && CheckCombatPower())
			{
				ChangeProgress(1);
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("combatPower", typeof(int)));
				inConnectors.Add(new KeyValuePair<string, Type>("mode", typeof(Mode)));
				return inConnectors;
			}
		}
	}
}
