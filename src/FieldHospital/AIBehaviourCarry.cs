/*
 * Runs a carry job in which a main carrier, optionally joined by a human helper, walks to a human
 * target, takes it into its own holder, carries it to a building, a vehicle or a ground point,
 * puts it into a slot there and then releases the helper. The constructor queues seven parts that
 * run in that order, and every part reads the shared lists actors, targets, sideTargets,
 * parameters and structParams through the properties below. OnFire checks the inputs, chooses the
 * slot type and reserves a given slot. The carriers are slowed once the target is picked up and
 * restored at the end. Part5 can redirect the carry to a cemetery if the target dies on the way.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;
using static Base.GameData;

using GameData = Base.GameData;

namespace FieldHospital
{

	public class AIBehaviourCarry : AIBehaviour
	{
		/// <summary>
		/// Set from the target's health when the behaviour fires, so that Part5 runs its death
		/// handling once only, at the moment a living target dies mid-carry.
		/// </summary>
		private bool _carryingCadaver = false;
		/// <summary>
		/// Slot type passed to FindEmptySlot and ActorEnter when the target is put down in Part6.
		/// </summary>
		SlotType TargetSlotType;

		public override BehaviourType Type => BehaviourType.Carry;
		protected override OnTargetDeath OnTargetDeathEffect => OnTargetDeath.Nothing;

		/// <summary>
		/// Reads actors[0] with no count check, so every part assumes at least one actor.
		/// </summary>
		public ActorMovable MainCarrier => actors[0] as ActorMovable;
		public ActorHuman Helper => actors.Count <= 1 ? null : actors[1] as ActorHuman;
		public ActorHuman CarryTarget => targets.Count <= 0 ? null : targets[0] as ActorHuman;
		public ActorBuilding CarryDestination => sideTargets.Count <= 0 ? null : sideTargets[0] as ActorBuilding;
		/// <summary>
		/// Reads the same sideTargets[0] entry as CarryDestination, cast to a vehicle instead of a
		/// building.
		/// </summary>
		public ActorVehicle CarryDestinationVehicle => sideTargets.Count <= 0 ? null : sideTargets[0] as ActorVehicle;
		/// <summary>
		/// structParams[0] is the ground drop point that is used when there is no building or
		/// vehicle. Part1 appends the carrier's start position, which becomes StartPoint at index 1
		/// when a drop point is already at index 0.
		/// </summary>
		public Vector3 CarryPoint => structParams.Count <= 0 ? Vector3.zero : structParams[0].Vector3;
		public HolderSlot TargetSlot => parameters.Count <= 0 ? null : parameters[0] as HolderSlot;
		public Vector3 StartPoint => structParams.Count <= 1 ? Vector3.zero : structParams[1].Vector3;
		public float PercentageOfWay => GetWayPercentage();

		/// <summary>
		/// The parts run in the order they are added here, so reordering these calls changes the
		/// carry sequence.
		/// </summary>
		public AIBehaviourCarry()
		{
			AddPart(new Part1_LeaveInitialHolder());
			AddPart(new Part2_MoveToTarget());
			AddPart(new Part3_CombineActors());
			AddPart(new Part4_FetchTarget());
			AddPart(new Part5_CarryTargetToDestination());
			AddPart(new Part6_PutTargetIntoSlot());
			AddPart(new Part7_SplitActors());
		}

		/// <summary>
		/// Returns false, which makes firing fail, when there is no target, or when there is no
		/// building destination, no slot parameter and no point.
		/// </summary>
		protected override bool OnFire()
		{
		    if (CarryTarget == null)
				return false;
			if (CarryDestination == null && parameters.Count == 0 && structParams.Count == 0)
				return false;

			// Only health counts here. The local flag below also treats the cadaver state as dead
			// when it picks the slot type.
			_carryingCadaver = CarryTarget.Health <= 0;
			bool deadattarget = (CarryTarget.Health <= 0 || CarryTarget.HasState(GameAssetData.DataBuildingState.cadaver));

			// With a given slot, a dead target always gets Dead, whatever the slot's own type.
			// Overflow and Worker slots keep their type, and every other type becomes Patient. For
			// example, a living target sent to a Worker slot gets Worker, and a dead one gets
			// Dead.
			if (TargetSlot != null)
			{
				if (deadattarget)
					TargetSlotType = SlotType.Dead;
				else if (TargetSlot.Type == SlotType.HolderCapacityOverflow)
					TargetSlotType = SlotType.HolderCapacityOverflow;
				else if (TargetSlot.Type == SlotType.Worker)
					TargetSlotType = SlotType.Worker;
				else
					TargetSlotType = SlotType.Patient;
				// Holds the slot for this target during the carry. Part5 unreserves it if the
				// target dies.
				TargetSlot.Reserve(CarryTarget);

			}
			else
			{
				// Without a slot, a dead target gets Dead, staff lodging gets Worker, and every
				// other building, or no building, gets Patient.
				TargetSlotType = deadattarget ? SlotType.Dead 
						: CarryDestination != null && CarryDestination.IsType(GameAssetData.DataBuildingType.staff_lodging) ? SlotType.Worker : SlotType.Patient;
			}

			// When a save is loading, speeds are reset. If the saved part index is 4, the carrying
			// penalty that Part4_FetchTarget normally applies is applied again.
			if (GameSave.LoadPending)
			{
				ResetMovementSpeed();

				if (CurrentPart == 4)
				{
					ApplyMovementPenalty();
				}
			}
			return true;
		}

		protected override void OnDispose() { }

		/// <summary>
		/// Stores the target slot under the key "Slot". ApplyCustomSerializationData appends it
		/// back to parameters, where TargetSlot reads index 0.
		/// </summary>
		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			if (TargetSlot != null)
			{
				container["Slot"] = SerializationHelperFH.SerializeHolderSlot(TargetSlot);
			}
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			if (container.TryGetValue("Slot", out string slot))
			{
				parameters.Add(SerializationHelperFH.DeserializeHolderSlot(slot));
			}
		}

		protected override void OnRemoveTarget(Actor target)
		{
			base.OnRemoveTarget(target);

		}

		/// <summary>
		/// Only the main carrier's speed is set, because the helper rides inside its holder during
		/// the carry. Example: with no velocity_load value and no helper the factor is 0.2. A medic
		/// morale modifier of 80 gives 0.8, and a move_speed of 0 is treated as 1. The result is
		/// 0.2 × 0.8 × 1 = 0.16.
		/// </summary>
		void ApplyMovementPenalty()
		{
			float movemodif = GameData.Units[MainCarrier.Job].GetFloat(DataRow_Units.Attributes.velocity_load);

			if (Mathf.Approximately(movemodif, 0))
			{
				movemodif = 0.6f;
				if (Helper == null) // if single carrier then slower speed 
					movemodif = 0.2f;
			}
			// Casts the main carrier to ActorHuman with no null check.
			float nimbleness = (MainCarrier as ActorHuman).GetParam(DataRow_Morale.InfoField.move_speed);
			nimbleness = Mathf.Approximately(nimbleness, 0.0f) ? 1.0f : nimbleness;
			movemodif *= GetMovementBaseModifier() * nimbleness;
			MainCarrier.SetMovementSpeed(movemodif);
		}

		/// <summary>
		/// Gives both carriers the plain morale-based speed, undoing ApplyMovementPenalty.
		/// </summary>
		void ResetMovementSpeed()
		{
			float movemodif = GetMovementBaseModifier();

			MainCarrier.SetMovementSpeed(movemodif);
			if (Helper)
				Helper.SetMovementSpeed(movemodif);
		}

		/// <summary>
		/// Turns the medic morale modifier into a factor, so 100 gives 1.0. A carrier that is not
		/// human always gets 1.0.
		/// </summary>
		float GetMovementBaseModifier()
		{
			ActorHuman mover = MainCarrier as ActorHuman;

			if (mover != null)
			{
				return mover.GetMoraleModifier(GameData.Morale.medic) / 100f;
			}
			return 1.0f;
		}

		/// <summary>
		/// Gives the remaining flat distance as a percentage of the start-to-destination distance.
		/// It starts near 100 and falls as the carrier nears the goal. Example: a start 20 units
		/// away and a carrier now 5 away gives 25. A destination position of exactly Vector3.zero
		/// counts as no destination and yields 0. Near-zero distances are replaced by 1, so
		/// arriving on a 20-unit trip gives 5, not 0.
		/// </summary>
		float GetWayPercentage()
		{
			float dist = 0.0f;
			Vector3 targetPoint = CarryDestination != null ? CarryDestination.transform.position : Vector3.zero;
			if (targetPoint == Vector3.zero)
				targetPoint = CarryDestinationVehicle != null ? CarryDestinationVehicle.transform.position : Vector3.zero;

			if (targetPoint != Vector3.zero)
			{
				float totalDist = StartPoint.FlatDistanceTo(targetPoint);
				float nowDist = MainCarrier.transform.position.FlatDistanceTo(targetPoint);
				if (Mathf.Approximately(totalDist, 0))
					totalDist = 1;
				if (Mathf.Approximately(nowDist, 0))
					nowDist = 1;
				dist = (nowDist / totalDist) * 100;
			}
			return dist;
		}


		/// <summary>
		/// Makes the actors leave the holder they are in. The part is skipped when they are already
		/// outside, and it finishes once the actors come back to this behaviour.
		/// </summary>
		class Part1_LeaveInitialHolder : Part<AIBehaviourCarry>
		{
			public override void Fire()
			{
				base.Fire();

				if (Behaviour.AreActorsOutside == true)
				{
					AutoComplete = true;
					return;
				}

				// The start position is recorded only on this path, so StartPoint stays zero for
				// actors that were already outside.
				Behaviour.structParams.Add(Behaviour.MainCarrier.transform.position);

				Behaviour.OrderAllActors(BehaviourType.LeaveEnterHolder);
			}

			public override bool IsFinished() => ActorsBackToBehaviour;
			public override void Update() { }
			public override void RareUpdate() { }
		}

		/// <summary>
		/// Walks all actors to a navigable point next to the target and finishes within 1 unit of
		/// it, since the squared distance must be under 1.
		/// </summary>
		class Part2_MoveToTarget : Part<AIBehaviourCarry>
		{
			Vector3 pointByTarget = Vector3.zero;

			public override void Fire()
			{
				base.Fire();
				CalculateDestination();
			}

			public override bool IsFinished()
				=> Vector3.SqrMagnitude(pointByTarget - Behaviour.MainCarrier.transform.position) < 1f;

			public override void Update() { }

			public override void RareUpdate()
			{
				// Repaths whenever the carrier, or the helper if there is one, has stopped and has
				// no path pending.
				if ((Behaviour.MainCarrier.CurrentSpeed < 0.1f && !Behaviour.MainCarrier.Movement.PathPending)
					|| (Behaviour.actors.Count > 1 && Behaviour.Helper.CurrentSpeed < 0.1f && !Behaviour.Helper.Movement.PathPending))
				{
					CalculateDestination();
				}
			}

			/// <summary>
			/// A target inside a vehicle is approached at a point up to 3 units from the vehicle
			/// towards the carrier. A target in an inside building slot is approached at that
			/// slot's door entry, or at the building's closest door. Every other target is
			/// approached at its own position. The point is then snapped to the navmesh within 4
			/// units.
			/// </summary>
			void CalculateDestination()
			{
				if (Behaviour.CarryTarget == null)
				{
					Debug.LogError("Carry target is missing, I am sad.");
				}

				Vector3 targetPosition = Behaviour.CarryTarget.transform.position;
				if (Behaviour.CarryTarget.ActorContaining != null)
				{
					Actor container = Behaviour.CarryTarget.ActorContaining;
					if (container is ActorVehicle)
					{
						targetPosition = Vector3.MoveTowards(container.transform.position,
							Behaviour.MainCarrier.transform.position, 3f);
					}

					else if (container is ActorBuilding)
					{
						HolderSlot carrySlot = container.Holder.GetActorsSlot(Behaviour.CarryTarget);
						if (carrySlot && !carrySlot.IsOutside)
						{
							if (carrySlot.Door != null)
								targetPosition = carrySlot.Door.EntryPoint;
							else
								targetPosition = container.Holder.GetClosestDoor(Behaviour.actors[0].transform.position).EntryPoint;
						}
					}
				}

				Vector3 navpoint = targetPosition;
				NavigationConfig.Current.SamplePosition(ref navpoint, Behaviour.MainCarrier.Movement.AreaMask, 4);
				pointByTarget = navpoint;
				Behaviour.SetActorsDestination(pointByTarget);
			}

			public override void OnDebugGUI()
			{
				base.OnDebugGUI();
				DebugDrawLine(Color.green, Behaviour.MainCarrier.transform.position, pointByTarget);
			}
		}

		/// <summary>
		/// Brings the helper to the main carrier and puts it into the carrier's holder. With a
		/// single actor the part is skipped.
		/// </summary>
		class Part3_CombineActors : Part<AIBehaviourCarry>
		{
			public override void Fire()
			{
				base.Fire();
				if (Behaviour.actors.Count == 1)
				{
					AutoComplete = true;
					return;
				}
				CalculateDestination();
			}

			public override bool IsFinished()
				=> Behaviour.MainCarrier.Holder.IsActorInside(Behaviour.Helper);

			public override void Update()
			{
				CheckIfIsInRange();
			}

			public override void RareUpdate()
			{
				if (IsFinished())
					return;

				if (Behaviour.Helper.CurrentSpeed < 0.1f)
				{
					CalculateDestination();
				}
			}

			void CalculateDestination()
			{
				Vector3 targetPoint = Behaviour.MainCarrier.transform.position;
				NavigationConfig.Current.SamplePosition(ref targetPoint, Behaviour.MainCarrier.Movement.AreaMask, 1);
				Behaviour.SetActorsDestination(targetPoint, 1);

			}

			/// <summary>
			/// Turns the carrier to face along the line from the helper to the carrier, that is,
			/// away from the helper. Once the squared distance is under 1.25, about 1.12 units, the
			/// helper enters as Worker, which is the condition IsFinished checks.
			/// </summary>
			void CheckIfIsInRange()
			{
				Vector3 relativePos = Behaviour.MainCarrier.transform.position - Behaviour.Helper.transform.position;
				Behaviour.MainCarrier.transform.LookAt(Behaviour.MainCarrier.transform.position + relativePos);

				const float combineMargin = 1.25f;

				if (Vector3.SqrMagnitude(Behaviour.MainCarrier.transform.position - Behaviour.Helper.transform.position) < combineMargin)
				{
					Behaviour.MainCarrier.Holder.ActorEnter(Behaviour.Helper, SlotType.Worker);
				}
			}
		}

		/// <summary>
		/// Runs in one step: it takes the target out of whatever holds it, puts it into the
		/// carrier's holder as Patient and slows the carrier.
		/// </summary>
		class Part4_FetchTarget : Part<AIBehaviourCarry>
		{
			public override void Fire()
			{
				base.Fire();
				AutoComplete = true;
				Combine();
			}
			public override bool IsFinished() => true;
			public override void Update() { }
			public override void RareUpdate() { }

			void Combine()
			{
				Actor carryTargetIn = Behaviour.CarryTarget.ActorContaining;
				if(carryTargetIn)
					carryTargetIn.Holder.ActorLeave(Behaviour.CarryTarget);
				Behaviour.MainCarrier.Holder.ActorEnter(Behaviour.CarryTarget, SlotType.Patient);
				Behaviour.ApplyMovementPenalty();
			}
		}

		/// <summary>
		/// Carries the target to the destination. It finishes inside the target door's area or,
		/// without a door, within moveMargin (2 units) on the flat plane.
		/// </summary>
		class Part5_CarryTargetToDestination : Part<AIBehaviourCarry>
		{
			Vector3 movementTarget;
			HolderDoor targetDoor;
			float moveMargin = 2;
			float _recalculateDelay = 0;

			public override void Fire()
			{
				base.Fire();
				_recalculateDelay = 0;
				CalculateTarget();
			}

			public override bool IsFinished()
			{
				if (targetDoor != null)
				{
					return targetDoor.IsWithinArea(Behaviour.MainCarrier.transform.position);
				}

				return Behaviour.MainCarrier.transform.position.FlatSqrDistanceTo(movementTarget) < (moveMargin * moveMargin);
			}

			/// <summary>
			/// After the carrier has stood still with no path pending for one second of unscaled
			/// time, the same move order is sent again.
			/// </summary>
			public override void Update()
			{
				if ((Behaviour.MainCarrier.CurrentSpeed > 0.1f || Behaviour.MainCarrier.Movement.PathPending))
				{
					_recalculateDelay = 0;
					return;
				}

				if ((_recalculateDelay += Time.unscaledDeltaTime) < 1f)
					return;

				_recalculateDelay = 0;

				Behaviour.MainCarrier.MoveTo(movementTarget, moveMargin);
			}

			public override void RareUpdate()
			{
				// For destinations without a door, targetDoor stays null, so the target is
				// recomputed on every rare update.
				if (targetDoor == null || !targetDoor.isActiveAndEnabled || !targetDoor.CanEnter())
				{
					CalculateTarget();
				}

				// On a death mid-carry, the reserved slot and destination are dropped. The target
				// goes to an empty Dead slot in a cemetery if one is found. Otherwise it goes to
				// the carrier's current position, but only when no drop point exists yet; an
				// existing CarryPoint is kept.
				if (!Behaviour._carryingCadaver && Behaviour.CarryTarget.Health <= 0)
				{
					Behaviour._carryingCadaver = true;
					var agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

					if(Behaviour.TargetSlot != null)
					{
						Behaviour.TargetSlot.Unreserve(Behaviour.CarryTarget);
						Behaviour.parameters.Clear();
					}
					Behaviour.sideTargets.Clear();
					targetDoor = null;
					ActorBuilding cemeteryBuilding = agent.Actors.FindBuilding(GameAssetData.DataBuildingType.cemetery);
					HolderSlot deadslot = cemeteryBuilding != null ? cemeteryBuilding.Holder.FindEmptySlot(Behaviour.CarryTarget, SlotType.Dead) : null;
					if (deadslot != null)
					{
						deadslot.Reserve(Behaviour.CarryTarget);
						Behaviour.sideTargets.Add(cemeteryBuilding);
						Behaviour.parameters.Add(deadslot);
					}
					else if (Behaviour.structParams.Count == 0)
					{
						Behaviour.structParams.Add(Behaviour.MainCarrier.transform.position);
					}
					Behaviour.TargetSlotType = SlotType.Dead;
					CalculateTarget();
					Behaviour.CarryTarget.SpawnCommunicateAboutActor(CommunicateType.PatientDiedCarried);
				}

			}

			public override void Dispose()
			{
				base.Dispose();
				targetDoor = null;
            }

            /// <summary>
            /// Goals are tried in this order: a vehicle's closest door, then the ground CarryPoint,
            /// then an outside slot's position, then the closest door (limited to the slot's room
            /// when there is a slot), and finally the building's own position.
            /// </summary>
            void CalculateTarget()
			{
				if (Behaviour.CarryDestinationVehicle != null)
				{
					targetDoor = Behaviour.CarryDestinationVehicle.Holder.GetClosestDoor(Behaviour.MainCarrier.transform.position);
					movementTarget = targetDoor.EntryPoint;
				}
				else if (Behaviour.CarryDestination == null)
				{
					movementTarget = Behaviour.CarryPoint;
				}
				else if (Behaviour.TargetSlot && Behaviour.TargetSlot.IsOutside)
				{
					movementTarget = Behaviour.TargetSlot.transform.position;
				}
				else if (Behaviour.CarryDestination.Holder.HasDoors)
				{
					if (Behaviour.TargetSlot)
						targetDoor = Behaviour.CarryDestination.Holder.GetClosestDoor(Behaviour.MainCarrier.transform.position, Behaviour.TargetSlot.Room, false);
					else
						targetDoor = Behaviour.CarryDestination.Holder.GetClosestDoor(Behaviour.MainCarrier.transform.position, false);
					movementTarget = targetDoor.EntryPoint;
				}
				else
				{
					movementTarget = Behaviour.CarryDestination.transform.position;
				}

				Behaviour.MainCarrier.MoveTo(movementTarget, moveMargin);
			}

			public override void OnDebugGUI()
			{
				base.OnDebugGUI();
				DebugDrawLine(Color.blue, Behaviour.MainCarrier.transform.position, movementTarget);
			}
		}

		/// <summary>
		/// Puts the target down. With no building or vehicle it is released at the drop point and
		/// finishes at once. Otherwise it seeks a slot.
		/// </summary>
		class Part6_PutTargetIntoSlot : Part<AIBehaviourCarry>
		{
			bool isComplete;
			HolderSlot destinationSlot;
			Vector3 dropPosition;

			public override void Fire()
			{
				base.Fire();
				isComplete = !IsDestinationBuilding();
				
				if(!isComplete)
				{
					SeekSlot();
					return;
				}
				Behaviour.CarryTarget.ClearBehaviour();
			}
			
			public override bool IsFinished()
				=> isComplete;

			public override void Update() { }
			public override void RareUpdate() { }

			/// <summary>
			/// Despite its name, this also releases the target from the carrier and computes a drop
			/// point snapped within 1 unit when there is no destination.
			/// </summary>
			bool IsDestinationBuilding()
			{
				if(Behaviour.CarryDestination == null && Behaviour.CarryDestinationVehicle == null)
				{
					Behaviour.MainCarrier.Holder.ActorLeave(Behaviour.CarryTarget);
					dropPosition = Behaviour.CarryPoint;
					NavigationConfig.Current.SamplePosition(ref dropPosition, Behaviour.MainCarrier.Movement.AreaMask, 1);
					return false;
				}
				return true;
			}

			void SeekSlot()
			{
				if(Behaviour.TargetSlot == null)
				{
					// When no empty slot of the chosen type exists, this returns with isComplete
					// still false, so the part does not finish.
					destinationSlot = Behaviour.CarryDestination.Holder.FindEmptySlot(Behaviour.CarryTarget, Behaviour.TargetSlotType);
					if (destinationSlot == null)
					{
						return;
					}

					destinationSlot.Reserve(Behaviour.CarryTarget);
                }
				else
				{
					destinationSlot = Behaviour.TargetSlot;
				}

				isComplete = true;

				ActorHuman target = Behaviour.CarryTarget;
				SlotType entertype = Behaviour.TargetSlotType;
				target.ClearBehaviour();

				Behaviour.MainCarrier.Holder.ActorLeave(target, false);

				if (destinationSlot)
				{
					// The slot is reserved again before entering, because the target has just left
					// the carrier's holder.
					destinationSlot.Reserve(target); // in case actor is outside
				}

				// patient is put into destination (usually the hospital)
				if (Behaviour.CarryDestination == null && Behaviour.CarryDestinationVehicle != null)
				{
					Behaviour.CarryDestinationVehicle.Holder.ActorEnter(target, entertype);
				}
				else
				{
					Behaviour.CarryDestination.Holder.ActorEnter(target, entertype);
				}
				
				// Logs both places when ActorEnter left the target outside any container.
				if ((target.ActorContaining == null))
				{
					Debug.LogError("And that place was supposed to be " + Behaviour.CarryDestination, Behaviour.CarryDestination.gameObject);
					Debug.LogError("Um whoopsie, carried actor did not take their place", target.gameObject);
				}
			}
		}

		/// <summary>
		/// Restores speed, releases the helper and awards experience in one step.
		/// </summary>
		class Part7_SplitActors : Part<AIBehaviourCarry>
		{
			public override void Fire()
			{
				base.Fire();
				AutoComplete = true;
				Behaviour.ResetMovementSpeed();
				SplitActors();
				AwardExperience();
			}

			public override bool IsFinished() => true;
			public override void Update() { }
			public override void RareUpdate() { }

			void SplitActors()
			{
				if (Behaviour.actors.Count == 1 || Behaviour.Helper == null)
					return;

				// The helper is put back into the carrier's former container only if it was not
				// already in that one.
				Actor mainOld = (Behaviour.MainCarrier as ActorHuman).ActorContaining;
				Actor helperOld = Behaviour.Helper.ActorContaining;
				ActorHuman helper = Behaviour.Helper;


				Behaviour.MainCarrier.Holder.ActorLeave(helper);
				if (mainOld != null && helperOld != mainOld)
				{
					mainOld.Holder.ActorEnter(helper, SlotType.Worker);
				}


				// The helper is warped to the nearest navmesh point within 15 units so it can move
				// again on its own.
				Vector3 posto = helper.transform.position;
				NavigationConfig.Current.SamplePosition(ref posto, helper.Movement.AreaMask, 15);
				helper.Movement.Warp(posto);
				helper.Movement.ToggleMovement(true); // probably unnecessary

			}

			/// <summary>
			/// Each carrier that has worker side data gets the "job_transport_base" experience.
			/// </summary>
			void AwardExperience()
			{
				ActorSideDataWorker mainCarrier = Behaviour.MainCarrier.GetSideData<ActorSideDataWorker>();
				if (mainCarrier != null)
					mainCarrier.AwardExperience("job_transport_base");

				if (Behaviour.actors.Count == 1 || Behaviour.Helper == null)
					return;
				ActorSideDataWorker helperCarrier = Behaviour.Helper.GetSideData<ActorSideDataWorker>();

				if (helperCarrier != null)
					helperCarrier.AwardExperience("job_transport_base");
			}
		}
	}

}
