/*
 * Action node that sends one or more human actors to a named building room or event position,
 * keeps them there for a set duration, then releases them and finishes. Begin collects the actors,
 * stores the end date, animation and flags, issues orders and starts ticking. Tick first waits
 * until every actor is awaiting orders, then marks arrival, raises the global reached event and
 * starts their wait. Once all actors have moved past waiting, Tick restores visuals, clears
 * behaviours, reassigns workers and ends. The actor list is persisted by actor index.
 */
using Base;
using Base.Events;
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class SendToLocationNode : ActionNode, ITickableNode, IEventNode
	{
		/// <summary>
		/// Holds the actors for the current run. It is filled in Begin or OnGameLoaded and cleared
		/// whenever the node ends.
		/// </summary>
		private List<ActorHuman> units;

		private string repeatCache;

		private string isBuildingCache;

		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("Units", typeof(object)));
				list.Add(new KeyValuePair<string, Type>("building", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("Location", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("Duration", typeof(int)));
				list.Add(new KeyValuePair<string, Type>("AnimationToPlay", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("RepeatAnimation", typeof(bool)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("OnReachedDestination", typeof(Action)),
			new KeyValuePair<string, Type>("Actor", typeof(ActorHuman))
		};

		public SendToLocationNode(NodeData data)
			: base(data)
		{
			units = new List<ActorHuman>();
			repeatCache = base.Name + "_repeat";
			isBuildingCache = base.Name + "_isBuilding";
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["OnReachedDestination"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			units.Clear();
			object unitsObject = GetLinkedObject("Units");
			string building = GetLinkedString("building");
			string location = GetLinkedString("Location");
			int duration = (int)GetLinkedNumber("Duration");
			string animation = GetLinkedString("AnimationToPlay");
			bool repeatAnimation = GetLinkedFlag("RepeatAnimation");
			// The default slots hold the end date (current date plus Duration), the animation name
			// and the reached flag. For example, date 600 with Duration 30 stores 630.
			Save((float)(DayTimeController.FullDate + duration));
			Save(animation);
			SaveFlag(value: false);
			SaveFlag(repeatAnimation, repeatCache);
			// Units may be a List<object>, whose items are each checked, or a single object.
			// Anything that is neither an ActorHuman nor a List<ActorHuman> is dropped.
			if (unitsObject is List<object>)
			{
				foreach (object item in unitsObject as List<object>)
				{
					CheckObject(item);
				}
			}
			else
			{
				CheckObject(unitsObject);
			}
			// With no actors there is nothing to wait for, so the node ends without ticking.
			if (units.Count <= 0)
			{
				ProcessEndSending();
				return;
			}
			// The first actor becomes the value of the Actor output, which GetObject returns.
			Save(units[0]);
			// The building room is tried first. The location is used only when the building name
			// is empty or no room matches it.
			if (!TrySendToBuilding(building) && !TrySendToLocation(location))
			{
				Debug.LogError("Linked object is not EventPosition even ActorBuilding");
				ProcessEndSending();
			}
			else
			{
				NodeThread.Current.SubscribeToEvent(Events.Gameplay.Send.OnReachedDestination, this, OnReachedDestination);
				NodeThread.Current.StartTicking(this);
			}
		}

		private bool TrySendToBuilding(string building)
		{
			if (string.IsNullOrEmpty(building))
			{
				return false;
			}
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			BuildingRoom room = player.Actors.FindBuildingRoom(building);
			if (room == null)
			{
				return false;
			}
			foreach (ActorHuman unit in units)
			{
				// Behaviours are disposed until the actor is idle, so the new orders start from an
				// idle actor.
				while (!unit.IsIdle)
				{
					unit.ClearAndDisposeBehaviour();
				}
				player.Orders.CreateBehaviour(BehaviourType.AwaitingOrders, unit, null, null);
				player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, unit, null, room.Building, room);
			}
			// Marks the destination as a building, which skips the animation and hiding steps
			// while the actors wait.
			SaveFlag(value: true, isBuildingCache);
			return true;
		}

		private bool TrySendToLocation(string location)
		{
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			EventPosition position = EventPosition.GetPosition(location);
			if (position == null)
			{
				return false;
			}
			Transform transform = position.transform;
			foreach (ActorHuman unit in units)
			{
				while (!unit.IsIdle)
				{
					unit.ClearAndDisposeBehaviour();
				}
				player.Orders.CreateBehaviour(BehaviourType.AwaitingOrders, unit, null, null);
				player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, unit);
				player.Orders.CreateBehaviour(BehaviourType.MoveTo, unit, null, null, null, (AIBehaviour.BehaviourParam)transform.position);
			}
			SaveFlag(value: false, isBuildingCache);
			return true;
		}

		private void CheckObject(object objectToCheck)
		{
			if (objectToCheck is List<ActorHuman>)
			{
				List<ActorHuman> list = objectToCheck as List<ActorHuman>;
				for (int i = 0; i < list.Count; i++)
				{
					units.Add(list[i]);
				}
			}
			if (objectToCheck is ActorHuman)
			{
				ActorHuman item = objectToCheck as ActorHuman;
				units.Add(item);
			}
		}

		private void OnReachedDestination()
		{
			// Reacts only when the reached event was raised with this node's Name, which filters
			// out arrivals reported by other nodes.
			if (!(Events.Gameplay.Send.OnReachedDestination.lastParam != base.Name))
			{
				RaiseEvent("OnReachedDestination");
			}
		}

		private void ProcessEndSending()
		{
			units.Clear();
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Send.OnReachedDestination, this);
			End();
		}

		/// <summary>
		/// Each actor sent to a plain location either plays the animation or is hidden when no
		/// animation was given. A repeating animation is held with a bool; otherwise it is fired as
		/// a trigger. Every actor then gets a WaitForTime behaviour.
		/// </summary>
		private void MakeActorsWating()
		{
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			foreach (ActorHuman unit in units)
			{
				LoadFlag(out var isBuilding, isBuildingCache);
				if (!isBuilding)
				{
					Load(out string animation);
					if (!string.IsNullOrEmpty(animation))
					{
						LoadFlag(out var repeat, repeatCache);
						if (repeat)
						{
							unit.Animator.SetBool(animation, value: true);
						}
						else
						{
							unit.Animator.SetTrigger(animation);
						}
					}
					else
					{
						unit.ToggleRenderers(false);
					}
				}
				AIBehaviourWaitForTime waitBehaviour = player.Orders.CreateBehaviour(BehaviourType.WaitForTime, unit) as AIBehaviourWaitForTime;
				Load(out float endDate);
				// The wait is the time left until the stored end date: a stored 630 at date 615
				// gives 15.
				waitBehaviour.WaitTimeInMinutes = (int)endDate - DayTimeController.FullDate;
			}
		}

		public void Tick()
		{
			int awaitingCount = 0;
			LoadFlag(out var reached);
			// After arrival, the node goes on only when every actor's current behaviour is
			// non-null and is no longer WaitForTime. Otherwise it checks again on the next tick.
			if (reached)
			{
				int busyCount = 0;
				foreach (ActorHuman unit in units)
				{
					if (unit.CurrentBehaviour != null && unit.CurrentBehaviour.Type != BehaviourType.WaitForTime)
					{
						busyCount++;
					}
				}
				if (busyCount != units.Count)
				{
					return;
				}
				foreach (ActorHuman unit in units)
				{
					// Actors in the cadaver state are left as they are.
					if (unit.HasState("cadaver"))
					{
						continue;
					}
					LoadFlag(out var isBuilding, isBuildingCache);
					if (!isBuilding)
					{
						Load(out string animation);
						if (!string.IsNullOrEmpty(animation))
						{
							LoadFlag(out var repeat, repeatCache);
							if (repeat)
							{
								unit.Animator.SetBool(animation, value: false);
							}
							else
							{
								unit.Animator.ResetTrigger(animation);
							}
						}
						else
						{
							unit.ToggleRenderers(true);
						}
					}
					while (!unit.IsIdle)
					{
						unit.ClearAndDisposeBehaviour();
					}
					ActorSideDataWorker worker = unit.GetSideData<ActorSideDataWorker>();
					if (worker)
					{
						// Workers who are not doctors are assigned to staff_lodging, while doctors
						// get a null building.
						if (!unit.IsJob("doctor"))
						{
							worker.AssignBuilding("staff_lodging", true);
						}
						else
						{
							worker.AssignBuilding(null, true);
						}
					}
				}
				NodeThread.Current.StopTicking(this);
				ProcessEndSending();
				return;
			}
			foreach (ActorHuman unit in units)
			{
				if (unit.CurrentBehaviour != null && unit.CurrentBehaviour.Type == BehaviourType.AwaitingOrders)
				{
					awaitingCount++;
				}
			}
			// Arrival means every actor's current behaviour is AwaitingOrders. The reached flag is
			// set first, so the next tick takes the release branch.
			if (awaitingCount == units.Count)
			{
				SaveFlag(value: true);
				Events.Gameplay.Send.OnReachedDestination.Invoke(base.Name);
				MakeActorsWating();
			}
		}

		public override object GetObject(string name = "")
		{
			// Returns the actor saved from units[0] in Begin, whatever name is asked for.
			Load<object>(out var value);
			return value;
		}

		public void OnGameLoaded()
		{
			units.Clear();
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			Load(out int count, base.Name + "_actorsCount");
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					Load(out int actorIndex, $"{base.Name}_actorIndex_{i}");
					ActorHuman item = player.Actors.FindActorByIndex(actorIndex) as ActorHuman;
					units.Add(item);
				}
			}
			// Any existing subscription is dropped before subscribing again.
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Send.OnReachedDestination, this);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Send.OnReachedDestination, this, OnReachedDestination);
		}

		public void OnGameSave()
		{
			// Actors are saved by Index under keys built from the node name and list position, so
			// OnGameLoaded rebuilds the list in the same order.
			Save(units.Count, base.Name + "_actorsCount");
			for (int i = 0; i < units.Count; i++)
			{
				Save(units[i].Index, $"{base.Name}_actorIndex_{i}");
			}
		}
	}
}
