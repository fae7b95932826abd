/*
 * Waits for a squad to come back to its root segment and then fires OnReturnToHospital. Begin
 * saves the linked squad and subscribes to location-reached events before ending, so the output is
 * raised later from the event handler; OnGameLoaded registers the same handler again after a load.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class OnReturnToHospitalNode : ActionNode, IEventNode
	{
		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("squad", typeof(object)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("OnReturnToHospital", typeof(Action)));
				return list;
			}
		}

		public OnReturnToHospitalNode(NodeData data)
			: base(data)
		{
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["OnReturnToHospital"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			ActorHuman response = GetLinkedObject("squad") as ActorHuman;
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnReturnToHospital);
			Save(response, "");
			End();
		}

		private void OnReturnToHospital()
		{
			Actor lastParam = Events.Gameplay.Scouting.OnLocationReached.lastParam;
			ActorHuman load;
			base.Load<ActorHuman>(out load);
			// Events for other actors are ignored; only the squad saved in Begin passes.
			if (!(lastParam != load))
			{
				ActorSideDataScout sideData = load.GetSideData<ActorSideDataScout>();
				// Fires when the squad has no current segment or stands on the root segment; a
				// squad reaching any other segment leaves the subscription in place for the next
				// event.
				if (!(sideData.CurrentSegment != null) || sideData.CurrentSegment.IsRootSegment)
				{
					NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLocationReached, this);
					RaiseEvent("OnReturnToHospital");
				}
			}
		}

		public void OnGameLoaded()
		{
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnReturnToHospital);
		}

		public void OnGameSave()
		{
		}
	}
}
