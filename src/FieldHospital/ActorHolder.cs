/*
 * Keeps human actors inside a host actor (building or vehicle) by placing them into child slots
 * and letting them out through doors or onto the navmesh. Initialize indexes the child slots that
 * belong to this holder into allSlots, while the searchable slots list is filled through AddSlot,
 * which keeps visible slots ahead of never-visible ones. Entry runs CanActorEnter, then slot
 * choice via FindBestEmptySlot, then ActorEnter, which records the actor, notifies host and actor,
 * sets renderer visibility and raises the enter event; ActorLeave undoes this and clears the
 * actor's reservations. For a building host, Start skips Initialize, so it has to be called
 * explicitly.
 */
using System.Collections.Generic;
using System.Linq;
using Base;
using FMODUnity;
using UnityEngine;
using UnityEngine.AI;

namespace FieldHospital
{
	/// <summary>
	/// Actors can be stored in it.
	/// </summary>
	public class ActorHolder : MonoBehaviour
	{
		public HolderSlot DeadBodyHolder
		{
			// Returns the first slot of exactly the Dead type that is also Unusable, or null when
			// there is none.
			get { foreach (var VARIABLE in slots) { if (VARIABLE.Type == SlotType.Dead && VARIABLE.Unusable) { return VARIABLE; } } return null; }
		}
		public Actor Actor { get; private set; }

		[SerializeField] private BoxCollider insideArea;
		[SerializeField] private bool hasSlotDoors;

		/// <summary>
		/// Flat outline of the inside box used for random points; the last two entries repeat
		/// corner 0 and corner 2. Null when no insideArea is set, and GetRandomPointInside then
		/// falls back to the holder's position.
		/// </summary>
		private List<Vector3> holderArea;

		private List<ActorHuman> actorsInside;
		/// <summary>
		/// Drained and cleared by ProcessActorsInOldSlots.
		/// </summary>
		private List<ActorHuman> previousActorsInSlots;

		#region Properties

		public ActorBuilding Building { get { return Actor as ActorBuilding; } }
		public ActorVehicle Vehicle { get { return Actor as ActorVehicle; } }

		public bool Blocked { get; set; }
		/// <summary>
		/// Doors come only from AddDoor, so this stays false until a door registers itself.
		/// </summary>
		public bool HasDoors { get { return doors.Count > 0; } }

		public int ActorsInsideCount { get { return actorsInside.Count; } }
		public int HealthyActorsInsideCount
		{
			get
			{
				int c = 0;
				for (int i = 0; i < actorsInside.Count; i++)
					if (actorsInside[i].IsHealthy()) c++;
				return c;
			}
		}
		#region Fields

		public static ActorHolderVisibleComparer VisibleComparer = new ActorHolderVisibleComparer();

		#endregion

		#endregion

		#region Events

		private void Awake()
		{
			Actor = GetComponent<Actor>();

			actorsInside = new List<ActorHuman>();
			previousActorsInSlots = new List<ActorHuman>();
			if (insideArea != null)
			{
				// Only the x and z half extents are used, so the area is flat; a box of size (4,
				// h, 6) gives corners at center ±2·right ±3·forward.
				Vector2 size = new Vector2(insideArea.size.x / 2f, insideArea.size.z / 2f);
				Vector3 x = transform.right * size.x, z = transform.forward * size.y;
				Vector3 center = transform.position + insideArea.center;

				holderArea = new List<Vector3>(6);
				holderArea.Add(center - x - z);
				holderArea.Add(center + x - z);
				holderArea.Add(center + x + z);
				holderArea.Add(center - x + z);
				holderArea.Add(holderArea[0]);
				holderArea.Add(holderArea[2]);
			}
		}

		private void Start()
		{
			if (Building) return;

			Initialize();
		}

		public void Initialize()
		{
			_slotsHierarchyComparer = new HierarchyComparer<HolderSlot>(transform);
			allSlots = new List<HolderSlot>(GetComponentsInChildren<HolderSlot>(true));
			// Iterates backwards so RemoveAt does not skip the element that shifts into the
			// removed index. Slots owned by another holder further down the hierarchy are dropped.
			for (int i = allSlots.Count - 1; i >= 0; i--)
				if (allSlots[i].Holder != this)
					allSlots.RemoveAt(i);
			allSlots.Sort(_slotsHierarchyComparer);
			// After the hierarchy sort, each slot's Index equals its position in allSlots, so
			// indices start at 0 and have no gaps.
			for (int i = 0; i < allSlots.Count; i++)
				allSlots[i].AssignIndex(i);
		}

