/*
 * Base for states that follow a treated injury. On fire, the state reads a relapse chance and the
 * last injury ID from its parameters, forces a coloured outline, and subscribes to the disable and
 * blocker events. While active it tracks the blocker names reported for its actor, and allows
 * countdown only when there is no rehab, no other injury state and no blocker. On disposal, if the
 * human is healthy, not disabled and has PostRehabDecision below 2, it may roll a relapse: an
 * injury of the same type one tier lower, at the same tier or one higher, or death past tier 3.
 * ReappearDispose undoes the outline and the subscriptions.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using static Base.GameData;

namespace FieldHospital
{
	public abstract class ActorStateReappear : ActorStateEffect
	{
		public override bool ShouldCountDownTime
		{
			get
			{
				if (!Actor.HasState("rehab") && !HaveOtherInjuries())
				{
					return blockMakers.Count == 0;
				}
				return false;
			}
		}

		public virtual PlayerHuman PlayerAgent => Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;

		/// <summary>
		/// Both properties read the Injuries row for lastInjury, so lastInjury must be a valid key
		/// whenever a relapse is rolled.
		/// </summary>
		public virtual string InjuryType => Injuries[lastInjury].type;

		public virtual int InjuryTier => Injuries[lastInjury].tier_int;

		public virtual float RelapseChance { get; protected set; }

		public virtual Color outlineColor => Color.red;

		private ActorHuman Human => Actor as ActorHuman;

		public string lastInjury;

		/// <summary>
		/// Blocker names currently reported for this actor, kept without duplicates. OnFire creates
		/// or clears the list, so it must run before any blocker event or load reaches
		/// BlockerChanger.
		/// </summary>
		protected List<string> blockMakers;

		protected override void OnDispose()
		{
			if (!Actor.HasState("disability") && Human.IsHealthy() && (int)Actor.GetParam("PostRehabDecision") < 2)
			{
				TryCreateRelapse();
			}
			ReappearDispose();
		}

		protected virtual void ReappearDispose()
		{
			(Actor as ActorHuman).UnitOutline.RemovedForcedOutline();
			Events.Actors.States.OnBecomeDisabled -= OnBecomeDisabled;
			Events.Actors.States.OnChangedBlocker -= BlockerChanger;
			blockMakers.Clear();
		}

		protected virtual void TryCreateRelapse()
		{
			// The integer Random.Range returns 0–99, so a RelapseChance of 100 always relapses and
			// 0 never does.
			float relapseRoll = Random.Range(0, 100);
			if (RelapseChance > relapseRoll)
			{
				float tierRoll = Random.Range(0, 100);
				// With lower_tier 0.2 and same_tier 0.5, a tier roll of 15 lowers the tier, 60
				// keeps it and 80 raises it.
				if (tierRoll <= Etc.reappear_chance.lower_tier_float * 100f)
				{
					ChangeInjuryTier(-1);
				}
				else if (tierRoll > Etc.reappear_chance.lower_tier_float * 100f && tierRoll <= (Etc.reappear_chance.lower_tier_float + Etc.reappear_chance.same_tier_float) * 100f)
				{
					ChangeInjuryTier(0);
				}
				else
				{
					ChangeInjuryTier(1);
				}
			}
		}

		protected override void OnRareUpdate(int count)
		{
			if (!Human.UnhealthyOrInRehab)
			{
				State.remainingTime += count;
			}
		}

		protected override void OnFire(List<string> parameters)
		{
			if (blockMakers == null)
			{
				blockMakers = new List<string>();
			}
			else
			{
				blockMakers.Clear();
			}
			if (parameters != null)
			{
				// Missing entries fall back to a relapse chance of 100 and physical_1. Null
				// parameters leave both values unchanged.
				RelapseChance = ((parameters.Count > 0) ? float.Parse(parameters[0]) : 100f);
				lastInjury = ((parameters.Count > 1) ? parameters[1] : "physical_1");
			}
			Human.UnitOutline.ForceOutline(outlineColor);
			Events.Actors.States.OnBecomeDisabled += OnBecomeDisabled;
			Events.Actors.States.OnChangedBlocker += BlockerChanger;
		}

		protected virtual void OnBecomeDisabled(ActorHuman actor)
		{
			if (actor == Actor)
			{
				Actor.RemoveState(Type);
			}
		}

		protected virtual void ChangeInjuryTier(int levelDifference)
		{
			// Tiers below 1 are raised to 1, and a tier past 3 kills the actor through
			// CriticalTime instead of adding an injury. A tier 3 injury rolled +1 therefore kills,
			// while a tier 1 injury rolled -1 relapses at tier 1.
			int newTier = InjuryTier + levelDifference;
			if (newTier <= 0)
			{
				newTier = 1;
			}
			if (newTier > 3)
			{
				CriticalTime();
				return;
			}
			string match = Injuries.GetMatch("type", InjuryType, "tier", ConvertIntTier(newTier));
			Actor.AddState(match);
		}

		protected virtual string ConvertIntTier(int tier)
		{
			return tier switch
			{
				2 => "2", 
				3 => "3", 
				_ => "1", 
			};
		}

		protected virtual void CriticalTime()
		{
			Actor.KillActor();
		}

		private bool HaveOtherInjuries()
		{
			foreach (string key in Injuries.Keys)
			{
				if (Actor.HasState(key))
				{
					return true;
				}
			}
			return false;
		}

		protected void BlockerChanger(Actor actor, string name, bool isBlocker)
		{
			// Only events for this actor count; adding a name already present does nothing, and
			// removing an absent name does nothing.
			if (!(Actor != actor))
			{
				if (isBlocker)
				{
					if (!blockMakers.Contains(name))
					{
						blockMakers.Add(name);
					}
				}
				else if (blockMakers.Contains(name))
				{
					blockMakers.Remove(name);
				}
			}
		}

		public override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["RelapseChance"] = SerializationHelper.SerializeFloat(RelapseChance);
			container["lastInjury"] = lastInjury;
			container["blockersCount"] = blockMakers.Count.ToString();
			for (int i = 0; i < blockMakers.Count; i++)
			{
				container["blockMaker" + i] = blockMakers[i];
			}
		}

		public override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			if (container.TryGetValue("RelapseChance", out var savedValue))
			{
				RelapseChance = SerializationHelper.DeserializeFloat(savedValue);
			}
			if (container.TryGetValue("lastInjury", out savedValue))
			{
				lastInjury = savedValue;
			}
			// Restored names go through BlockerChanger, so duplicate names in the saved data
			// collapse into one.
			if (container.TryGetValue("blockersCount", out savedValue) && int.TryParse(savedValue, out var blockersCount))
			{
				for (int i = 0; i < blockersCount; i++)
				{
					BlockerChanger(Actor, container["blockMaker" + i], isBlocker: true);
				}
			}
		}
	}
}
