/*
 * Holds a worker's building assignment, task assignment and shift slot, and applies the side
 * effects of changing them. AssignBuilding tears down the previous building, resolves production
 * item keys to their related building, fires removal and assignment events, picks a shift slot
 * from the building's behaviour, and subscribes to resource events for production work. Any change
 * of building, task or shift goes through RefreshTraitsFromActor twice: once with isRemove before
 * the field changes and once after it, so coworker effects are looked up under the old and then
 * the new grouping. Update gates experience on the shift hours and runs a timed preference check
 * that can award morale and later re-roll the preference. Serialize and Deserialize persist the
 * four assignment fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FieldHospital;
using Base;
using static Base.GameData;

namespace FieldHospital
{
    public class ActorSideDataWorker : ActorSideDataExperience
    {
        /// <summary>
        /// 24H covers the whole day, the 12H pair splits it in halves and the 8H triple in thirds,
        /// at the hours set by the constants below. Saves store these as integers, so reordering
        /// the members changes what old saves load.
        /// </summary>
        public enum ActorShiftType
        {
            Unassigned,
            Shift24H,
            Shift12H1,
            Shift12H2,
            Shift8H1,
            Shift8H2,
            Shift8H3
        }

        /// <summary>
        /// Start hours on a 24-hour clock, read by IsOnShift: 12H1 runs 8 to 20 and 12H2 runs 20 to
        /// 8 across midnight; the 8H shifts run 6 to 14, 14 to 22 and 22 to 6.
        /// </summary>
        public const int Shift12StartTime1 = 8;
        public const int Shift12StartTime2 = 20;
        public const int Shift8StartTime1 = 6;
        public const int Shift8StartTime2 = 14;
        public const int Shift8StartTime3 = 22;

        /// <summary>
        /// Accumulates TimeFlowDeltaTime in Update. Each check subtracts the delay rather than
        /// resetting to zero, so any overshoot carries into the next interval.
        /// </summary>
        private float _preferenceCheckTimer = 0f;
        private const float PREFERENCE_CHECK_TIMER_DELAY = 10f;

        public ActorHuman Worker => actor as ActorHuman;

        /// <summary>
        /// Holds either a building type or a production item key (medicine, alcohol or food). Code
        /// that needs a building id maps item keys through GameData.Items[...].related_building.
        /// </summary>
        public string AssignedBuildingType { get; private set; }
        public string AssignedTaskType { get; private set; }
        /// <summary>
        /// Staged by PrepareTask and cleared by AssignTask.
        /// </summary>
        public string PreparedTaskType { get; private set; }
        public bool RepairTask { get; set; } = false;

        public ActorShiftType AssignedShiftType { get; private set; }

        /// <summary>
        /// Drops the production subscription that AssignBuilding or Deserialize may have added, so
        /// a disabled component gets no resource callbacks.
        /// </summary>
        private void OnDisable()
        {
            Events.Gameplay.Workers.OnResourceCreated.Unsubscribe(OnResourceCreated);
        }

        /// <summary>
        /// A null or empty building falls back to the default building of the worker's job. Passing
        /// includeShift as false skips shift selection and the production subscription.
        /// </summary>
        public virtual void AssignBuilding(string building = null, bool includeShift = true)
        {
            // Not pretty but prevents perma state of very exhausted engineers
            if (AssignedBuildingType != null)
            {
                // Traits are removed only when leaving a non-lodging building, matching the later
                // step that adds them only for non-lodging buildings.
                if (AssignedBuildingType != "staff_lodging")
                    RefreshTraitsFromActor(Worker, true);

                // When the previous assignment was a production item, engineers have their
                // behaviours disposed until idle and the old resource subscription is dropped, so
                // counts from the old line stop arriving.
                if (GameData.Items.HasKey(AssignedBuildingType))
                {
                    if (Worker.JobNoTier == "engineer")
                    {
                        while (!Worker.IsIdle)
                            Worker.ClearAndDisposeBehaviour();
                    }

                    Events.Gameplay.Workers.OnResourceCreated.Unsubscribe(OnResourceCreated);
                }
            } 
            // Engineers moving into a production item get the same behaviour clearing.
            if (GameData.Items.HasKey(building) && Worker.JobNoTier == "engineer")
            {
                while (!Worker.IsIdle)
                    Worker.ClearAndDisposeBehaviour();
            }
            // Clears the resting state that AssignTask can add for upgrade tasks.
            Worker.RemoveState("breakTime_resting");

            // Captured before the overwrite so the removal event names the building being left.
            var building0 = AssignedBuildingType;
            AssignedBuildingType = string.IsNullOrEmpty(building) ? GameData.Units[Worker.Job].default_building : building;

            Events.Actors.States.OnRemoveFromBuilding.Invoke(Worker, building0);

            // Production is detected by substring on the type. For example, a key containing
            // "food" is looked up in GameData.Items and its related_building becomes the id used
            // for events and the building lookup.
            bool isProduction = AssignedBuildingType.Contains("medicine") || AssignedBuildingType.Contains("alcohol") || AssignedBuildingType.Contains("food");
            string buildingID = isProduction ? GameData.Items[AssignedBuildingType].related_building : AssignedBuildingType;

            Events.Actors.States.OnAssignToBuilding.Invoke(Worker, buildingID);
            Events.Actors.States.OnAssignmentChange.Invoke(buildingID);

            // Doctors get no shift here. For other jobs the shift length comes from the building's
            // current behaviour.
            if (includeShift && !Worker.IsJob("doctor"))
            {
                ActorBuilding buildingActor = PlayersManager.GetPlayerAgent<PlayerGameAgent>().Actors.FindBuilding(buildingID);

                if (buildingActor)
                {
                    var behaviour = buildingActor.CurrentBehaviour as AIBehaviourWorkerBuildingBase;
                    if (behaviour != null)
                    {
                        // Jobs that are neither medic- nor nurse-compatible stay on 24H. The medic
                        // test comes first, so a job compatible with both uses the medics' shift.
                        var shiftType = BuildingShiftType.Shift24H;
                        if (ActorMovable.IsJobCompatible(Worker.Job, "medic"))
                        {
                            shiftType = behaviour.CurrentBuildingMedicsShiftType;
                        }
                        else if (ActorMovable.IsJobCompatible(Worker.Job, "nurse"))
                        {
                            shiftType = behaviour.CurrentBuildingNursesShiftType;
                        }

                        // EvaluateShiftID reads the current AssignedShiftType, so a worker keeps
                        // their slot index when the new building uses the same shift length.
                        AssignBuildingShift(shiftType, EvaluateShiftID(shiftType));
                    }
                }

                // A production behaviour sets the shift from its own setting, and the worker
                // starts receiving OnResourceCreated for energy loss and experience.
                if (isProduction && buildingActor)
                {
                    var behaviour = buildingActor.CurrentBehaviour as AIBehaviourProductionBuilding;
                    if (behaviour != null)
                    {
                        var shiftType = behaviour.CurrentBuildingShiftType;
                        AssignBuildingShift(shiftType, EvaluateShiftID(shiftType));

                        Events.Gameplay.Workers.OnResourceCreated.Subscribe(OnResourceCreated);
                    }
                }

                // Lodging sets the shift to Unassigned, which IsOnShift treats as always on shift.
                if (buildingActor && buildingActor.TypeNoTier == "staff_lodging")
                {
                    AssignShift(ActorShiftType.Unassigned);
                }
            }

            // Tests the argument, not the resolved AssignedBuildingType, so a call that falls back
            // to the default building adds no coworker effects here.
            if (building != "staff_lodging" && !string.IsNullOrEmpty(building))
            {
                RefreshTraitsFromActor(Worker);
            }

            // While a load is pending the stored params are left alone. Otherwise the assignment
            // clock restarts and the reshuffle back-off returns to its shortest wait in Update.
            if (!GameSave.LoadPending)
            {
                Worker.SetParamModifier("LastAssignmentChange", DayTimeController.FullDate);
                Worker.SetParamModifier("AssignmentReshuffle", 0);
            }

            if (string.IsNullOrEmpty(building))
            {
                _shiftJob = "";
            }
            else
            {
                // Nurses in admission tents tend, any worker in rehab tents rehabilitates and in
                // engineering depots constructs. Every other building gets an empty _shiftJob, as
                // does an empty building argument.
                if (ActorBuilding.IsTypeCompatible(building, "admission_tent") && Worker.IsJob("nurse"))
                {
                    _shiftJob = "job_tending";
                }
                else if (ActorBuilding.IsTypeCompatible(building, "rehab_tent"))
                {
                    _shiftJob = "job_rehabilitating";
                }
                else if (ActorBuilding.IsTypeCompatible(building, "engineering_depot"))
                {
                    _shiftJob = "job_construct";
                }
                else
                {
                    _shiftJob = "";
                }

                if (_shiftJob != null)
                {
                    _timeBetweenExpTicks = 0;
                }
            }

            // Clear very exhausted effect once energy has recovered
            if (!Worker.IsJob("doctor"))
            {
                // Same recovery check as in Deserialize: the state is dropped once energy reaches
                // the configured threshold.
                if (Worker.HasState("very_exhausted"))
                {
                    if (Worker.EnergyPercentage >= GameData.Shifts.actor_exhausted.energy_threshold_float)
                    {
                        actor.RemoveState("very_exhausted");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the slot index (0, 1 or 2) that AssignBuildingShift turns into a concrete shift.
        /// A worker already on a shift of the target length keeps its index; for example, Shift8H3
        /// entering an 8H building gives 2. A worker on a shift of another length gets 0, and
        /// unassigned workers are balanced below.
        /// </summary>
        private int EvaluateShiftID(BuildingShiftType targetShiftType)
        {
            int result = 0;

            if (targetShiftType == BuildingShiftType.Shift12H && AssignedShiftType == ActorShiftType.Shift12H2)
            {
                result = 1;
            }
            else if (targetShiftType == BuildingShiftType.Shift8H)
            {
                result = AssignedShiftType switch
                {
                    ActorShiftType.Shift8H2 => 1,
                    ActorShiftType.Shift8H3 => 2,
                    _ => 0,
                };
            }

            // Balances only unassigned workers, against same-job coworkers counted under
            // AssignedBuildingType, which the caller has already updated.
            if (AssignedShiftType == ActorShiftType.Unassigned && targetShiftType != BuildingShiftType.Shift24H)
            {
                PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>();
                if (targetShiftType == BuildingShiftType.Shift12H)
                {
                    int count1 = player.Actors.CountActorsAssignedToBuildingShift(AssignedBuildingType, Worker.Job, ActorShiftType.Shift12H1);
                    int count2 = player.Actors.CountActorsAssignedToBuildingShift(AssignedBuildingType, Worker.Job, ActorShiftType.Shift12H2);

                    // Ties go to the first slot; for example, counts 3 and 2 give slot 1, the
                    // second shift.
                    if (count1 > count2)
                    {
                        result = 1;
                    }
                }
                else if (targetShiftType == BuildingShiftType.Shift8H)
                {
                    int count1 = player.Actors.CountActorsAssignedToBuildingShift(AssignedBuildingType, Worker.Job, ActorShiftType.Shift8H1);
                    int count2 = player.Actors.CountActorsAssignedToBuildingShift(AssignedBuildingType, Worker.Job, ActorShiftType.Shift8H2);
                    int count3 = player.Actors.CountActorsAssignedToBuildingShift(AssignedBuildingType, Worker.Job, ActorShiftType.Shift8H3);

                    // Traces: counts (1,1,1) give 0; (2,1,1) gives 1, since count2 is not above
                    // count3; (2,2,1) gives 2.
                    if (count1 > count2 || count1 > count3)
                    {
                        if (count2 > count3)
                        {
                            result = 2;
                        }
                        else
                        {
                            result = 1;
                        }
                    }
                }
            }

            return result;
        }

        public void Update()
        {
            // Runs every frame; the ExperienceTick override below skips it when the worker is off
            // shift.
            ExperienceTick();

            _preferenceCheckTimer += DayTimeController.TimeFlowDeltaTime;
            if (_preferenceCheckTimer < PREFERENCE_CHECK_TIMER_DELAY)
            {
                return;
            }

            // for savefiles before this feature update
            if (string.IsNullOrEmpty(Worker.GetStringParam("WorkerPreference")))
            {
                return;
            }

            _preferenceCheckTimer -= PREFERENCE_CHECK_TIMER_DELAY;

            int lastChangeTime = (int)Worker.GetParam("LastAssignmentChange");

            int timeSinceAssignmentChange = DayTimeController.FullDate - lastChangeTime;
            // Both time values come from DayTimeController.FullDate. The configured time is
            // multiplied by 60 to compare against that difference.
            if (timeSinceAssignmentChange < GameData.Etc.preferences.morale_reward_time_required_int * 60)
            {
                return;
            }

            // Assign morale reward
            if (Worker.GetParam("AssignmentMoraleAwarded") < 1)
            {
                Worker.SetParamModifier("AssignmentMoraleAwarded", 1);

                // Check if preference matches
                // -> award player
                if (IsPreferenceMet())
                {
                    var player = PlayersManager.GetPlayerAgent(Worker.Owner) as PlayerGameAgent;
                    // Morale is added to the owning player's globalMorale metadata only when the
                    // preference is met. The preference is reset to "any" either way, and
                    // IsPreferenceMet returns false for "any".
                    player.Metadata["globalMorale"] += GameData.Etc.preferences.morale_reward_int;
                }

                // Clear preference
                Worker.SetStringParam("WorkerPreference", "any");
                Worker.SetStringParam("WorkerPreferenceContent", "");
            }

            int reshuffleInt = (int)Worker.GetParam("AssignmentReshuffle");
            // Back-off: each pass raises AssignmentReshuffle, and the wait is measured from the
            // last assignment change. If change_time_required_int were 2, rolls would happen at
            // differences of 120, 240, 360 and so on.
            if (timeSinceAssignmentChange < GameData.Etc.preferences.change_time_required_int * 60 * (1 + reshuffleInt))
            {
                return;
            }

            Worker.SetParamModifier("AssignmentReshuffle", reshuffleInt + 1);

            // A staff member may change their preference
            if (UnityEngine.Random.Range(0, 100) < GameData.Etc.preferences.change_chance_int)
            {
                Worker.GenerateWorkerPreference();
            }
        }

        /// <summary>
        /// Maps a building shift length plus a slot index to a worker shift. For 12H any nonzero
        /// type gives H2; for 8H any type other than 0 or 1 gives H3; an unknown length keeps the
        /// current shift. Unlike AssignShift, it does not refresh traits and fires the event even
        /// when nothing changes.
        /// </summary>
        public void AssignBuildingShift(BuildingShiftType buildingShift, int type = 0)
        {
            var shiftType = buildingShift switch
            {
                BuildingShiftType.Shift24H => ActorShiftType.Shift24H,
                BuildingShiftType.Shift12H => type == 0 ? ActorShiftType.Shift12H1 : ActorShiftType.Shift12H2,
                BuildingShiftType.Shift8H => type switch
                {
                    0 => ActorShiftType.Shift8H1,
                    1 => ActorShiftType.Shift8H2,
                    _ => ActorShiftType.Shift8H3
                },
                _ => AssignedShiftType,
            };

            AssignedShiftType = shiftType;
            Events.Actors.States.OnShiftChanged.Invoke(actor);
        }

        /// <summary>
        /// Returns false for workers with a task, in lodging, or with the "any" preference. A
        /// preference containing "avoid" inverts the comparison. For example, "avoid" on a shift
        /// preference with selection "Shift8H2" while on Shift8H1 gives (false == false), which is
        /// true.
        /// </summary>
        public bool IsPreferenceMet()
        {
            if (HasTaskAssignment)
            {
                return false;
            }

            // Item keys are translated to their related building so a building preference matches
            // production assignments.
            string assignedBuilding = GameData.Items.HasKey(AssignedBuildingType) ? GameData.Items[AssignedBuildingType].related_building : AssignedBuildingType;
            if (assignedBuilding == "staff_lodging")
            {
                return false;
            }

            string preference = Worker.GetStringParam("WorkerPreference");
            if (preference == "any")
            {
                return false;
            }

            string selection = Worker.GetStringParam("WorkerPreferenceContent");
            bool successCondition = !preference.Contains("avoid");

            if (preference.Contains("shift"))
            {
                // An unrecognised selection string, including "Shift12H1" itself, maps to
                // Shift12H1.
                ActorShiftType shiftType = selection switch
                {
                    "Shift12H2" => ActorShiftType.Shift12H2,
                    "Shift8H1" => ActorShiftType.Shift8H1,
                    "Shift8H2" => ActorShiftType.Shift8H2,
                    "Shift8H3" => ActorShiftType.Shift8H3,
                    _ => ActorShiftType.Shift12H1
                };

                // Check if shift matches and preference is successCondition. If both true, meet preference.
                return (AssignedShiftType == shiftType) == successCondition;
            }
            else
            {
                // Check if building matches and preference is successCondition. If both true, meet preference.
                return (assignedBuilding == selection) == successCondition;
            }
        }

        public void OnResourceCreated(string resource, int count)
        {
            // Counts only resources produced by the worker's own current production behaviour. An
            // unlisted resource gives zero energy loss and no experience.
            if (Worker.CurrentBehaviour is AIBehaviourProductionBuilding pb && pb.GetResourceBeingCreated(Worker) == resource)
            {
                float energyLoss = 0;
                if (resource == "physical_medicine")
                {
                    energyLoss = GameData.Shifts.job_produce_red_med.enegy_loss_float;
                    AwardExperience("job_produce_red_med", "", count);
                }
                else if (resource == "chemical_medicine")
                {
                    energyLoss = GameData.Shifts.job_produce_green_med.enegy_loss_float;
                    AwardExperience("job_produce_green_med", "", count);
                }
                else if (resource == "psychological_medicine")
                {
                    energyLoss = GameData.Shifts.job_produce_blue_med.enegy_loss_float;
                    AwardExperience("job_produce_blue_med", "", count);
                }
                else if (resource == "alcohol")
                {
                    energyLoss = GameData.Shifts.job_produce_alcohol.enegy_loss_float;
                    AwardExperience("job_produce_alcohol", "", count);
                }
                else if (resource == "food")
                {
                    energyLoss = GameData.Shifts.job_produce_food.enegy_loss_float;
                    AwardExperience("job_produce_food", "", count);
                }

                // Energy loss is scaled by STAT_RESOLUTION and truncated before being subtracted
                // from stat index 1; with made-up values of 0.5 and 100, this takes off 50.
                Worker.ChangeStat(1, -(int)(energyLoss * FieldHospital.Actor.STAT_RESOLUTION));
            }
        }

        /// <summary>
        /// Cycles through slots of the same length. Unassigned becomes 24H, and 24H maps to itself,
        /// so AssignShift returns early.
        /// </summary>
        public void ToggleShift()
        {
            AssignShift(
                AssignedShiftType switch
                {
                    ActorShiftType.Unassigned => ActorShiftType.Shift24H,
                    ActorShiftType.Shift24H => ActorShiftType.Shift24H,
                    ActorShiftType.Shift12H1 => ActorShiftType.Shift12H2,
                    ActorShiftType.Shift12H2 => ActorShiftType.Shift12H1,
                    ActorShiftType.Shift8H1 => ActorShiftType.Shift8H2,
                    ActorShiftType.Shift8H2 => ActorShiftType.Shift8H3,
                    ActorShiftType.Shift8H3 => ActorShiftType.Shift8H1,
                    _ => ActorShiftType.Unassigned
                }
            );
        }

        /// <summary>
        /// The order matters: traits are removed while AssignedShiftType still names the old shift,
        /// because RefreshTraitsFromActor finds coworkers by the stored shift, and then re-added
        /// under the new one. Setting the same shift does nothing.
        /// </summary>
        public virtual void AssignShift(ActorShiftType shift)
        {
            if (shift == AssignedShiftType)
            {
                return;
            }

            // Remove old trait effect
            RefreshTraitsFromActor(Worker, true);

            AssignedShiftType = shift;

            // Add new trait effect
            if (shift != ActorShiftType.Unassigned)
                RefreshTraitsFromActor(Worker);

            Events.Actors.States.OnShiftChanged.Invoke(actor);
        }

        /// <summary>
        /// Example at hour 3: 12H2 is on (3 &lt; 8), 8H3 is on (3 &lt; 6), and the day shifts are
        /// off.
        /// </summary>
        public bool IsOnShift()
        {
            int time = DayTimeController.Hour;
            return AssignedShiftType switch
            {
                ActorShiftType.Unassigned or ActorShiftType.Shift24H => true,

                ActorShiftType.Shift12H1 => time >= Shift12StartTime1 && time < Shift12StartTime2,
                ActorShiftType.Shift12H2 => time >= Shift12StartTime2 || time < Shift12StartTime1,

                ActorShiftType.Shift8H1 => time >= Shift8StartTime1 && time < Shift8StartTime2,
                ActorShiftType.Shift8H2 => time >= Shift8StartTime2 && time < Shift8StartTime3,
                ActorShiftType.Shift8H3 => time >= Shift8StartTime3 || time < Shift8StartTime1,

                _ => false
            };
        }

        public int GetTimeOfLengthShift()
        {
            return AssignedShiftType switch
            {
                ActorShiftType.Unassigned => -1,

                ActorShiftType.Shift24H => 24,

                ActorShiftType.Shift12H1 => 12,
                ActorShiftType.Shift12H2 => 12,

                ActorShiftType.Shift8H1 => 8,
                ActorShiftType.Shift8H2 => 8,
                ActorShiftType.Shift8H3 => 8,
                _ => 8
            };
        }

        /// <summary>
        /// Removes coworker effects for the old task before overwriting it, then adds effects when
        /// the worker is outside lodging or has a new task.
        /// </summary>
        public virtual void AssignTask(string taskType, bool refreshTraits = true)
        {
            if (HasTaskAssignment)
            {
                RefreshTraitsFromActor(Worker, true);
            }

            AssignedTaskType = taskType;

            if (HasAssignment || !string.IsNullOrEmpty(taskType))
            {
                RefreshTraitsFromActor(Worker);
            }

            // For an upgrade task the worker cannot currently join, the worker is put into the
            // resting state, which AssignBuilding later removes.
            if (! string.IsNullOrEmpty(taskType) && GameData.Upgrades.HasKey(taskType))
            {
                ActorHuman actorHuman = actor as ActorHuman;
                if (!actorHuman.CanBeAddedToUpgradeTask)
                    actorHuman.AddState("breakTime_resting", -1);
            }

            PreparedTaskType = null;
        }

        public virtual void PrepareTask(string taskType)
        {
            PreparedTaskType = taskType;
        }

        /// <summary>
        /// True for anything other than lodging, including null or empty.
        /// </summary>
        public bool HasAssignment => AssignedBuildingType != "staff_lodging";
        public bool HasTaskAssignment => !string.IsNullOrEmpty(AssignedTaskType);
        public bool IsPreparedToAssign => !string.IsNullOrEmpty(PreparedTaskType);

        #region Inherited functions
        /// <summary>
        /// Once an owner is known, the worker is placed in its job's default building with shift
        /// selection.
        /// </summary>
        public override void OnActorOwnerAssigned()
        {
            base.OnActorOwnerAssigned();

            AssignBuilding();
        }

        public override void OnActorDeath(Actor deadActor, bool dispose)
        {
            base.OnActorDeath(deadActor, dispose);

            // Death notices arrive for any actor, so only the worker's own death is handled.
            if (deadActor != Worker)
            {
                return;
            }

            RefreshTraitsFromActor(Worker, true);

            if (AssignedBuildingType != null)
            {
                Events.Actors.States.OnRemoveFromBuilding.Invoke(Worker, AssignedBuildingType);
            }

            Events.Gameplay.Workers.OnResourceCreated.Unsubscribe(OnResourceCreated);

            // Teardown runs in this order: effects off, removal event, subscription dropped, then
            // the building cleared before the OnDeath hook.
            AssignedBuildingType = "";

            OnDeath();
        }

        protected virtual void OnDeath()
        {

        }

        public override void Serialize(ref Dictionary<string, string> buffor)
        {
            base.Serialize(ref buffor);

            buffor["AssignedBuildingType"] = AssignedBuildingType;
            buffor["AssignedTaskType"] = AssignedTaskType;
            // The shift is stored as its enum integer; Deserialize parses it back with int.Parse.
            buffor["AssignedShiftType"] = ((int)AssignedShiftType).ToString();
            buffor["PreparedTaskType"] = PreparedTaskType;
        }

        public override void Deserialize(Base.StringStringPair[] data)
        {
            base.Deserialize(data);

            foreach (var pair in data)
            {
                // Empty values are skipped, so fields that Serialize wrote as null keep their
                // defaults.
                if (!string.IsNullOrEmpty(pair.value))
                {
                    switch (pair.key)
                    {
                        case "AssignedBuildingType":
                            AssignedBuildingType = pair.value;
                            if (GameData.Items.HasKey(AssignedBuildingType))
                            {
                                // Restores the production subscription that AssignBuilding adds
                                // when the assignment is an item key.
                                Events.Gameplay.Workers.OnResourceCreated.Subscribe(OnResourceCreated);
                            }
                            break;
                        case "AssignedTaskType":
                            AssignedTaskType = pair.value;
                            break;
                        case "AssignedShiftType":
                            AssignedShiftType = (ActorShiftType)int.Parse(pair.value);
                            break;
                        case "PreparedTaskType":
                            PreparedTaskType = pair.value;
                            break;
                    }
                }
            }

            // During a chapter save, the morale reward is marked as given, the assignment and
            // shift-trait clocks restart, and a fresh preference is generated.
            if (ChapterSave.ChapterSaveInProgress)
            {
                Worker.SetParamModifier("AssignmentMoraleAwarded", 1);
                Worker.SetParamModifier("LastShiftTraitEffectTime", DayTimeController.FullDate);

                Worker.SetParamModifier("LastAssignmentChange", DayTimeController.FullDate);
                Worker.GenerateWorkerPreference();
            }

            if (!Worker.IsJob("doctor"))
            {
                if (Worker.HasState("very_exhausted"))
                {
                    if (Worker.EnergyPercentage >= GameData.Shifts.actor_exhausted.energy_threshold_float)
                    {
                        actor.RemoveState("very_exhausted");
                    }
                }
            }
        }

        #endregion
        #region Trait Effects by Coworkers

        /// <summary> 
        /// Attempts to add/remove respective trait effects based on coworkers on shift 
        /// </summary>
        /// <param name="actor">The actor to check traits from.</param>
        /// <param name="isRemove">True if effect shoud be removed, false if effect should be added.</param>
        public void RefreshTraitsFromActor(ActorHuman actor, bool isRemove = false)
        {
            // Doctors shouldn't feel any mental debuff from overworking
            if (actor.IsJob("doctor"))
                return;

            if (actor.ConsideredCivilian)
                return;

            PlayerGameAgent playerBase = PlayersManager.GetPlayerAgent<PlayerGameAgent>();

            var sideData = actor.GetSideData<ActorSideDataWorker>();
            if (sideData == null)
            {
                return;
            }

            List<ActorHuman> matchingActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            if (string.IsNullOrEmpty(sideData.AssignedTaskType))
            {
                // With no task, coworkers are those in the same building with the same job and
                // shift; with a task, those assigned to the same task.
                playerBase.Actors.GetAllActorsAssignedToBuildingShift(ref matchingActors, sideData.AssignedBuildingType, actor.Job, sideData.AssignedShiftType);
            }
            else
            {
                playerBase.Actors.GetAllActorsAssignedToSameTask(ref matchingActors, sideData.AssignedTaskType);
            }

            foreach (var a in matchingActors)
            {
                // Clears effectiveTrait on every match, including the actor itself, before impacts
                // are reapplied.
                a.RemoveState("effectiveTrait");
            }

            foreach (var a in matchingActors)
            {
                // Ignore self
                if (a == actor)
                {
                    continue;
                }

                actor.TraitsFromCoworkerImpact(a, isRemove);

                // Add/Remove 1 coworker between each matching actors
                int count = (int)a.GetParam("CoworkersCount");
                count += isRemove ? -1 : 1;
                // Counts are clamped at zero so repeated removals never go negative.
                if (count < 0) count = 0;
                a.SetParamModifier("CoworkersCount", count);
            }

            // Treats the actor as one of the matches, so 4 matches give the actor a count of 3.
            // The pooled list is returned after use.
            actor.SetParamModifier("CoworkersCount", matchingActors.Count - 1);
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(matchingActors);
        }

        protected override void ExperienceTick()
        {
            // Off-shift workers earn no experience.
            if (!IsOnShift())
                return;

            base.ExperienceTick();
        }
        #endregion
    }
}