		private void OnDestroy()
		{
			OnActorDispose();
		}

		#endregion

		#region People

		/// <summary>
		/// Kills every actor currently registered inside, passing the dispose flag through to each.
		/// </summary>
		public void OnActorDeath(bool dispose)
		{
			for (int i = 0; i < actorsInside.Count; i++)
			{
				actorsInside[i].KillActor(dispose);
			}
		}

		public void OnActorDispose()
		{
		}

		#endregion

		#region Managing

		/// <summary>
		/// Refuses when blocked, when the host itself tries to enter, or when no slot is found. The
		/// final CanEnter check is needed because FindBestEmptySlot returns a reserved slot without
		/// checking it.
		/// </summary>
		public bool CanActorEnter(ActorHuman actor, SlotType mask)
		{
			if (Blocked)
				return false;
			if (Actor && Actor == actor)
			{
				Debug.LogError("Actor " + actor.ToStringShort() + " was trying to enter themselves?", gameObject);
				return false;
			}
			var slot = FindBestEmptySlot(actor, mask);
			if (slot == null)
				return false;
			return slot.CanEnter(actor, mask);
		}

		public bool ActorEnter(ActorHuman actor, SlotType mask)
		{
			if (!CanActorEnter(actor, mask))
				return false;
			ActorEnter(actor, GetSlotForActor(actor, mask), false);
			return true;
		}

		/// <summary>
		/// Registers the actor once, moves it out of any slot it already occupies in this holder so
		/// it holds only one slot, then notifies the host and the actor.
		/// </summary>
		public void ActorEnter(ActorHuman actor, HolderSlot slot, bool isDummyCopy = false)
		{
			if (slot == null)
				return;

			if (!actorsInside.Contains(actor))
				actorsInside.Add(actor);

			var prevActorSlot = GetActorsSlot(actor);
			if (prevActorSlot) prevActorSlot.Leave(actor);
			slot.Enter(actor);

			Actor.OnHolderSlotEntered(actor);
			Actor.OnHolderEntered(actor);
			actor.OnEnterHolder(this);

			// Hides the actor when the slot is never visible, or when the host is a building that
			// is not the current building and the slot is neither outside nor always visible. An
			// always-visible slot shows it; every other case leaves the renderers as they are.
			if (slot.ActorNeverVisible || (!slot.ActorAlwaysVisible && Actor is ActorBuilding && !slot.IsOutside && ActorBuilding.CurrentBuilding != Actor))
				actor.ToggleRenderers(false);
			else if (slot.ActorAlwaysVisible)
				actor.ToggleRenderers(true);

			// Dummy copies are placed without raising the enter event.
			if (!isDummyCopy) Events.ActorsHolder.OnEnter.Invoke(this, actor);
		}

		public void ActorLeave(ActorHuman actor, bool leaveOnItsOwn = true, Vector3 doorReferencePosition = default(Vector3))
		{
			// Sentinel position meaning that no outside slot position is known; it is detected
			// below by y > -9999.
			var target = Vector3.one * -10000;

			var slot = GetActorsSlot(actor);
			bool parentRenderers = true;
			// An actor not in any slot is left untouched, including its entry in actorsInside.
			if (slot)
			{
				if (slot.IsOutside) target = slot.transform.position;
				slot.Leave(actor, leaveOnItsOwn, false);
				Actor.OnHolderSlotLeft(actor);
				// Only a Worker slot leads to movement being re-enabled at the end.
				parentRenderers = slot.Type == SlotType.Worker;
			}
			else
				return;

			Actor.OnHolderLeft(actor);
			actor.OnLeaveHolder(this);
			actorsInside.Remove(actor);

			Events.ActorsHolder.OnLeave.Invoke(this, actor);

			if (leaveOnItsOwn)
			{
				if (target.y > -9999)
				{
					float radius = 5f;
					NavMeshHit hit;
					// Widens the navmesh search by 5 per failure: 5, 10, 15 and on. An error is
					// logged after the first failure (radius 10). After ten failures the radius
					// reaches 55, the loop stops, and the warp uses whatever hit holds.
					while (!NavMesh.SamplePosition(target, out hit, radius, Actor.WALKABLE_NAV_MESH))
					{
						radius += 5f;
						if (radius < 14f) Debug.LogError("There's a problem leaving " + name + " due to navmesh issues", gameObject);
						if (radius > 50)
						{
							Debug.LogError("Actor " + actor.ToStringShort() + " can't leave the holder " + name + " as there's no space", gameObject);
							break;
						}
					}
					actor.Warp(hit.position);
					actor.Movement.ToggleMovement(true);
				}
				else
				{
					var door = slot.Door;
					// A near-zero reference position (the default) means the closest door is
					// measured from the actor itself.
					if (door == null)
						door = GetClosestDoor(doorReferencePosition.sqrMagnitude < 0.1f ? actor.transform.position : doorReferencePosition);
					if (door != null)
						door.ActorWarpOutside(actor);
				}
			}

			// Clears this actor's reservation in every slot, not just the one it left.
			for (int i = 0; i < slots.Count; i++)
				slots[i].Unreserve(actor);

			actor.ToggleRenderers(true);
			if (parentRenderers) actor.ToggleMovement(true);
		}

