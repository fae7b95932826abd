/*
 * Counts wounded who are in a rehab tent in rehab state; with onlyWaiting set, only those with at
 * most 1 remaining rehab time count. A param modifier named "lockedTriggerAssigment" set to 1
 * marks a wounded as already counted, so no one adds progress twice. Units already present are
 * counted by AutoComplete. After that, progress rises on entry or on starting to wait, and falls
 * by one when a counted unit finishes rehab, which also clears its mark.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class GameEventTriggerWoundedsInRehab : GameEventTrigger
	{
		private bool onlyWaiting;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.WoundedsInRehab; } }

		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			this.onlyWaiting = source.GetBool("onlyWaiting");
			// Events are subscribed only when the patients already present do not complete the
			// trigger.
			if (!AutoComplete())
			{
				Events.ActorsHolder.OnEnter += OnEnterNewWounded;
				Events.Gameplay.Wounded.OnRehabFinished += OnRehabFinished;
				Events.Gameplay.Wounded.OnWaitingAfterRehab += OnStartWaitinfForDecision;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.ActorsHolder.OnEnter -= OnEnterNewWounded;
			Events.Gameplay.Wounded.OnRehabFinished -= OnRehabFinished;
			Events.Gameplay.Wounded.OnWaitingAfterRehab -= OnStartWaitinfForDecision;
		}

		protected override bool AutoComplete(int count = 1)
		{
			int patientsInRehab = GetPatientsInRehab();
			// The count is capped at ProgressMax before being passed on. Example: 7 patients with
			// ProgressMax 5 pass 5.
			if (patientsInRehab > ProgressMax)
			{
				patientsInRehab = (int)ProgressMax;
			}
			return base.AutoComplete(patientsInRehab);
		}

		private int GetPatientsInRehab()
		{
			PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			int count = 0;
			foreach (ActorHuman wounded in player.WoundedActors.Container)
			{
				if (wounded.ActorContaining == null)
				{
					continue;
				}
				if (CheckWounded(wounded.ActorContaining.Holder, wounded))
				{
					count++;
					// Each counted wounded is marked at once, so a later enter or waiting event
					// for the same unit is ignored by CheckWounded.
					wounded.SetParamModifier("lockedTriggerAssigment", 1f);
				}
			}
			return count;
		}

		private void OnEnterNewWounded(ActorHolder holder, ActorHuman human)
		{
			if (!CheckWounded(holder, human))
			{
				return;
			}
			ChangeProgress(1f);
			human.SetParamModifier("lockedTriggerAssigment", 1f);
		}

		private bool CheckWounded(ActorHolder holder, ActorHuman human)
		{
			// The checks run in order: not already marked, in a building, that building is
			// "rehab_tent", the unit has the "rehab" state, and, if onlyWaiting, remaining rehab
			// time is 1 or less. The first failing check returns false.
			if (human.GetParam("lockedTriggerAssigment") == 1f)
			{
				return false;
			}
			if (holder.Building == null)
			{
				return false;
			}
			if (holder.Building.TypeNoTier != "rehab_tent")
			{
				return false;
			}
			if (!human.HasState("rehab"))
			{
				return false;
			}
			if (this.onlyWaiting && (human.GetStateOfType("rehab") as ActorStateRehab).State.RemainingTime > 1)
			{
				return false;
			}
			return true;
		}

		private void OnRehabFinished(ActorHuman human)
		{
			// Only units this trigger marked as counted take progress back, so unmarked units
			// finishing rehab change nothing.
			if (human.GetParam("lockedTriggerAssigment") != 1f)
			{
				return;
			}
			ChangeProgress(-1);
			human.SetParamModifier("lockedTriggerAssigment", 0f);
		}

		private void OnStartWaitinfForDecision(ActorHuman human)
		{
			// Waiting units are counted here only in onlyWaiting mode. Otherwise they were already
			// counted on entering the tent.
			if (!this.onlyWaiting)
			{
				return;
			}
			if (human.GetParam("lockedTriggerAssigment") == 1f)
			{
				return;
			}
			ChangeProgress(1f);
			human.SetParamModifier("lockedTriggerAssigment", 1f);
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("count", typeof(int)));
				inConnectors.Add(new KeyValuePair<string, Type>("onlyWaiting", typeof(bool)));
				return inConnectors;
			}
		}
	}
}
