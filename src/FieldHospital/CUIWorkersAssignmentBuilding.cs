/*
 * Base panel for assigning workers of one job to one building type, identified by the abstract
 * Building key. RefreshContents grows a set of slot widgets to the room's capacity, fills them
 * with the workers GetActorsAssigned keeps and marks slots beyond capacity as locked. Subclasses
 * fill their statistics in RefreshDetails, which reruns when an actor enters a holder of this
 * building type or any actor dies. Shift controls read their unlock state from the admission
 * tent's room and read or write the shift type on the building's current worker or production
 * behaviour, choosing the medic or nurse field from the parent child view's job.
 */
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using StringBuilder = System.Text.StringBuilder;

namespace FieldHospital
{
    /// <summary>
    /// Base Worker Assignment for buildings
    /// </summary>
    public abstract class CUIWorkersAssignmentBuilding : CUIWorkersAssignmentHolder
    {
        /// <summary>
        /// Building type key used to find this panel's building and room and to filter holder enter
        /// events.
        /// </summary>
        public abstract string Building { get; }

        public virtual string Context => Building;

        public override bool HasFreeSlots => base.HasFreeSlots;

        [SerializeField]
        private CUIWorkersAssignmentWorker slotPrefab;
        [SerializeField]
        private GameObject shiftsParent;
        [SerializeField]
        private Image shiftImage8h;
        [SerializeField]
        private Image shiftImage12h;
        [SerializeField]
        private Image shiftImage24h;
        [SerializeField]
        private Button shiftButton8h;
        [SerializeField]
        private Button shiftButton12h;
        [SerializeField]
        private Button shiftButton24h;
        [SerializeField]
        private bool inlcludeAllRooms;

        /// <summary>
        /// Parent child view whose Job decides whether shift changes target the medic or the nurse
        /// shift field.
        /// </summary>
        private CUIWorkersAssignmentChild _parentChild;

        /// <summary>
        /// Template layout: hex colour at indices 8 to 13, current count at 15 to 17 and maximum at
        /// 27 to 28; SetCurrentMaxText writes into those positions in place.
        /// </summary>
        private StringBuilder _builderWithMax = new("<color=#000000>999</color>/99", 29);
        private StringBuilder _builder = new("999", 3);
        /// <summary>
        /// Integer part at 0 to 2, decimal point at 3, two fraction digits at 4 to 5.
        /// </summary>
        private StringBuilder _builderDouble = new("999.99", 6);
        /// <summary>
        /// Percent digits sit at 1 to 2 here and at 1 to 3 in the long variant, which
        /// SetPercentBonusText picks for values with more than two digits.
        /// </summary>
        private StringBuilder _bonusBuilder = new("+99%", 4);
        private StringBuilder _bonusBuilderLong = new("+999%", 5);

        /// <summary>
        /// Both colours are six hex digits, the width of the colour field in the max-count
        /// template.
        /// </summary>
        private static readonly string colorBad = "BC2525";
        private static readonly string colorOK = "B9B9B9";
        
        protected override void Awake()
        {
            base.Awake();
            _parentChild = GetComponentInParent<CUIWorkersAssignmentChild>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Subscribed here and removed in OnDisable, so statistics are refreshed by these
            // events only while the panel is enabled.
            Events.ActorsHolder.OnEnter += OnEnterHolder;
            Events.Actors.States.OnDeath += OnActorDie;
        }