		#endregion

		#region Getters

		/// <summary>
		/// Falls back to overflow slots only when no Patient slot is available.
		/// </summary>
		public HolderSlot FindPatientSlotFor(ActorHuman actor)
		{
			var slot = FindBestEmptySlot(actor, SlotType.Patient);

			if (slot == null)
				slot = FindBestEmptySlot(actor, SlotType.HolderCapacityOverflow);

			return slot;
		}

		public HolderSlot GetSlotForActor(ActorHuman actor, SlotType mask)
		{
			// Returns null when the actor already sits in a slot; otherwise a reserved slot wins
			// over a fresh search.
			if (GetActorsSlot(actor))
				return null;

			var slot = GetActorsReservedSlot(actor);
			if (slot == null)
				slot = FindBestEmptySlot(actor, mask);
			return slot;
		}

		/// <summary>
		/// Does not remove anyone directly; each actor gets a LeaveEnterHolder behaviour through
		/// its owner's player agent.
		/// </summary>
		public void ExpelAllActors(bool clearBehaviour = false)
		{
			for (int i = 0; i < actorsInside.Count; i++)
			{
				ActorHuman actor = actorsInside[i];
				if (clearBehaviour) actor.ClearBehaviour();

				PlayerGameAgent player = PlayersManager.GetPlayerAgent(actor.Owner) as PlayerGameAgent;
				player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actor);
			}
		}

		/// <summary>
		/// Matches the slot's stored Index, unlike GetSlot, which uses the list position, and
		/// AddSlot can make the two differ.
		/// </summary>
		public HolderSlot GetSlotByID(int index)
		{
			for (int i = 0; i < slots.Count; i++)
				if (slots[i].Index == index)
					return slots[i];
			return null;
		}

		/// <summary>
		/// Ignores visibility and includes the actor's reservation; a room restricts the search to
		/// that room's slots.
		/// </summary>
		public HolderSlot FindEmptySlot(ActorHuman human, SlotType mask = SlotType.None, BuildingRoom searchedRoom = null)
		{
			return FindBestEmptySlot(human, mask, false, true, searchedRoom);
		}

		public HolderSlot FindEmptyVisibleSlot(ActorHuman human, SlotType mask)
		{
			return FindBestEmptySlot(human, mask, true);
		}

		public HolderSlot FindHiddenFiniteSlot(ActorHuman human, SlotType mask)
		{
			return FindFirstHiddenSlot(human, mask, false);
		}

		public HolderSlot FindHiddenInfiniteSlot(ActorHuman human, SlotType mask)
		{
			return FindFirstHiddenSlot(human, mask, true);
		}

		/// <summary>
		/// Type is tested as flags, so any shared bit counts as a match.
		/// </summary>
		public HolderSlot FindFirstSlotOfType(SlotType type)
		{
			for (int i = 0; i < slots.Count; i++)
				if ((slots[i].Type & type) != 0)
					return slots[i];
			return null;
		}

		public bool IsActorInside(ActorHuman actor)
		{
			return actorsInside.Contains(actor);
		}

		public bool IsInsideAsPatient(ActorHuman actor)
		{
			if (!IsActorInside(actor))
				return false;
			var slot = GetActorsSlot(actor);
			return slot != null && slot.Type == SlotType.Patient;
		}

		/// <summary>
		/// An actor registered inside but holding no slot also counts as a worker.
		/// </summary>
		public bool IsInsideAsWorker(ActorHuman actor)
		{
			if (!IsActorInside(actor))
				return false;
			var slot = GetActorsSlot(actor);
			return slot == null || slot.Type == SlotType.Worker;
		}

