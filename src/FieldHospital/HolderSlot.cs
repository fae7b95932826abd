/*
 * Models one place inside an ActorHolder where actors stand, sit or lie: it admits them up to a
 * capacity, tracks reservations and drives their animator bools. Actors usually go through
 * CanEnter, Reserve, Enter and later Leave; Enter moves an actor from reservedBy to actorsInside
 * and Leave normally removes it from both, so each actor counts once toward capacity. Reserve and
 * the sub-slot helpers mark a SubHolderSlot child as chosen, and ProcessAnimator plays that
 * child's animations, or the slot's own, filtered by whether the linked slot holds a partner.
 * Awake adds a HolderSlotAnimationsWatcher that polls TryRefreshAnimations to rotate override
 * animations on a random timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Base;
using TMPro;
using UnityEngine.Events;
using UnityEngine.Serialization;
using System.Linq;

namespace FieldHospital
{
    public class HolderSlot : MonoBehaviour
    {
		/// <summary>
		/// Added in Awake; RefreshAnimationsWatcherState enables it only while there is something
		/// to rotate.
		/// </summary>
		private HolderSlotAnimationsWatcher _animationsWatcher;
		/// <summary>
		/// Set on the first Holder access so the parent lookup runs once, even when it finds
		/// nothing.
		/// </summary>
		private bool _holderSought;
		private ActorHolder _holder;

		/// <summary>
		/// Fallback pose used by ProcessAnimator when the override list is empty; Standing sets no
		/// bool.
		/// </summary>
		private enum SlotActorPosition
		{
			Standing = 0,
			Sitting = 1,
			Lying = 2,
		}

		private enum SlotActorVisibilityOverride
		{
			/// <summary>
			/// Whatever actor position is
			/// </summary>
			Default = 0,
			AlwaysVisible = 1,
            NeverVisible = 2
        }

        /// <summary>
        /// Enter removes an actor from reservedBy before adding it here, and the free capacity
        /// methods subtract both counts.
        /// </summary>
        private List<ActorHuman> actorsInside = new List<ActorHuman>();
		private List<ActorHuman> reservedBy = new List<ActorHuman>();

		/// <summary>
		/// Returned to the object pool and cleared whenever SetContents runs.
		/// </summary>
		private PoolableObject slotVisuals;

		/// <summary>
		/// One entry of an override animation list: requiresPartner entries play only while the
		/// linked slot holds an actor, onlyAlone entries only while it does not, and entries with
		/// neither flag always qualify; the name "---" becomes hash -1, which sets no bool.
		/// </summary>
		[Serializable]
		public struct AnimationStateType
		{
			public string animation;
		    public bool requiresPartner;
		    public bool onlyAlone;
		}

        #region Serialized fields

        [SerializeField] private bool isOutside;

		[SerializeField, PlayerOwner, Obsolete] private int owner;

		[SerializeField] private string job;
		[SerializeField] private string defaultContents;
		[SerializeField] private bool showActorIcon;
		[SerializeField] private bool forceShowOutline;
		[SerializeField] private bool ignoreNavMeshRepositioning;
        [SerializeField] private SlotActorVisibilityOverride visibilityOverride;

        /// <summary>
        /// A flag mask; 0 lets CanEnter accept any requested slot type, otherwise the request must
        /// share at least one flag.
        /// </summary>
        [SerializeField, EnumMask] private SlotType type;
		[SerializeField] private SlotActorPosition actorPosition;
		[SerializeField] private HolderSlot linkedSlot;
		[SerializeField] private HolderDoor linkedDoorUnbuild;
		[SerializeField] private HolderDoor linkedDoorT1;
		[SerializeField] private HolderDoor linkedDoorT2;
		[SerializeField] private HolderDoor linkedDoorT3;
		[SerializeField] private GameObject togglableIfFilled;
		/// <summary>
		/// Zero or negative values fall back to 0.3 in EnterDistance.
		/// </summary>
		[SerializeField] private float enterDistance;
        [SerializeField] private AnimationStateType[] overrideAnimations;
		/// <summary>
		/// Seconds between override animation changes, drawn between x and y; a y of about 0 turns
		/// the timed change off.
		/// </summary>
		[SerializeField, CustomVector2("Time range", "Min", "Max")] private Vector2 overrideAnimationsTiming;

        [SerializeField] private bool isTrench;
        [SerializeField] private bool isNotUsableByHolder;
        [SerializeField] private int requiredTier;
		/// <summary>
		/// Indexed by upgrade tier; SetUpgradeTier moves the slot to the transform at that index
		/// when one exists.
		/// </summary>
		[SerializeField] private Transform[] tierParents;
		// For slots used when entering builds only
		[SerializeField] private bool replaceModelOnEntry;
        [SerializeField] private bool restoreModelOnExit;
		/// <summary>
		/// Below 0 means unlimited, 0 and 1 both mean a single actor, and larger values are the
		/// exact limit.
		/// </summary>
		[SerializeField] private int maxCap;
		[SerializeField] private bool isBlackHole;

        [SerializeField] private CutsceneCamera cameraFocus;

        [SerializeField] private bool debug;

		[SerializeField] private List<SubHolderSlot> subHolders;

		#endregion

		/// <summary>
		/// A slot waiting for an upgrade asks for an engineer regardless of the configured job.
		/// </summary>
		public string RequiredJob
		{
			get
            {
				if (SlotContents == "pending_upgrade")
				{
					return "engineer";
				}
				return job;
            }
		}

		/// <summary>
		/// Null or empty stored contents fall back to defaultContents, so assigning an empty string
		/// restores the default.
		/// </summary>
		public string SlotContents
		{
			get
			{
				if (string.IsNullOrEmpty(_contents))
					return defaultContents;
				return _contents;
			}
			set
			{
				_contents = value;
			}
		}

		public float EnterDistance
		{
			get
			{
				return enterDistance <= 0 ? 0.3f : enterDistance;
			}
		}
		public bool IsOutside => isOutside;
		public bool ActorAlwaysVisible => visibilityOverride == SlotActorVisibilityOverride.AlwaysVisible;
        public bool ActorNeverVisible => visibilityOverride == SlotActorVisibilityOverride.NeverVisible;
        public int Index { get; private set; }
		public bool IsTrench => isTrench;
		public bool ShowActorIcon => showActorIcon;
		public bool ForceShowOutline => forceShowOutline;
		public bool IsBlackHole => isBlackHole;
		public bool Unusable => isNotUsableByHolder;
		public int OwnerID => owner;
		public SlotType Type => type;
		public HolderSlot LinkedSlot => linkedSlot;
		public bool IsDirty { get; private set; }
		/// <summary>
		/// Found lazily among parents, inactive ones included. On that first lookup a slot that is
		/// not NeverVisible, under a holder without an ActorBuilding, also gets a
		/// HolderSlotMovementWatcher, so its IsDirty flag tracks transform changes each frame.
		/// </summary>
		public ActorHolder Holder
        {
            get
            {
				if (!_holderSought)
				{
                    _holderSought = true;
                    _holder = GetComponentInParent<ActorHolder>(true);
					if (!ActorNeverVisible && _holder && !_holder.GetComponent<ActorBuilding>())
					{
                        gameObject.AddComponent<HolderSlotMovementWatcher>();
                    }
                }
                return _holder;
            }
        }
        public BuildingRoom Room { get; set; }
		public bool ReplaceModel => replaceModelOnEntry;

		/// <summary>
		/// Uses the door set for the room's upgrade tier, read straight from holderDoors, so the
		/// tier has to be one of the keys -1 to 2 added in Awake; with no room or no door for that
		/// tier it asks the holder for the closest door.
		/// </summary>
		public HolderDoor Door
		{
			get
			{
				if (Room != null && holderDoors[Room.UpgradeTier] != null)
					return holderDoors[Room.UpgradeTier];
				return Holder.GetClosestDoor(transform.position, Room, false);
			}
		}

		public int RequiredTier => requiredTier;

        public CutsceneCamera CameraFocus => cameraFocus;

		/// <summary>
		/// Capacity examples: maxCap -1 gives MaxCap int.MaxValue and MaxFiniteCap 0; maxCap 0
		/// gives 1 for both; maxCap 4 gives 4 for both.
		/// </summary>
		public bool InfiniteCap => maxCap < 0;
		private bool SingleSlot => maxCap == 1 || maxCap == 0;
		public int MaxCap
		{
			get
			{
				if (!SingleSlot)
				{
					return InfiniteCap ? int.MaxValue : maxCap;
				}
				return 1;
			}
		}
		public int MaxFiniteCap
		{
			get
			{
                if (!SingleSlot)
                {
                    return InfiniteCap ? 0 : maxCap;
                }
                return 1;
			}
		}
        /// <summary>
        /// Same as MaxFiniteCap, except NeverVisible slots report 0.
        /// </summary>
        public int MaxFiniteVisibleCap
        {
            get
            {
                if (visibilityOverride != SlotActorVisibilityOverride.NeverVisible)
                {
                    if (!SingleSlot)
                    {
                        return InfiniteCap ? 0 : maxCap;
                    }
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Stores the new contents and drops any pooled visuals shown for the old ones.
        /// </summary>
        public void SetContents(string contents)
        {
            SlotContents = contents;

            if (slotVisuals != null)
            {
                ObjectPool.ReturnToPool(slotVisuals);
                slotVisuals = null;
            }

            if (contents != "taken" && contents != "pending_upgrade")
            {
                int buildingTypeHash = GameData.DUMMY_INT;
            }
        }

        /// <summary>
        /// Whether another actor can still fit inside the slot.
        /// </summary>
        public bool IsFree => actorsInside.Count < MaxCap;

		/// <summary>
		/// Reads the stored _contents, not SlotContents, so a defaultContents value alone never
		/// blocks an upgrade.
		/// </summary>
		public bool CanBeUpgraded(string upgrade = "")
		{
			return string.IsNullOrEmpty(_contents);
		}

		/// <summary>
		/// Stores the tier, moves this slot to its tier transform when tierParents has one, then
		/// lets every sub-slot do the same.
		/// </summary>
		public void SetUpgradeTier(int tier)
		{
			_upgradeTier = tier;
			if (tierParents != null && tierParents.Length > tier && tierParents[tier] != null)
			{
				transform.position = tierParents[tier].position;
				transform.rotation = tierParents[tier].rotation;
			}

			foreach (SubHolderSlot subholder in subHolders)
			{
				subholder.SetUpgradeTier(tier);
			}
		}

		private string _contents;

		private int _lastOverrideAnimation = -1;
		private int[] _overrideAnimationHashes;
		private Action<ActorHolder, ActorHuman> OnLinkedSlotActorEnterAction;
		private Dictionary<int, HolderDoor> holderDoors = new Dictionary<int, HolderDoor>();

		private static int _animatorSpeedHash = Animator.StringToHash("Speed");
		private static int _sittingAnimationHash = Animator.StringToHash("Sitting");
		private static int _lyingAnimationHash = Animator.StringToHash("Lying");
		private static int _lyingCarriedAnimationHash = Animator.StringToHash("LyingCarried");

		private float _overrideAnimationChangeTime;
		private int _upgradeTier;

		public void SetOwner(int ownerID)
		{
			owner = ownerID;
		}

		public void SetRequiredTier(int tier)
		{
			requiredTier = tier;
		}

		public void SetMaxCap(int max)
		{
			maxCap = max;
		}

		/// <summary>
		/// Any failed check refuses: overlapping type flags, contents not "taken", no unhealthy or
		/// rehab actor for a worker request, an active object, room inside, and a free reservation
		/// unless the actor already holds one. Example: maxCap 1 reserved by A lets A in but
		/// refuses B.
		/// </summary>
		public bool CanEnter(ActorHuman actor, SlotType slotType)
		{
			if (type != 0 && (type & slotType) == 0)
				return false;
			if (SlotContents == "taken")
				return false;
			if (slotType == SlotType.Worker && actor.UnhealthyOrInRehab)
				return false;
			if (!gameObject.activeInHierarchy)
				return false;
			if (actorsInside.Count >= MaxCap)
				return false;
			if (reservedBy.Count >= MaxCap && !IsReservedBy(actor))
				return false;
			if (!ActorMovable.IsJobCompatible(actor.Job, RequiredJob))
				return false;
			return true;
		}

		/// <summary>
		/// Enter itself does no capacity or type check; CanEnter is the gate.
		/// </summary>
		public void Enter(ActorHuman actor)
		{
			if (type != SlotType.Worker)
				actor.ToggleMovement(false, false);

			reservedBy.Remove(actor);
			actorsInside.Add(actor);

			if (!Holder)
				Debug.LogError("Um, wat? A holder slot does not know its holder?", gameObject);

			// Only doorless holders are told about the entry here through ActorEnter.
			if (!Holder.HasDoors)
				Holder.ActorEnter(actor, type);

			actor.Movement.ToggleMovement(false, false);
			// The slot and its chosen sub-slot are assigned before ProcessAnimator, which reads
			// the chosen sub-slot and the updated actorsInside.
			actor.AssignContainingSlot(this, GetChoosenSubSlot());
			ProcessAnimator();

			Events.ActorsHolder.Slot.OnEnter.Invoke(Holder, actor);

			if (togglableIfFilled != null) togglableIfFilled.SetActive(true);

			// Civilians keep their model.
			if (replaceModelOnEntry && !actor.IsJob("civilian"))
			{
				actor.ReplaceModel(ActorModelsContainer.FindReplacementModel(actor));
			}

            // Turns the animation watcher on now that an actor is inside.
            RefreshAnimationsWatcherState();
        }

		public void AssignIndex(int index)
		{
			Index = index;
		}


        /// <summary>
        /// The first pass keeps active sub-slots other than exclusion whose liked sub-slot, if any,
        /// is active and chosen, so paired sub-slots line up with their partner; if that leaves
        /// nothing it retries once with the liked check off. Returns null when there are no
        /// sub-slots or none qualify.
        /// </summary>
        private SubHolderSlot GetRandomSubSlot(SubHolderSlot exclusion = null, bool priorityLikedSlots = true)
		{
			if (subHolders == null || subHolders.Count == 0)
				return null;

			List<SubHolderSlot> choosenFromPriority = ObjectPool.GetFromGenericPool<List<SubHolderSlot>>();
			SubHolderSlot subHolderSlot = null;

			foreach(SubHolderSlot subholder in subHolders)
			{
				if (exclusion != null &&  subholder == exclusion)
					continue;

				if (!subholder.gameObject.activeInHierarchy)
					continue;

				if (priorityLikedSlots && subholder.likedSubSlot != null && (!subholder.likedSubSlot.gameObject.activeInHierarchy || !subholder.likedSubSlot.IsChoosen))
					continue;

				choosenFromPriority.Add(subholder);
			}

			if (choosenFromPriority.Count > 0)
            {
				subHolderSlot = choosenFromPriority[UnityEngine.Random.Range(0, choosenFromPriority.Count)];
            }

			if (subHolderSlot == null && priorityLikedSlots)
			{
				subHolderSlot = GetRandomSubSlot(exclusion, false);
			}

            return subHolderSlot;
        }

		/// <summary>
		/// Reparents the actor to the newly chosen sub-slot, or to the slot when none is found, and
		/// resets its local transform before animating.
		/// </summary>
		public void ChangeSupSlotToRandom(ActorHuman actor)
		{
			ClearChoosenSubSlots();
            SubHolderSlot subHolderSlot = GetRandomSubSlot();
            if (subHolderSlot) subHolderSlot.SwitchChoosenState(true);
            actor.transform.SetParent(subHolderSlot != null ? subHolderSlot.transform : transform);
			actor.transform.LocalReset();
            ProcessAnimator();
        }

        /// <summary>
        /// Returns the first chosen sub-slot in list order, or null.
        /// </summary>
        public SubHolderSlot GetChoosenSubSlot() {
			if (subHolders == null || subHolders.Count == 0)
				return null;

			foreach(SubHolderSlot subholder in subHolders)
			{
				if (subholder.IsChoosen)
					return subholder;
			}

			return null;
		}

		/// <summary>
		/// Index matches the list position assigned in Awake.
		/// </summary>
		public SubHolderSlot GetSubSlotByID(int index)
        {
            if (subHolders == null || subHolders.Count == 0)
                return null;

            foreach (SubHolderSlot subholder in subHolders)
            {
                if (subholder.Index == index)
                    return subholder;
            }

            return null;
        }

        public void ClearChoosenSubSlots()
		{
            if (subHolders == null || subHolders.Count == 0)
                return;

            foreach (SubHolderSlot subholder in subHolders)
				subholder.SwitchChoosenState(false);
		}

		/// <summary>
		/// Hands the chosen role and every child transform, such as an actor placed there, from
		/// this sub-slot to another random one, or back to the slot itself when none is left.
		/// </summary>
		public void TryDisableSubSlot(SubHolderSlot subSlotToDisable)
		{
			if (subSlotToDisable != null)
			{
				//If this is a "skeleton" subholder (liked slot), deactivate its gameObject.
				//This is not RequireComponentActive just because multiple patients can enter behind doors at the same time.
				//If a liked slot gets a patient on the other door we don't want to attribute this patient to the subholder, but to the free slot prepared for the other door.
				if (!subSlotToDisable.gameObject.activeInHierarchy)
					return;

				//If patient has not entered or left via behind doors, but by using the slot, we don't want to disable it. 
				//It has to be assigned to the template he used.
				if (!subSlotToDisable.IsChoosen)
					return;

				SubHolderSlot newSubSlot = GetRandomSubSlot(subSlotToDisable);
				if(newSubSlot != null) newSubSlot.SwitchChoosenState(true);

				subSlotToDisable.SwitchChoosenState(false);

				ChangeChildrenParent(subSlotToDisable.transform, newSubSlot != null ? newSubSlot.transform : transform);
			}
		}

		private void ChangeChildrenParent(Transform mainParent, Transform nextParent)
		{
			// Walks backwards because each SetParent removes the child from mainParent and shifts
			// the remaining indices.
			for (int i = mainParent.childCount - 1; i >= 0; i--)
			{
				mainParent.GetChild(i).SetParent(nextParent);
			}
		}

		/// <summary>
		/// Does nothing for actors not inside. leavesOnItsOwn only matters for worker slots of
		/// doorless holders, where it restarts movement; dontLeaveHolder keeps the actor registered
		/// with the holder.
		/// </summary>
		public void Leave(ActorHuman actor, bool leavesOnItsOwn = true, bool dontLeaveHolder = false)
		{
			if (!actorsInside.Contains(actor))
				return;

			// Resets every inside actor, the leaver included, before removal; ProcessAnimator then
			// sets the remaining ones again.
			ResetAnimator(true);

			actorsInside.Remove(actor);
			if (actorsInside.Count > 0)
				ProcessAnimator();

			// A doctor in a worker slot of a surgical ward building keeps its reservation after
			// leaving.
			if (!IsDoctorBed(actor))
				reservedBy.Remove(actor);

			// Clears all chosen sub-slots, so a reservation still held loses its sub-slot choice.
			ClearChoosenSubSlots();
			actor.AssignContainingSlot(null, null);
			if (!Holder.HasDoors && !dontLeaveHolder)
			{
				Holder.ActorLeave(actor);
				// we don't want to start movement here if an actor will be hidden
				if (leavesOnItsOwn && type == SlotType.Worker)
					actor.ToggleMovement(true, true);
			}

			if (togglableIfFilled != null) togglableIfFilled.SetActive(false);
			if (restoreModelOnExit && actor.Health > 0)
            {
                actor.RestoreOriginalModel();
            }

			Events.ActorsHolder.Slot.OnLeave.Invoke(Holder, actor);

			// Drops any pending one-shot partner subscription held in the cached delegate.
			Events.ActorsHolder.Slot.OnEnter -= OnLinkedSlotActorEnterAction;

			RefreshAnimationsWatcherState();
        }

        private bool IsDoctorBed(ActorHuman actor)
        {
            return type == SlotType.Worker && actor.IsJob("doctor") && Holder.Building && Holder.Building.IsType("hospital_surgical_ward");
        }

        /// <summary>
        /// Indices out of range, negative ones included, give null.
        /// </summary>
        public ActorHuman GetActorInside(int index = 0)
		{
			if (index < actorsInside.Count && index >= 0)
			{
				return actorsInside[index] as ActorHuman;
			}
			return null;
		}

        public int CountActorsInside()
        {
            return actorsInside.Count;
        }
        public bool IsActorInside(ActorHuman actor)
        {
            return actorsInside.Contains(actor);
        }

        public ActorHuman GetReserver(int index = 0)
		{
            if (index < reservedBy.Count && index >= 0)
			{
				return reservedBy[index] as ActorHuman;
			}
			return null;
		}

		public bool IsReservedBy(ActorHuman human)
		{
			return reservedBy.Contains(human);
		}

		public bool CanReserve()
		{
			return reservedBy.Count < MaxCap;
		}

		/// <summary>
		/// When reservations are full, the first reserver is replaced instead of refused. The
		/// sub-slot marked chosen is the liked partner of the linked slot's chosen sub-slot when
		/// there is one, else a random pick from GetRandomSubSlot.
		/// </summary>
		public void Reserve(ActorHuman human)
		{
			if (reservedBy.Count == MaxCap)
			{
				reservedBy[0] = human;
			}
			else
			{
				reservedBy.Add(human);
			}

            SubHolderSlot likedForThisSlot = null;

            if (linkedSlot)
			{
				SubHolderSlot linkedChosenSubHolderSlot = linkedSlot.GetChoosenSubSlot();
				if(linkedChosenSubHolderSlot) likedForThisSlot = linkedChosenSubHolderSlot.likedSubSlot;
			}

			if(likedForThisSlot == null)
			{
				likedForThisSlot = GetRandomSubSlot();
			}

			if (likedForThisSlot != null)
			{
                likedForThisSlot.SwitchChoosenState(true);
			}
		}

		/// <summary>
		/// Clears chosen sub-slots for the whole slot, not just the one this human used.
		/// </summary>
		public void Unreserve(ActorHuman human)
		{
			if (reservedBy.Count > 0)
			{
				reservedBy.Remove(human);
				ClearChoosenSubSlots();
			}
		}

		public void UnreserveAll()
		{
			reservedBy.Clear();
			ClearChoosenSubSlots();
		}

		/// <summary>
		/// Free capacity subtracts both occupants and reservers; for example, maxCap 3 with one
		/// actor inside and one reserved gives 1.
		/// </summary>
		public int GetCapacity(bool onlyFree)
		{
			if (onlyFree == false) return MaxCap;
			return MaxCap - actorsInside.Count - reservedBy.Count;
		}

		public int GetFiniteCapacity(bool onlyFree)
		{
			if (onlyFree == false) return MaxFiniteCap;
			return MaxFiniteCap - actorsInside.Count - reservedBy.Count;
        }

        public int GetFiniteVisibleCapacity(bool onlyFree)
        {
            if (onlyFree == false) return MaxFiniteVisibleCap;
            return MaxFiniteVisibleCap - actorsInside.Count - reservedBy.Count;
        }

		/// <summary>
		/// Picks a new override animation once the scheduled change time has passed.
		/// </summary>
		public void TryRefreshAnimations()
		{
            // A negative time means no change is scheduled; ProcessAnimator sets it to -1 before
            // possibly scheduling a new one.
            if (_overrideAnimationChangeTime < 0 || _overrideAnimationChangeTime > Time.time)
            {
                return;
            }

			ProcessAnimator();
        }

		/// <summary>
		/// Static scratch list shared by every slot and cleared before each use.
		/// </summary>
		private static List<int> _animationsBuffor = new List<int>();
		/// <summary>
		/// Clears the current bools, takes the animation list from the chosen sub-slot or from the
		/// slot, and picks one eligible entry, avoiding the last one played when another qualifies.
		/// Example: entries 0 requiresPartner, 1 onlyAlone and 2 neither, with no partner and 1
		/// last played: 1 and 2 qualify, defaultIndex is 1, the buffer holds only 2, so 2 plays. If
		/// nothing qualifies, index 0 is used.
		/// </summary>
		private void ProcessAnimator()
		{
			ResetAnimator();

			SubHolderSlot subSlotDesired = GetChoosenSubSlot();

			int[] overrideAnimationsHashes = subSlotDesired != null ? subSlotDesired.AnimationHashes : _overrideAnimationHashes;
			AnimationStateType[] animationStateTypes = subSlotDesired != null ? subSlotDesired.animations : overrideAnimations;

			_overrideAnimationChangeTime = -1;

			bool hasPartner = linkedSlot != null && linkedSlot.GetActorInside() != null;
			
			if (overrideAnimationsHashes.Length > 0)
			{
                if (_animationsBuffor.Count > 0) _animationsBuffor.Clear();
                int defaultIndex = -1;
                for (int i = 0; i < animationStateTypes.Length; i++)
                {
					if (!(animationStateTypes[i].requiresPartner || animationStateTypes[i].onlyAlone)
					|| animationStateTypes[i].requiresPartner && hasPartner
                    || animationStateTypes[i].onlyAlone && !hasPartner
                    ) 
					{
                        if (defaultIndex == -1) defaultIndex = i;
                        if (i != _lastOverrideAnimation) _animationsBuffor.Add(i);
                    }
                }

			    if (defaultIndex == -1) defaultIndex = 0;
                _lastOverrideAnimation = _animationsBuffor.Count > 0 ? _animationsBuffor[UnityEngine.Random.Range(0, _animationsBuffor.Count)] : defaultIndex;

				// Schedules the next change at a random offset within the timing range from now.
				if (!Mathf.Approximately(overrideAnimationsTiming.y, 0))
				{
                    _overrideAnimationChangeTime = UnityEngine.Random.Range(overrideAnimationsTiming.x, overrideAnimationsTiming.y) + Time.time;
                }
            }

			for (int i = 0; i < actorsInside.Count; i++)
			{
				ActorHuman actor = actorsInside[i];
				if (actor.Animator == null)
					continue;
                // Pose fallbacks apply only when the list is empty; a chosen entry with hash -1
                // sets no bool at all.
                if (overrideAnimationsHashes.Length > 0 && _lastOverrideAnimation > -1)
				{
					if(overrideAnimationsHashes[_lastOverrideAnimation] != -1) actor.Animator.SetBool(overrideAnimationsHashes[_lastOverrideAnimation], true);
				}
				else if (actorPosition == SlotActorPosition.Lying)
				{
					actor.Animator.SetBool(_lyingCarriedAnimationHash, true);
				}
				else if (actorPosition == SlotActorPosition.Sitting)
				{
					actor.Animator.SetBool(_sittingAnimationHash, true);
				}
			}
			Events.ActorsHolder.Slot.OnAnimationChange.Invoke(this);
		}

		/// <summary>
		/// Refreshes the animations once an actor enters the linked slot
		/// </summary>
		/// <param name="human"></param>
		public void OnLinkedSlotActorEnter(ActorHolder holder, ActorHuman human)
		{
			// Reacts only to enters into the linked slot, then unsubscribes so it runs once per
			// subscription.
			if (holder.GetActorsSlot(human) != linkedSlot)
				return;
			Events.ActorsHolder.Slot.OnEnter -= OnLinkedSlotActorEnter;
			ProcessAnimator();
		}

		/// <summary>
		/// Clears every bool this slot or any sub-slot can set, plus the pose bools and Speed, so
		/// switching lists leaves nothing stale; passing true first calls each actor's own
		/// ResetAnimator.
		/// </summary>
		private void ResetAnimator(bool resetActorsInsideAnimator = false)
		{
			for (int i = 0; i < actorsInside.Count; i++)
			{
				ActorHuman actor = actorsInside[i];
				if (actor.Animator == null)
					continue;
				if (resetActorsInsideAnimator)
				{
					actor.ResetAnimator();
				}
				for(int j = 0; j < _overrideAnimationHashes.Length; j++)
				{
					if(_overrideAnimationHashes[j] != -1) actor.Animator.SetBool(_overrideAnimationHashes[j], false);
				}
				if (subHolders != null)
				{
					foreach (SubHolderSlot subholder in subHolders)
					{
						int[] subHashes = subholder.AnimationHashes;
						for (int j = 0; subHashes != null && j < subHashes.Length; j++)
						{
							if (subHashes[j] != -1) actor.Animator.SetBool(subHashes[j], false);
						}
					}
				}
				actor.Animator.SetBool(_lyingAnimationHash, false);
				actor.Animator.SetBool(_lyingCarriedAnimationHash, false);
				actor.Animator.SetBool(_sittingAnimationHash, false);
				actor.Animator.SetFloat(_animatorSpeedHash, 0);
			}
		}

        private void Awake()
		{
			if (debug) UnityEngine.Debug.Log("a");
			OnLinkedSlotActorEnterAction = OnLinkedSlotActorEnter;

            // Sub-slots anywhere under this object, inactive ones included, are appended to the
            // serialized list and indexed by their position in it.
            subHolders.AddRange(GetComponentsInChildren<SubHolderSlot>(true));

			for (int i = 0; i < subHolders.Count; i++)
			{
				subHolders[i].AssignIndex(i);
			}

			// Tier -1 is the unbuilt state; tiers 0 to 2 map to the T1 to T3 doors.
			holderDoors.Add(-1, linkedDoorUnbuild);
			holderDoors.Add(0, linkedDoorT1);
            holderDoors.Add(1, linkedDoorT2);
            holderDoors.Add(2, linkedDoorT3);

			// Links pair up: if the other slot names no partner, it points back here.
			if (linkedSlot != null && linkedSlot.linkedSlot == null)
			{
				linkedSlot.linkedSlot = this;
			}

			if (togglableIfFilled != null) togglableIfFilled.SetActive(false);

			if (overrideAnimations.Length > 0)
			{
				_overrideAnimationHashes = new int[overrideAnimations.Length];
				for (int i = 0; i < overrideAnimations.Length; i++)
				{
					// "---" keeps the entry's index aligned with overrideAnimations while storing
					// -1, which the animator code skips.
					if (overrideAnimations[i].animation == "---")
					{
						_overrideAnimationHashes[i] = -1;
						continue;
					}
					_overrideAnimationHashes[i] = Animator.StringToHash(overrideAnimations[i].animation);
				}
			}
			else {
				_overrideAnimationHashes = new int[0];
			}

			// Outside slots snap to the nearest navmesh point within 5 units, on any area.
			if (isOutside && !ignoreNavMeshRepositioning)
			{
				NavMeshHit hit;
				if (NavMesh.SamplePosition(transform.position, out hit, 5f, int.MaxValue))
				{
					transform.position = hit.position;
				}
				else
				{
					Debug.LogError("Error while initializing slot " + name + ". The slot is too far from the walkable navmesh!", gameObject);
				}
			}

			_overrideAnimationChangeTime = -1;
			_lastOverrideAnimation = -1;

			if (_animationsWatcher == null)
			{
				_animationsWatcher = gameObject.AddComponent<HolderSlotAnimationsWatcher>();
				RefreshAnimationsWatcherState();
            }
		}

		/// <summary>
		/// Checks only the slot's own override list, not a sub-slot's.
		/// </summary>
		public void RefreshAnimationsWatcherState()
		{
			_animationsWatcher.enabled = _overrideAnimationHashes.Length != 0 && actorsInside.Count > 0;
		}

		/// <summary>
		/// Registers with the holder while enabled; OnDisable removes it again.
		/// </summary>
		private void OnEnable()
		{
			if(Holder != null)
			{
                Holder.AddSlot(this);
            }
        }

		private void OnDisable()
		{
			if (Holder != null)
			{
				Holder.RemoveSlot(this);
			}
			Events.ActorsHolder.Slot.OnEnter -= OnLinkedSlotActorEnter;
        }

		/// <summary>
		/// HolderSlotMovementWatcher calls this each frame. IsDirty turns true on a call that sees
		/// transform.hasChanged and false on the next call that does not; hasChanged is reset so
		/// each change is seen once.
		/// </summary>
		public void UpdateTransformChange()
		{
            if (transform.hasChanged)
            {
                IsDirty = true;
                transform.hasChanged = false;
                return;
            }

            if (IsDirty)
                IsDirty = false;
        }

		private void OnDestroy()
		{
			Events.ActorsHolder.Slot.OnEnter -= OnLinkedSlotActorEnter;
		}
    }
}