        public override void Activate()
        {
            base.Activate();

            // Shift unlocks are read from the admission tent's room for every building panel, not
            // from this panel's own building.
            ActorBuilding admissionTent = GetBuilding("admission_tent");

            bool unlocked8h12hShifts = admissionTent.GetRoom().HasParam("unlock_shift_system");
            bool unlocked24h8h12hShifts = admissionTent.GetRoom().HasParam("unlock_triple_shifts");
            // Without the shift system unlocked the shift group is hidden and no click listeners
            // are added; if shiftsParent is not assigned, the listeners are added regardless.
            if (shiftsParent != null)
            {
                shiftsParent.gameObject.SetActive(unlocked8h12hShifts);
                if (!unlocked8h12hShifts)
                {
                    return;
                }
            }

            if (shiftButton8h)
            {
                shiftButton8h.onClick.AddListener(() => SetShiftType(BuildingShiftType.Shift8H));
                // The 8-hour option is clickable only once triple shifts are unlocked.
                shiftButton8h.interactable = unlocked24h8h12hShifts;
            }

            if (shiftButton12h)
            {
                shiftButton12h.onClick.AddListener(() => SetShiftType(BuildingShiftType.Shift12H));
            }
            if (shiftButton24h)
            {
                shiftButton24h.onClick.AddListener(() => SetShiftType(BuildingShiftType.Shift24H));
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            Events.ActorsHolder.OnEnter -= OnEnterHolder;
            Events.Actors.States.OnDeath -= OnActorDie;

            // Clears the runtime listeners added in Activate so they do not pile up across enable
            // cycles.
            if (shiftButton8h)
            {
                shiftButton8h.onClick.RemoveAllListeners();
            }
            if (shiftButton12h)
            {
                shiftButton12h.onClick.RemoveAllListeners();
            }
            if (shiftButton24h)
            {
                shiftButton24h.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Shows the image for the building's current shift type and hides the other two. The type
        /// defaults to 24 hours and is read from the worker behaviour's medic or nurse field
        /// depending on the parent job, or else from the production behaviour; a worker behaviour
        /// with a job that is neither medic nor nurse keeps the 24-hour default.
        /// </summary>
        private void ConfigureShiftControls()
        {
            ActorBuilding building = GetBuilding();

            if (building == null)
            {
                return;
            }

            AIBehaviourWorkerBuildingBase behaviourWorker =
                building.GetCurrentBehaviour<AIBehaviourWorkerBuildingBase>();
            AIBehaviourProductionBuilding behaviourProduction =
                building.GetCurrentBehaviour<AIBehaviourProductionBuilding>();
            var shiftType = BuildingShiftType.Shift24H;
            if (behaviourWorker != null)
            {
                if (ActorMovable.IsJobCompatible(_parentChild.Job, "medic"))
                {
                    shiftType = behaviourWorker.CurrentBuildingMedicsShiftType;
                }
                else if (ActorMovable.IsJobCompatible(_parentChild.Job, "nurse"))
                {
                    shiftType = behaviourWorker.CurrentBuildingNursesShiftType;
                }
            }
            else if (behaviourProduction != null)
            {
                shiftType = behaviourProduction.CurrentBuildingShiftType;
            }

            switch (shiftType)
            {
                case BuildingShiftType.Shift24H:
                    if (shiftImage8h)
                    {
                        shiftImage8h.gameObject.SetActive(false);
                    }
                    if (shiftImage12h)
                    {
                        shiftImage12h.gameObject.SetActive(false);
                    }
                    if (shiftImage24h)
                    {
                        shiftImage24h.gameObject.SetActive(true);
                    }
                    break;
                case BuildingShiftType.Shift12H:
                    if (shiftImage8h)
                    {
                        shiftImage8h.gameObject.SetActive(false);
                    }
                    if (shiftImage12h)
                    {
                        shiftImage12h.gameObject.SetActive(true);
                    }
                    if (shiftImage24h)
                    {
                        shiftImage24h.gameObject.SetActive(false);
                    }
                    break;
                case BuildingShiftType.Shift8H:
                    if (shiftImage8h)
                    {
                        shiftImage8h.gameObject.SetActive(true);
                    }
                    if (shiftImage12h)
                    {
                        shiftImage12h.gameObject.SetActive(false);
                    }
                    if (shiftImage24h)
                    {
                        shiftImage24h.gameObject.SetActive(false);
                    }
                    break;
                default:
                    // Any other enum value stops RefreshContents with an exception before the
                    // slots are rebuilt.
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Cycles the same shift field ConfigureShiftControls reads: 8h to 12h to 24h, then back to
        /// 8h when triple shifts are unlocked or to 12h otherwise, so without that unlock it
        /// alternates between 12h and 24h. Any other value resets to 24h. Nothing changes while the
        /// shift system itself is locked.
        /// </summary>
        public void ToggleShiftType()
        {
            ActorBuilding building = GetBuilding();

            if (building == null)
            {
                return;
            }
            ActorBuilding admission = GetBuilding("admission_tent");
            bool unlocked8h12hShifts = admission.GetRoom().HasParam("unlock_shift_system");
            if (!unlocked8h12hShifts)
            {
                return;
            }
            bool unlocked24h8h12hShifts = admission.GetRoom().HasParam("unlock_triple_shifts");
            AIBehaviourWorkerBuildingBase behaviourWorker =
                building.GetCurrentBehaviour<AIBehaviourWorkerBuildingBase>();
            AIBehaviourProductionBuilding behaviourProduction =
                building.GetCurrentBehaviour<AIBehaviourProductionBuilding>();
            if (behaviourWorker != null)
            {
                if (ActorMovable.IsJobCompatible(_parentChild.Job, "medic"))
                {
                    behaviourWorker.CurrentBuildingMedicsShiftType = behaviourWorker.CurrentBuildingMedicsShiftType switch
                    {
                        BuildingShiftType.Shift8H => BuildingShiftType.Shift12H,
                        BuildingShiftType.Shift12H => BuildingShiftType.Shift24H,
                        BuildingShiftType.Shift24H => unlocked24h8h12hShifts ? BuildingShiftType.Shift8H : BuildingShiftType.Shift12H,
                        _ => BuildingShiftType.Shift24H
                    };
                }
                else if (ActorMovable.IsJobCompatible(_parentChild.Job, "nurse"))
                {
                    behaviourWorker.CurrentBuildingNursesShiftType = behaviourWorker.CurrentBuildingNursesShiftType switch
                    {
                        BuildingShiftType.Shift8H => BuildingShiftType.Shift12H,
                        BuildingShiftType.Shift12H => BuildingShiftType.Shift24H,
                        BuildingShiftType.Shift24H => unlocked24h8h12hShifts ? BuildingShiftType.Shift8H : BuildingShiftType.Shift12H,
                        _ => BuildingShiftType.Shift24H
                    };
                }
            }
            else if (behaviourProduction != null)
            {
                behaviourProduction.CurrentBuildingShiftType = behaviourProduction.CurrentBuildingShiftType switch
                {
                    BuildingShiftType.Shift8H => BuildingShiftType.Shift12H,
                    BuildingShiftType.Shift12H => BuildingShiftType.Shift24H,
                    BuildingShiftType.Shift24H => unlocked24h8h12hShifts ? BuildingShiftType.Shift8H : BuildingShiftType.Shift12H,
                    _ => BuildingShiftType.Shift24H
                };
            }
            // Refreshing redraws the shift images and the slots to match the new type.
            RefreshContents();
        }

        /// <summary>
        /// Click handler for the shift buttons; writes the chosen type to the same field
        /// ToggleShiftType cycles, then refreshes.
        /// </summary>
        private void SetShiftType(BuildingShiftType buildingShiftType)
        {
            ActorBuilding building = GetBuilding();
            if (building == null)
            {
                return;
            }
            AIBehaviourWorkerBuildingBase behaviourWorker =
                building.GetCurrentBehaviour<AIBehaviourWorkerBuildingBase>();
            AIBehaviourProductionBuilding behaviourProduction =
                building.GetCurrentBehaviour<AIBehaviourProductionBuilding>();

            if (behaviourWorker != null)
            {
                if (ActorMovable.IsJobCompatible(_parentChild.Job, "medic"))
                {
                    behaviourWorker.CurrentBuildingMedicsShiftType = buildingShiftType;
                }
                else if (ActorMovable.IsJobCompatible(_parentChild.Job, "nurse"))
                {
                    behaviourWorker.CurrentBuildingNursesShiftType = buildingShiftType;
                }
            }
            else if (behaviourProduction != null)
            {
                behaviourProduction.CurrentBuildingShiftType = buildingShiftType;
            }
            RefreshContents();
        }

        /// <summary>
        /// Reacts to every death without filtering by building.
        /// </summary>
        private void OnActorDie(Actor actor, bool dispose)
        {
            RefreshDetails();
        }

        private void OnEnterHolder(ActorHolder holder, ActorHuman actor)
        {
            ActorBuilding building = holder.Building;
            // Entries into holders without a building, or into a building of another type, are
            // ignored.
            if (!building || !building.IsType(Building))
            {
                return;
            }

            RefreshDetails();
        }

        /// <summary>
        /// An empty or null name means this panel's own building; the admission tent lookups pass
        /// their key explicitly.
        /// </summary>
        protected ActorBuilding GetBuilding(string building = "")
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            return player.Actors.FindBuilding(string.IsNullOrEmpty(building) ? Building : building);
        }

        /// <summary>
        /// Main refreshing function
        /// </summary>
        public override void RefreshContents()
        {
            // Without a slot prefab nothing is refreshed, not even the shift images.
            if (slotPrefab == null)
            {
                return;
            }

            ConfigureShiftControls();

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            BuildingRoom room = player.Actors.FindBuildingRoom(Building);
            if (!room)
            {
                return;
            }

            // Slot widgets are only ever added, never destroyed, so after capacity drops there are
            // more widgets than slots.
            int slots = GetSlotsCapacity(inlcludeAllRooms);

            if (_slots.Count < slots)
            {
                while (_slots.Count < slots)
                {
                    CUIWorkersAssignmentWorker worker = Instantiate(slotPrefab, slotsParent);
                    worker.Initialize();
                    _slots.Add(worker);
                }
            }

            List<ActorHuman> workers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            GetActorsAssigned(ref workers);

            int appliedSloted = 0;
            // Workers fill slots in list order. A medic team member is skipped when ContainsActor
            // reports their partner, and anyone with a task assignment or prepared to assign gets
            // no slot.
            for (int j = 0; j < workers.Count; j++)
            {
                ActorHuman actor = workers[j];
                ActorSideDataWorker sideData = actor.GetSideData<ActorSideDataWorker>();
                ActorSideDataMedicTeam medicTeam = sideData as ActorSideDataMedicTeam;
                if (medicTeam != null)
                {
                    if (ContainsActor(medicTeam.Partner))
                    {
                        continue;
                    }
                }

                if (sideData.HasTaskAssignment == false  && sideData.IsPreparedToAssign==false)
                {
                    _slots[appliedSloted++].AssignWorker(actor);
                }
            }

            // Unfilled widgets are marked locked only beyond current capacity: with capacity 4,
            // six widgets and two workers, widgets 2 and 3 stay open and 4 and 5 show the lock.
            for (; appliedSloted < _slots.Count; appliedSloted++)
            {
                _slots[appliedSloted].ToggleLockedMarker(appliedSloted >= slots);
            }

            ObjectPool.ReturnToGenericPool(workers);
        }

        /// <summary>
        /// With inluceAllRooms the building-wide slot count for _job is used; otherwise the
        /// capacity for _job of the building's room at its current tier.
        /// </summary>
        protected virtual int GetSlotsCapacity(bool inluceAllRooms = false)
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            if (inluceAllRooms)
            {
                return player.Actors.FindBuilding(Building).GetCountOfAllSlotsInBuilding(_job);
            }
            else
            {
                return player.Actors.FindBuildingRoom(Building).GetCapacitySlotsOfJobForCurrentTier(_job);
            }
        }

        /// <summary>
        /// Gets all assigned internal workers
        /// </summary>
        /// <param name="workers"></param>
        protected virtual void GetActorsAssigned(ref List<ActorHuman> workers)
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            player.Actors.GetAllActorsWithJob(_job, ref workers);
            for (int i = 0; i < workers.Count; i++)
            {
                ActorSideDataWorker sideData = workers[i].GetSideData<ActorSideDataWorker>();

                // Drops workers who are unhealthy or in rehab, have no worker side data, are
                // assigned to an incompatible building type, already have a task assignment or are
                // prepared to assign.
                if (workers[i].UnhealthyOrInRehab
                    || sideData == null 
                    || !ActorBuilding.IsTypeCompatible(Building, sideData.AssignedBuildingType,"") 
                    || sideData.HasTaskAssignment
                    || sideData.IsPreparedToAssign)
                {
                    // Decrementing i after RemoveAt makes the next iteration look at the element
                    // that shifted into the freed index.
                    workers.RemoveAt(i--);
                }
            }
        }

        public virtual void OnActorAssigned(ActorHuman actor)
        {
        }

        public virtual void OnActorUnassigned(ActorHuman actor)
        {
        }

        /// <summary>
        /// Picks the warning colour when the current count exceeds the maximum, for example 5 of 4,
        /// and the normal colour at or below it, then writes the colour and both numbers into the
        /// template.
        /// </summary>
        protected void SetCurrentMaxText(TMP_Text text, int countCurrent, int countMax)
        {
            string colorHex = countCurrent > countMax ? colorBad : colorOK;

            for (int i = 0; i < colorHex.Length; ++i)
            {
                _builderWithMax[8 + i] = colorHex[i];
            }

            TextUtility.FillIntToStringBuilder(_builderWithMax, countCurrent, 15, 17);
            TextUtility.FillIntToStringBuilder(_builderWithMax, countMax, 27, 28);

            text.SetText(_builderWithMax);
        }

        protected void SetNumberText(TMP_Text text, int count)
        {
            TextUtility.FillIntToStringBuilder(_builder, count);

            text.SetText(_builder);
        }

        protected void SetDoubleNumberText(TMP_Text text, double count)
        {
            // The fraction is truncated to two digits, not rounded: 2.5 gives 2 and 50.
            int integerPart = (int)count;
            int fractionalPart = (int)((count - integerPart) * 100);

            TextUtility.FillIntToStringBuilder(_builderDouble,integerPart, 0, 2);
            TextUtility.FillIntToStringBuilder(_builderDouble, fractionalPart, 4, 5);

            // For fractions below ten a 0 goes into the first fraction position, for example
            // 4.0625 gives fraction 6, so the hundredths read 06.
            if (fractionalPart < 10)
            {
                TextUtility.FillIntToStringBuilder(_builderDouble, 0, 4, 4);
            }
            
            text.SetText(_builderDouble);
        }

        protected void SetPercentBonusText(TMP_Text text, int bonus)
        {
            bool largeBonus = false;
            // For example, 25 uses the +99% template and 150 uses the +999% one.
            if (MathUtility.CountDigits(bonus) > 2)
            {
                largeBonus = true;
            }
            StringBuilder stringBuilder = largeBonus ? _bonusBuilderLong : _bonusBuilder;
            TextUtility.FillIntToStringBuilder(stringBuilder, bonus, 1, largeBonus ? 3 : 2);
            
            text.SetText(stringBuilder);
        }
    }
}