		public HolderSlot GetSlot(int id)
		{
			return slots[id];
		}

		public void FetchAllActorsInside(ref List<ActorHuman> actors)
		{
			actors.AddRange(actorsInside);
		}

		/// <summary>
		/// Appends without clearing the list. Actors in Idle slots are included whatever slotType
		/// asks for.
		/// </summary>
		public void FetchActorsInsideWithJob(string job, ref List<ActorHuman> actors, SlotType slotType = SlotType.Worker, bool countOnlyIdle = false)
		{
			for (int i = 0; i < actorsInside.Count; i++)
			{
				ActorHuman actorInside = actorsInside[i];
				if (countOnlyIdle && !actorInside.IsIdle)
					continue;
				if (!ActorMovable.IsJobCompatible(actorInside.Job, job))
					continue;
				var slot = GetActorsSlot(actorInside);
				if (slot == null)
					continue;
				if (slotType == SlotType.None || slot.Type == SlotType.Idle || (slot.Type & slotType) != 0)
					actors.Add(actorInside);
			}
		}

		/// <summary>
		/// Counts actors passing every filter. Dead requires Health at or below zero, and
		/// ignoreParam drops actors whose parameter equals ignoreValue exactly.
		/// </summary>
		public int CountActorsInside(string job, SlotType slotType = SlotType.None, bool countOnlyIdle = false, string ignoreParam = "", float ignoreValue = 0, bool onlyUnhealthyOrRehab = false, string stateToIgnore = "", string stateToConsider = "")
		{
			int jobbingCount = 0;
			for (int i = 0; i < actorsInside.Count; i++)
			{
				ActorHuman actorInside = actorsInside[i];
				if (onlyUnhealthyOrRehab && !actorInside.UnhealthyOrInRehab)
					continue;
				if (countOnlyIdle && !actorInside.IsIdle)
					continue;
				if (!ActorMovable.IsJobCompatible(actorInside.Job, job))
					continue;
				var slot = GetActorsSlot(actorInside);
				if (slot == null)
					continue;
				if (slotType != SlotType.None)
				{
					if (slot != null && (slot.Type & slotType) == 0)
						continue;
					if (slotType == SlotType.Dead && actorInside.Health > 0)
						continue;
				}
				if (stateToIgnore != "" && actorInside.HasState(stateToIgnore))
					continue;
				if (stateToConsider != "" && !actorInside.HasState(stateToConsider))
					continue;
				if(!string.IsNullOrEmpty(ignoreParam) && actorInside.GetParam(ignoreParam) == ignoreValue)
					continue;
				jobbingCount++;
			}
			return jobbingCount;
		}

		/// <summary>
		/// A reserved slot is returned at once; otherwise the scan keeps one candidate and replaces
		/// it whenever any preference below favours the later slot. Because any single flag is
		/// enough, later slots in list order tend to win.
		/// </summary>
		public HolderSlot FindBestEmptySlot(ActorHuman human, SlotType mask = SlotType.None, bool visibleOnly = false, bool includeReservedSlot = true, BuildingRoom room = null)
		{
			HolderSlot empty = null;
			if (includeReservedSlot)
				empty = GetActorsReservedSlot(human);

			if (empty != null)
				return empty; //Go to designated slot straight away!

			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Unusable || !slots[i].CanEnter(human, mask))
					continue;
				if (visibleOnly && slots[i].ActorNeverVisible)
					continue;
				if (room && !room.Slots.Contains(slots[i]))
					continue;
				if (empty == null)
				{
					empty = slots[i];
					continue;
				}

