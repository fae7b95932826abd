/*
 * Publishes a scouting mission and tracks it through the saved states "Initial", "Started" and
 * "Reached". Begin unlocks the mission, saves Initial and waits for a scouting start whose mission
 * is this node's SerializationPath. That start saves Started and the primary scout and switches to
 * waiting for the finish, which saves Reached and raises OnDestinationReached. OnGameLoaded
 * rebuilds the mission and resumes listening according to the saved state.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class ScoutQuestNode : ActionNode, IEventNode
	{
		private ScoutingMissionData data;

		public ScoutQuestNode(NodeData data)
			: base(data)
		{
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
			MakeScoutingMission();
			string response;
			base.Load(out response);
			// A saved "Reached", or any other value, matches no case, so no listener is
			// registered.
			switch (response)
			{
			case "Initial":
				NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnStart, this, OnScoutingStart);
				break;
			case "Started":
				NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnScoutingReached);
				break;
			}
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["OnDestinationReached"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			MakeScoutingMission();
			Save("Initial", "");
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnStart, this, OnScoutingStart);
			End();
		}

		public void MakeScoutingMission()
		{
			// The data object is created once, and its fields are overwritten from the links on
			// every call.
			if (data == null)
			{
				data = new ScoutingMissionData();
			}
			data.title = GetLinkedString("title");
			data.description = GetLinkedString("description");
			data.minScouts = (int)GetLinkedNumber("minScouts");
			data.requiresDog = GetLinkedFlag("requiresDog");
			data.region = GetLinkedString("region");
			data.segment = GetLinkedString("segment");
			GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest(SerializationPath, data.title, data.description, data.minScouts, data.requiresDog, data.region, data.segment));
		}

		public override object GetObject(string name = "")
		{
			ActorHuman load;
			base.Load<ActorHuman>(out load);
			return load;
		}

		private void OnScoutingStart()
		{
			AIBehaviourScout lastParam = Events.Gameplay.Scouting.OnStart.lastParam;
			if (!(lastParam.Mission != SerializationPath))
			{
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnStart, this);
				NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnScoutingReached);
				Save("Started", "");
				// GetObject later loads the scout saved here.
				Save(lastParam.PrimaryScout, "");
			}
		}

		private void OnScoutingReached()
		{
			if (!(Events.Gameplay.Scouting.OnFinish.lastParam != SerializationPath))
			{
				NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnFinish, this);
				Save("Reached", "");
				RaiseEvent("OnDestinationReached");
			}
		}
	}
}
