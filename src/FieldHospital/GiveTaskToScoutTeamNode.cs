/*
 * Sends a squad on a scouting mission and reports how it ends. Begin stores the linked squad,
 * listens for the scouting finish and cancel events, and checks for a scout tent, for scout data
 * on the squad and for a destination in the target region. It then unlocks a mission keyed by this
 * node's SerializationPath and hands the squad to the tent's scouting loop. The node ends at once;
 * OnFinish and OnCancel raise their outputs later, when an event names this mission.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class GiveTaskToScoutTeamNode : ActionNode, IEventNode
	{
		public GiveTaskToScoutTeamNode(NodeData data)
			: base(data)
		{
		}

		public void OnGameLoaded()
		{
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnFinish);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnMissionCancel, this, OnCancel);
		}

		public void OnGameSave()
		{
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["OnTimerEnd"] = new List<Action>();
			_events["OnFinish"] = new List<Action>();
			_events["OnCancel"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			ActorHuman response = GetLinkedObject("squad") as ActorHuman;
			string mission = GetLinkedString("mission");
			string region = GetLinkedString("region");
			string segment = GetLinkedString("segment");
			// Stored so that OnCancel and GetObject can find the same squad later.
			Save(response, "");
			// These subscriptions are made before the checks below, so the listeners stay
			// registered even when Begin ends early.
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnFinish);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnMissionCancel, this, OnCancel);
			PlayerHuman playerHuman = Base.PlayersManager.GetPlayerAgent() as PlayerHuman;
			ActorBuilding actorBuilding = playerHuman.Actors.FindBuilding("scout_tent");
			if (actorBuilding == null)
			{
				End();
				return;
			}
			if (response.GetSideData<ActorSideDataScout>() == null)
			{
				End();
				return;
			}
			if (GlobalMapManager.GetDummyDestinationForMission(GlobalMapManager.FindSegment(region, segment).ParentRegion.name) == null)
			{
				End();
				return;
			}
			// The mission string serves as both title and description, with a minimum of one scout
			// and no dog required.
			GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest(SerializationPath, mission, mission, 1, false, region, segment));
			AIBehaviourScoutingLoop aIBehaviourScoutingLoop = actorBuilding.CurrentBehaviour as AIBehaviourScoutingLoop;
			if (aIBehaviourScoutingLoop == null)
			{
				End();
				return;
			}
			aIBehaviourScoutingLoop.SendToMission(SerializationPath, response);
			End();
		}

		private void OnFinish()
		{
			if (!(Events.Gameplay.Scouting.OnFinish.lastParam != SerializationPath))
			{
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnMissionCancel, this);
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnFinish, this);
				RaiseEvent("OnFinish");
			}
		}

		private void OnCancel()
		{
			ActorHuman load;
			base.Load<ActorHuman>(out load);
			// Both values must match: the cancelled squad must be the saved one and the mission
			// must be this node's path.
			if (!(Events.Gameplay.Scouting.OnMissionCancel.lastParam2 != load || Events.Gameplay.Scouting.OnMissionCancel.lastParam1 != SerializationPath))
			{
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnMissionCancel, this);
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnFinish, this);
				RaiseEvent("OnCancel");
			}
		}

		public override object GetObject(string name = "")
		{
			ActorHuman load;
			base.Load<ActorHuman>(out load);
			return load;
		}
	}
}
