/*
 * Moves a human toward a holder so it can leave or enter, acting as the behaviour's movement part.
 * Fire reserves a slot if one can be found: an outside slot is walked to directly, otherwise the
 * human heads for a door, preferring the slot's own door. The starting distance is stored on the
 * behaviour, so ProgressLerp and EstimatedTimeRemaining can compare it with the distance left.
 */
using Base;
using UnityEngine;

namespace FieldHospital {
	public class AIBehaviourLeaveEnterHolder : AIBehaviourLeaveEnterHolderBase {
		#region Iterators

		private class Part2_MoveToDoor : Part<AIBehaviourLeaveEnterHolder> {
			HolderDoor door = null;

			Vector3 destination = Vector3.zero;
			bool movingToSlot = false;
			float enterDistance = 0f;

			/// <summary>
			/// Completes at once when there is no holder or the human is already inside the
			/// holder's actor.
			/// </summary>
			public override void Fire() {
				base.Fire();

				if (Behaviour.Holder == null || Behaviour.Holder.Actor == Behaviour.Human.ActorContaining) {
					AutoComplete = true;
					return;
				}

				// Default finish threshold; for outside slots it becomes the squared enter
				// distance, which matches the SqrMagnitude test in IsFinished.
				enterDistance = 0.5f;

				TryFindSlot();
				if(!movingToSlot)
					RecalculatePath();

				Behaviour._estimatedTotalDistance = EstimatedRemainingDistance();
			}

			public float EstimatedRemainingDistance() {
				var destinationToUse = destination;
				
				if (Behaviour.Slot)
					destinationToUse = Behaviour.Slot.transform.position;
				else if (door)
					destinationToUse = door.EntryPoint;

				return Behaviour.Human.transform.position.FlatDistanceTo(destinationToUse);
			}

			public override bool IsFinished() {
				if (movingToSlot) {
					return Vector3.SqrMagnitude(Behaviour.Human.transform.position - destination) <
					       enterDistance;
				}
				if (door == null)
					return false;
				Vector3 pos = Behaviour.Human.transform.position;
				return door.IsWithinArea(pos);
			}

			public override void Update() {
			}

			/// <summary>
			/// Waits while a path is being computed. An idle human (speed under 0.1) is re-sent to
			/// its slot; the door route is recalculated when the human is idle or no door was
			/// found.
			/// </summary>
			public override void RareUpdate() {
				if(Behaviour.Human.Movement.PathPending)
					return;

				bool idling = Behaviour.Human.CurrentSpeed < 0.1f;

				if (movingToSlot && idling) {
					Behaviour.Human.MoveTo(destination, 5f);
				} else if ((!movingToSlot && door == null) || idling) {
					RecalculatePath();
				}
			}

			public override void Dispose() {
				base.Dispose();

				destination = default;
				movingToSlot = false;
				door = null;
				Behaviour.Slot = null;
			}

			/// <summary>
			/// Prefers a slot already reserved for this human, then an empty slot of the desired
			/// type, and reserves it unless it is already held.
			/// </summary>
			void TryFindSlot() {
				movingToSlot = false;

				if (Behaviour.Slot == null)
					Behaviour.Slot = Behaviour.Holder.GetActorsReservedSlot(Behaviour.Human);
				if (Behaviour.Slot == null)
					Behaviour.Slot = Behaviour.Holder.FindEmptySlot(Behaviour.Human, Behaviour.EvaluateDesiredSlotType());
				if (Behaviour.Slot == null)
					return;

				if (Behaviour.Slot.CanReserve() && !Behaviour.Slot.IsReservedBy(Behaviour.Human))
					Behaviour.Slot.Reserve(Behaviour.Human);

				if (Behaviour.Slot.IsOutside) {
					destination = Behaviour.Slot.transform.position;
					enterDistance = Behaviour.Slot.EnterDistance * Behaviour.Slot.EnterDistance;
					movingToSlot = true;
					Behaviour.Human.MoveTo(destination, Behaviour.Slot.EnterDistance);
				}
			}

			void RecalculatePath() {
				door = Behaviour.GetClosestDoor();
				if (door == null)
					return;
				
				destination = door.GetNearestPoint(Behaviour.Human.transform.position);
				Behaviour.Human.MoveTo(destination, 1f);
			}

			public override void OnDebugGUI() {
				base.OnDebugGUI();

				DebugDrawLine(Color.red, Behaviour.Human.transform.position, destination);
			}
		}

		#endregion

		private float _estimatedTotalDistance;

		public override BehaviourType Type => BehaviourType.LeaveEnterHolder;

		/// <summary>
		/// Part 0 reports 0 and part 2 reports 1; in between, a 10-unit start with 4 units left
		/// gives 0.6.
		/// </summary>
		public float ProgressLerp {
			get {
				if (CurrentPart == 0)
					return 0f;
				if (CurrentPart == 2)
					return 1f;
				if (Holder == null)
					return 1f;

				if (Mathf.Approximately(_estimatedTotalDistance, 0f))
					return 1f;

				var part1 = GetPart<Part2_MoveToDoor>(1);
				float remainingDistance = part1.EstimatedRemainingDistance();
				return 1f - (remainingDistance / _estimatedTotalDistance);
			}
		}

		public float EstimatedTimeRemaining {
			get {
				float remainingDistance = _estimatedTotalDistance;
				if (CurrentPart == 1) {
					var part1 = GetPart<Part2_MoveToDoor>(1);
					remainingDistance = part1.EstimatedRemainingDistance();
				}

				// Uses the scout_t1 unit's velocity for every human.
				return remainingDistance / GameData.Units.scout_t1.velocity_float;
			}
		}

		protected override void AddMovementPart() {
			AddPart(new Part2_MoveToDoor());
		}

		/// <summary>
		/// A repair task wins over civilian status; anyone else takes a worker slot.
		/// </summary>
		SlotType EvaluateDesiredSlotType() {
			if (Holder != null) {
				var sideData = Human.GetSideData<ActorSideDataWorker>();
				if (sideData && sideData.RepairTask)
					return SlotType.Repair;
				if (Human.ConsideredCivilian)
					return SlotType.Patient;
			}

			return SlotType.Worker;
		}

		HolderDoor GetClosestDoor() {
			if (Slot != null && Slot.Door != null)
				return Slot.Door;
			return Holder.GetClosestDoor(Human.transform.position, false);
		}
	}
}
