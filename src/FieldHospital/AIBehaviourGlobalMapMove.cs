/*
 * Moves a scout party or a vehicle between the base and a global-map segment in three ordered
 * parts. First the actors reach a dummy destination building: humans walk into it and must also
 * spend 60 seconds of frame time, while a vehicle at the root or at no segment follows a spline.
 * Next, in-game time is added to timeMoved until it reaches totalTime, which OnFire computes from
 * the scout side data's current and target segments. Finally, arrival at a non-root segment
 * completes at once, while a trip to the root sends humans to the scout tent or the vehicle back
 * along a spline. The target segment is parameters[0] and the building is sideTargets[0];
 * OnDispose clears the counters so a pooled instance starts from zero.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FieldHospital
{
    public class AIBehaviourGlobalMapMove : AIBehaviour
    {
	    public override BehaviourType	Type { get { return BehaviourType.GlobalMapMove; } }
	    
	    /// <summary>
	    /// Travel duration from GlobalMapManager.CalculateMovementTimeToForActor, set in OnFire.
	    /// </summary>
	    float totalTime;
	    /// <summary>
	    /// In-game time added up by Part2 from DayTimeController.TimeFlowDeltaTime.
	    /// </summary>
	    float timeMoved;
	    /// <summary>
	    /// Frame time (Time.deltaTime) a human party has spent in Part1; Part1 needs it to reach
	    /// 60.
	    /// </summary>
	    float timeMovedToGlobalMap;

	    ActorBuilding DummyDestination
	    {
		    get { return sideTargets[0] as ActorBuilding; }
	    }
	    public GlobalMapRegionSegment TargetSegment
	    {
		    get { return parameters[0] as GlobalMapRegionSegment; }
	    }

	    public float Progress
		{
		    get
		    {
			    // With totalTime at 0, the ratio is NaN at first and becomes infinity once
			    // timeMoved grows, so Part2 ends on the first Update that adds time.
			    return timeMoved / totalTime;
		    }
	    }
	    
	    public int RemainingTime
	    {
		    get
		    {
			    // The cast truncates toward zero, e.g. 10.7 - 3.2 gives 7.
			    return (int)(totalTime - timeMoved);
		    }
	    }

	    public float TimeMoved
	    {
		    get
		    {
			    // Adds in-game travel time to the Part1 frame time, which come from two different
			    // clocks.
			    return timeMoved + timeMovedToGlobalMap;
		    }
	    }
	    
		//		Part 1: Move to dummy destination site ---------------------
		class Part1_MoveToDummyDestination : Part<AIBehaviourGlobalMapMove>
		{
			public override void	Fire()
			{
				base.Fire();

				if (GameSave.LoadPending) return;

				// AutoComplete stays true only if every human is already inside a building whose
				// TypeNoTier matches the dummy destination; each human outside such a building and
				// each vehicle clears it.
				AutoComplete = true;

				for (int i = 0; i < Behaviour.actors.Count; i++)
				{
					if (Behaviour.actors[i] is ActorHuman human)
					{
						if (!(human.ActorContaining is ActorBuilding building) || building.TypeNoTier != Behaviour.DummyDestination.TypeNoTier)
						{
							Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, human, null, Behaviour.DummyDestination);
							AutoComplete = false;
							// The speed cheat marks the 60 seconds as spent and warps the human
							// straight to the building's door.
							if (DebugConsole.GetCheat("iamspeed") > 0)
							{
								Behaviour.timeMovedToGlobalMap = 60f;
								WarpActorToDummySpot(human);
							}
						}
					}
					else if (Behaviour.actors[i] is ActorVehicle car)
					{
						AutoComplete = false;
						var scoutingComponent = car.GetSideData<ActorSideDataScout>();
						// A vehicle is only sent along the spline when it is at no segment or at
						// the root and its target is not the root; otherwise it gets no order
						// here.
						if (scoutingComponent.CurrentSegment == null || scoutingComponent.CurrentSegment == GlobalMapManager.RootSegment)
						{
							if (scoutingComponent.TargetSegment != GlobalMapManager.RootSegment)
							{
								var param = ObjectPool.GetFromGenericPool<List<AIBehaviour.BehaviourParam>>();
								
								var spline = GlobalMapManager.GetSplineToDummyDestination(Behaviour.TargetSegment.ParentRegion.name, false);
								param.Add(0.1f);
								param.Add(spline.GetTotalLength());
								Behaviour.OrderActor(BehaviourType.MoveBySpline, car, null, null, spline);
								
								ObjectPool.ReturnToGenericPool(param);
							}
						}
					}
				}
			}
			
			public override void	Dispose()
			{
				base.Dispose();
				
			}
			
			public override bool	IsFinished()
			{

				if (Behaviour.actors[0] is ActorHuman)
				{
					// A human party needs its ordered moves finished and at least 60 seconds
					// counted in Update; vehicles only need to be back.
					return ActorsBackToBehaviour && Behaviour.timeMovedToGlobalMap >= 60f;
				}
				return ActorsBackToBehaviour;
			}
			public override void	RareUpdate() {}
			public override void	Update()
			{
				// Frames with no elapsed time, such as paused ones, add nothing.
				if (Mathf.Approximately(Time.deltaTime, 0f)) return;
				
				var human = Behaviour.actors[0] as ActorHuman;

				if (human == null)
				{
					return;
				}
				// Compute time
				Behaviour.timeMovedToGlobalMap += Time.deltaTime;
				// From 59 seconds on, the human is warped to the door every frame, one second
				// before the 60-second check in IsFinished can pass.
				if (Behaviour.timeMovedToGlobalMap >= 59)
				{
					WarpActorToDummySpot(human);
				}
			}

			private void WarpActorToDummySpot(ActorHuman human)
			{
				// Uses the door closest to the human; if none is returned, no warp happens.
				HolderDoor doorToWarp = Behaviour.DummyDestination.Holder.GetClosestDoor(human.transform.position);
				if (doorToWarp)
				{
					human.Warp(doorToWarp.EntryPoint);
				}
			}
		}
		
		//		Part 2: go to global map ---------------------
		class Part2_MoveToSegment : Part<AIBehaviourGlobalMapMove>
		{
			public override void	Fire()
			{
				base.Fire();
				
				ActorVehicle vehicle = Behaviour.GetMainActor() as ActorVehicle;
				// Only a vehicle main actor is moved to the world origin; for humans the cast
				// yields null and nothing happens.
				vehicle?.Warp(Vector3.zero);
			}
			
			public override bool	IsFinished()
			{
				if (Behaviour.Progress >= 1f)
				{
					return true;
				}
				return false;
			}
			public override void	RareUpdate() {}
			public override void	Update()
			{
				// The speed cheat scales in-game time by 120, e.g. 0.5 becomes 60.
				float timePassesSinceLastCheck = DayTimeController.TimeFlowDeltaTime;
				if (DebugConsole.GetCheat("iamspeed") > 0)
				{
					timePassesSinceLastCheck *= 120f;
				}
				
				Behaviour.timeMoved += timePassesSinceLastCheck;
			}
		}
		
		//		Part 3: come back to base ---------------------
		class Part3_BackFromMap : Part<AIBehaviourGlobalMapMove>
		{
			public override void	Fire()
			{
				base.Fire();

				if (GameSave.LoadPending) return;
				
				// Arrival at a non-root segment ends the move here: the scout data is notified and
				// AutoComplete is set, with no trip back to the dummy destination.
				if (!Behaviour.TargetSegment.IsRootSegment)
				{
					var component = Behaviour.GetMainActor().GetSideData<ActorSideDataScout>();
					if (component != null)
					{
						component.OnArriveToSegment();
					}
					
					// Depot doesn't need to come back to dummy destination
					AutoComplete = true;
					return;
				}
				
				if (Behaviour.actors[0] is ActorHuman)
				{
					var tent = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors
					                                                    .FindBuilding("scout_tent");
					// Each human of this behaviour that enters the tent is reported to its scout
					// data through EnteredHolder; the subscription lasts until Dispose.
					Events.ActorsHolder.OnEnter.Subscribe(EnteredHolder);
					for (int i = 0; i < Behaviour.actors.Count; i++)
					{
						var human = Behaviour.actors[i] as ActorHuman;
						// Return to base
						Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, human, null, tent);
						if (DebugConsole.GetCheat("iamspeed") > 0)
						{
							HolderDoor door = tent.Holder.GetClosestDoor(human.transform.position);
							if (door)
							{
								human.Warp(door.EntryPoint);
							}
						}
					}
					return;
				}
				
				if (Behaviour.actors[0] is ActorVehicle depotTruck )
				{
					// Return to base
					var param = ObjectPool.GetFromGenericPool<List<AIBehaviour.BehaviourParam>>();
					
					// Requests the spline with true, where Part1 passed false for the outbound
					// trip.
					var spline = GlobalMapManager.GetSplineToDummyDestination(Behaviour.TargetSegment.ParentRegion.name, true);
					param.Add(0.1f);
					param.Add(spline.GetTotalLength());
					Behaviour.OrderActor(BehaviourType.MoveBySpline, depotTruck, null, null, spline);
					
					// Return scout whose on depot truck to loading pos
					var component = Behaviour.GetMainActor().GetSideData<ActorSideDataScout>();
					if (component != null)
					{
						component.OnArriveToSegment();
					}
					    
					// The return event fires as soon as the return order is issued, not when the
					// truck arrives.
					Events.Gameplay.Scouting.OnDepotTruckReturned.Invoke(Behaviour.TargetSegment.ParentRegion.name, depotTruck);

					ObjectPool.ReturnToGenericPool(param);
				}
			}

			private void EnteredHolder(ActorHolder holder, ActorHuman human)
			{
				var tent = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuilding("scout_tent");
				// Only entries into the player's scout tent by humans of this behaviour count; the
				// tent is looked up again on every event.
				if (holder.Building == tent)
				{
					if (Behaviour.actors.Contains(human))
					{
						var component = human.GetSideData<ActorSideDataScout>();
						if (component != null)
						{
							component.OnArriveToSegment();
						}
					}
				}
			}
			
			public override void	Dispose()
			{
				base.Dispose();
				// Unsubscribes in every case, including when Fire took a branch that never
				// subscribed.
				Events.ActorsHolder.OnEnter.Unsubscribe(EnteredHolder);
			}
			
			public override bool	IsFinished()
			{
				return ActorsBackToBehaviour;
			}
			public override void	RareUpdate() {}
			public override void	Update() {}
		}

		public AIBehaviourGlobalMapMove()
		{
			AddPart(new Part1_MoveToDummyDestination());
			AddPart(new Part2_MoveToSegment());
			AddPart(new Part3_BackFromMap());
		}

		protected override bool OnFire()
		{
			var data = GetMainActor().GetSideData<ActorSideDataScout>();

			if (data == null)
			{
				return false;
			}

			// Fails without scout data or a target. With no parameters, the target comes from the
			// scout data and becomes parameters[0]; with one, the given segment is pushed into the
			// scout data, so both agree before totalTime is calculated.
			if (parameters.Count == 0)
			{
				if (data.TargetSegment == null)
				{
					return false;
				}
				parameters.Add(data.TargetSegment);
			}
			else
			{
				data.SetTargetSegment(TargetSegment);
			}
			totalTime = GlobalMapManager.CalculateMovementTimeToForActor(actors[0],data.CurrentSegment,data.TargetSegment);
			return true;
		}
		
		protected override void OnDispose()
		{
			// totalTime is left as is, because the next OnFire computes it again.
			timeMoved = 0f;
			timeMovedToGlobalMap = 0f;
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);

			container["TimeMoved"] = SerializationHelper.SerializeFloat(timeMoved);
			container["TimeMovedToGlobalMap"] = SerializationHelper.SerializeFloat(timeMovedToGlobalMap);
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			timeMoved = SerializationHelper.DeserializeFloat(container["TimeMoved"]);
			// TimeMovedToGlobalMap is optional: without that key the field keeps its current
			// value, while a missing TimeMoved key throws KeyNotFoundException.
			if (container.TryGetValue("TimeMovedToGlobalMap",out string value))
			{
				timeMovedToGlobalMap = SerializationHelper.DeserializeFloat(value);
			}
		}

    }
}
