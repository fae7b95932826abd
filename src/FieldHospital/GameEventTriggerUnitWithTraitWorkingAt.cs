/*
 * Completes when a unit owned by player 0, doing a given job in a given building type, has a given
 * trait. The three filter strings are read once at initialization. AutoComplete then scans the
 * units already assigned. If none matches, two events are watched: a unit being assigned to a
 * building, and a trait being added to a unit. Either path finishes the trigger at once by forcing
 * progress to ProgressMax.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerUnitWithTraitWorkingAt : GameEventTrigger
	{
		private string job;
		private string buildingType;
		private string trait;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.UnitWithTraitWorkingAt; } }
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			this.job = source.GetString("job");
			this.buildingType = source.GetString("building");
			this.trait = source.GetString("trait");
			if (!AutoComplete())
			{
				Events.Actors.States.OnAssignToBuilding += OnAssignToBuilding;
				Events.Actors.States.OnTraitAdded += OnTraitAdded;
			}
		}

		/// <summary>
		/// Fills a pooled list with the actors assigned to the building type and job. It looks for
		/// any one that is owned by player 0 and carries the trait. The list goes back to the pool
		/// before returning. Because of the &amp;&amp; short-circuit, base.AutoComplete runs only
		/// when a match was found.
		/// </summary>
		protected override bool AutoComplete(int count = 1)
		{
			PlayerHuman player = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0);
			List<ActorHuman> actors = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			player.Actors.GetAllActorsAssignedToBuilding(ref actors, this.buildingType, this.job, false);
			bool hasTrait = false;
			foreach (ActorHuman actor in actors)
			{
				// The loop does not stop at the first match; hasTrait only ever goes from false to
				// true.
				if (actor != null && actor.CheckContainTrait(this.trait) && actor.Owner == 0)
				{
					hasTrait = true;
				}
			}
			Base.ObjectPool.ReturnToGenericPool<List<ActorHuman>>(actors);
			return hasTrait && base.AutoComplete(count);
		}

		public void OnAssignToBuilding(ActorHuman human, string building)
		{
			// The building type is matched with IsTypeCompatible here, while OnTraitAdded uses
			// building.IsType on the containing building.
			if (!ActorBuilding.IsTypeCompatible(building, this.buildingType) || !human.IsJob(this.job))
			{
				return;
			}
			if (human.Owner != 0)
			{
				return;
			}
			if (human.CheckContainTrait(this.trait))
			{
				ForceProgress(ProgressMax);
			}
		}

		public void OnTraitAdded(string traitAdded, Actor actor)
		{
			ActorHuman human = actor as ActorHuman;
			// Job and owner are checked before the building, so the ActorContaining cast is
			// reached only for player-0 units in the right job.
			if (human == null || !human.IsJob(this.job) || human.Owner != 0)
			{
				return;
			}
				ActorBuilding building = human.ActorContaining as ActorBuilding;
				if (building == null || !building.IsType(this.buildingType))
				{
					return;
				}
				if (traitAdded == this.trait)
				{
					ForceProgress(ProgressMax);
				}
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Actors.States.OnAssignToBuilding -= OnAssignToBuilding;
			Events.Actors.States.OnTraitAdded -= OnTraitAdded;
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("job", typeof(string)));
				inConnectors.Add(new KeyValuePair<string, Type>("building", typeof(string)));
				inConnectors.Add(new KeyValuePair<string, Type>("trait", typeof(string)));
				return inConnectors;
			}
		}

		/// <summary>
		/// Builds the choices for any header starting with "trait": "None", then "Any", then every
		/// trait key in order. Other headers get null. Example: with 5 trait keys the array has 7
		/// entries, and key i sits at index i + 2.
		/// </summary>
		private static string[] GetOverridePredefinedPopups(string header, string param)
		{
			if (!header.StartsWith("trait"))
			{
				return null;
			}
			string[] traitOptions = new string[Base.GameData.Traits.Keys.Length + 2];
			traitOptions[0] = "None";
			traitOptions[1] = "Any";
			for (int i = 0; i < Base.GameData.Traits.Keys.Length; i++)
			{
				traitOptions[i + 2] = Base.GameData.Traits.Keys[i];
			}
			return traitOptions;
		}
	}
}