				// Despite its name, this is true when the candidate has a finite capacity smaller
				// than the current pick's MaxCap, e.g. 2 against 4. Distance only counts when the
				// current pick has no required job and the mask is not overflow.
				bool destHigherCap = !slots[i].InfiniteCap && empty.MaxCap > slots[i].MaxCap;
				bool destCloser = mask != SlotType.HolderCapacityOverflow && slots[i].IsCloserTo(human.transform.position, empty);
				bool currEmptyIsSpecificJobFull = empty.RequiredJob != "";
				// Slots with a required job, with contents, or that stay visible are preferred
				// over ones lacking them.
				bool iAmSpecificJob = empty.RequiredJob == "" && slots[i].RequiredJob != "";
				bool currSlotNonEmpty = (string.IsNullOrEmpty(empty.SlotContents) && !string.IsNullOrEmpty(slots[i].SlotContents));
				bool iAmNeverVisible = (empty.ActorNeverVisible && !slots[i].ActorNeverVisible);
				if ((destHigherCap || (!currEmptyIsSpecificJobFull && destCloser)) || iAmSpecificJob || currSlotNonEmpty || iAmNeverVisible)
					empty = slots[i];
			}

			return empty;
		}

		/// <summary>
		/// Returns the first usable, never-visible slot whose InfiniteCap matches the request.
		/// </summary>
		HolderSlot FindFirstHiddenSlot(ActorHuman human, SlotType mask, bool infinite)
		{
			HolderSlot empty = null;

			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Unusable || slots[i].InfiniteCap != infinite || !slots[i].CanEnter(human, mask) || !slots[i].ActorNeverVisible)
					continue;
				empty = slots[i];
				break;
			}

			return empty;
		}

		/// <summary>
		/// Picks the free slot nearest by squared distance, ignoring slot type and mask.
		/// </summary>
		HolderSlot FindClosestEmptySlot(ActorHuman human)
		{
			int found = -1;
			float closestDist = float.MaxValue;
			for (int i = 0; i < slots.Count; i++)
			{
				if (!slots[i].IsFree)
					continue;
				float dist = Vector3.SqrMagnitude(human.transform.position - slots[i].transform.position);
				if (dist < closestDist)
				{
					closestDist = dist;
					found = i;
				}
			}
			if (found == -1)
				return null;
			return slots[found];
		}

		/// <summary>
		/// With a mask, only slots sharing a type bit with it are checked.
		/// </summary>
		public HolderSlot GetActorsReservedSlot(Actor actor, SlotType mask = SlotType.None)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (mask != SlotType.None && (slots[i].Type & mask) == 0)
					continue;
				if (slots[i].IsReservedBy(actor as ActorHuman))
					return slots[i];
			}
			return null;
		}

		public HolderSlot GetActorsSlot(ActorHuman actor)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].IsActorInside(actor))
					return slots[i];
			}
			return null;
		}

		/// <summary>
		/// Sums capacities of usable slots matching job, side and type. OwnerID 0 means any side,
		/// otherwise OwnerID - 1 must equal side, so OwnerID 2 matches side 1. An infinite slot
		/// makes the result int.MaxValue unless ignoreInfinite skips it.
		/// </summary>
		public int GetAvailableSlotsCount(string job = null, bool onlyFree = false, SlotType type = SlotType.None, int side = 0, bool ignoreInfinite = false)
		{
			int n = 0;
			for (int i = 0; i < slots.Count; i++)
			{
				if (!ActorMovable.IsJobCompatible(job, slots[i].RequiredJob))
					continue;
				if (slots[i].OwnerID != 0 && slots[i].OwnerID - 1 != side)
					continue;
				if (type != SlotType.None && (slots[i].Type & type) == 0)
					continue;
				if (slots[i].Unusable)
					continue;
				if (slots[i].GetCapacity(onlyFree) == int.MaxValue)
				{
					if (!ignoreInfinite)
						return int.MaxValue;
				}
				else
					n += slots[i].GetCapacity(onlyFree);
			}
			return n;
		}

		/// <summary>
		/// Skips doors meant only for a linked slot and, unless ignoreDoorState is set, doors that
		/// refuse entry.
		/// </summary>
		public HolderDoor GetClosestDoor(Vector3 from, bool ignoreDoorState = false)
		{
			HolderDoor closest = null;
			for (int i = 0; i < doors.Count; i++)
			{
				if (doors[i].ForLinkedSlotOnly)
					continue;
				if (!ignoreDoorState && !doors[i].CanEnter())
					continue;
				if (doors[i].IsCloserTo(from, closest))
					closest = doors[i];
			}
			return closest;
		}

		/// <summary>
		/// Looks only at the room's doors first and falls back to all doors when none qualifies.
		/// </summary>
		public HolderDoor GetClosestDoor(Vector3 from, BuildingRoom room, bool ignoreDoorState = false)
		{
			HolderDoor closest = null;
			if (room != null)
			{
				for (int i = 0; i < doors.Count; i++)
				{
					if (doors[i].ForLinkedSlotOnly)
						continue;
					if (!ignoreDoorState && !doors[i].CanEnter())
						continue;
					if (doors[i].Room != room)
						continue;
					if (doors[i].IsCloserTo(from, closest))
						closest = doors[i];
				}
			}
			if (closest == null)
				closest = GetClosestDoor(from, ignoreDoorState);
			return closest;
		}

		public Vector3 GetRandomPointInside()
		{
			if (holderArea == null)
				return transform.position;
			return PolygonUtility.GetRandomPointInside(holderArea, 0.1f);
		}

		/// <summary>
		/// Starts at a random index and wraps, so with 5 actors and r = 3 the order is 3, 4, 0, 1,
		/// 2. It returns the first actor owned by side, any actor when side is -1, and null when
		/// the list is empty.
		/// </summary>
		public ActorHuman GetRandomActorInside(int side = -1)
		{
			int r = UnityEngine.Random.Range(0, actorsInside.Count);
			for (int k = 0; k < actorsInside.Count; k++)
			{
				int i = (r + k) % actorsInside.Count;
				if (side != -1 && side != actorsInside[i].Owner) continue;
				return actorsInside[i];
			}
			return null;
		}

		/// <summary>
		/// Only healthy actors are considered, compared by flat squared distance.
		/// </summary>
		public ActorHuman GetClosestActorInside(Vector3 referencePos)
		{
			ActorHuman closest = null;
			for (int i = 0; i < actorsInside.Count; i++)
			{
				if (!actorsInside[i].IsHealthy()) continue;
				if (closest == null || closest.transform.position.FlatSqrDistanceTo(referencePos) > actorsInside[i].transform.position.FlatSqrDistanceTo(referencePos))
					closest = actorsInside[i];
			}
			return closest;
		}

		/// <summary>
		/// Gives the slot one more than the highest Index in allSlots (indices 0, 1, 4 give 5; an
		/// empty list gives 0). The slot is added to allSlots only, not to the searchable slots.
		/// </summary>
		public void AssignIDForSlot(HolderSlot slot)
		{
			var maxID = 0;
			foreach (var s in allSlots)
				if (s.Index >= maxID) maxID = s.Index + 1;
			slot.AssignIndex(maxID);
			allSlots.Add(slot);
		}
		#endregion

		#region Helpers

		public void AddDoor(HolderDoor door)
		{
			doors.Add(door);
		}

		public void RemoveDoor(HolderDoor door)
		{
			doors.Remove(door);
		}

		/// <summary>
		/// Visible slots are inserted before the first never-visible one, so never-visible slots
		/// stay at the end and are tried last by the searches.
		/// </summary>
		public void AddSlot(HolderSlot slot)
		{
			if (!slot.ActorNeverVisible)
			{
				for (int i = 0; i < slots.Count; i++)
					if (slots[i].ActorNeverVisible) { slots.Insert(i, slot); return; }
			}
			slots.Add(slot);
		}

		public void RemoveSlot(HolderSlot slot)
		{
			slots.Remove(slot);
		}

		/// <summary>
		/// Appends to the caller's list without clearing it.
		/// </summary>
		public void GetSlots(ref List<HolderSlot> buffor)
		{
			buffor.AddRange(slots);
		}

		public void ProcessActorsInOldSlots()
		{
			//This needs to be ran AFTER hospital loads everything
			foreach (var actor in previousActorsInSlots)
			{
				// Takes the nearest free slot of any type and calls only slot.Enter, so
				// actorsInside, notifications and events are not touched.
				var slot = FindClosestEmptySlot(actor);
				if (slot == null)
					continue;
				slot.Enter(actor);
			}

			previousActorsInSlots.Clear();
		}

		public void ToggleActorsInsideVisibility(bool state)
		{
			for (int i = 0; i < actorsInside.Count; i++)
			{
				var slot = GetActorsSlot(actorsInside[i]);
				if (slot == null)
					continue;
				// Hiding leaves outside and always-visible actors shown; showing leaves
				// never-visible actors hidden.
				if (!state && (slot.IsOutside || slot.ActorAlwaysVisible))
					continue;
				if (state && slot.ActorNeverVisible)
					continue;
				actorsInside[i].ToggleRenderers(state);
			}
		}

		#endregion
		/// <summary>
		/// Searchable slots in AddSlot order; every lookup and search in this class walks this
		/// list.
		/// </summary>
		private List<HolderSlot> slots = new List<HolderSlot>();
		/// <summary>
		/// Index registry built by Initialize and extended by AssignIDForSlot.
		/// </summary>
		private List<HolderSlot> allSlots = new List<HolderSlot>();
		private List<HolderDoor> doors = new List<HolderDoor>();
		private HierarchyComparer<HolderSlot> _slotsHierarchyComparer;
	}
}
