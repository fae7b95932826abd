/*
 * Runs a resting-place building's loop. Humans added as targets are ordered into it and tracked as
 * on their way. They move to the resting list once their current behaviour is this loop again, and
 * from then on they gain energy each rare tick. Full or shift-ready actors are released through
 * RemoveTarget, which drops them from both lists and disposes their behaviours; doctors can also
 * be released early by their break parameters. The static helpers share one resting period, and
 * both lists are saved as actor indices.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// behaviour managing static loop of specific holder - responsible for making actor exit and enter it in correct times, allowing to rest 
    /// </summary>
    public class AIBehaviourRestingPlaceLoop : AIBehaviour, ICommunicateCallback
    {
        private class Part_RestLoop : Part<AIBehaviourRestingPlaceLoop>
        {
            public override void Fire()
            {
                base.Fire();
            }

            public override bool IsFinished()
            {
                return false;
            }

            public override void RareUpdate()
            {
                // Check if the actor is still on meaningful behaviour
                Behaviour.ProcessActorsOnTheWay();
                Behaviour.ProcessRestingActors();
            }

            public override void Update() { }
        }


        /// <summary>
        /// Humans ordered here who have not arrived yet; OnAddTarget fills it and
        /// ProcessActorsOnTheWay drains it.
        /// </summary>
        private List<ActorHuman> _actorsOnTheWay;

        private List<ActorHuman> _restingActors;

        /// <summary>
        /// Shared by all instances and by the static helpers. Zero means it has not been read from
        /// the resting rules yet, so both the constructor and GetEnergyRestoreValue fill it lazily.
        /// </summary>
        public static float RESTING_PERIOD { get; private set; }

        public override int ListingPriority => -10000;

        public override BehaviourType Type => BehaviourType.RestingPlaceLoop;

        public int OnTheWayCount => _actorsOnTheWay.Count;

        private ActorBuilding RestingPlace => actors[0] as ActorBuilding;

        public CallbackParam Param { get; private set; }

        public AIBehaviourRestingPlaceLoop()
        {
            _actorsOnTheWay = new List<ActorHuman>(10);
            _restingActors = new List<ActorHuman>(10);

            AddPart(new Part_RestLoop());

            if (RESTING_PERIOD == 0.0f)
                RESTING_PERIOD = GameData.Etc.resting_rules.time_float;
        }

        protected override void OnAddTarget(Actor target)
        {
            base.OnAddTarget(target);

            var actorHuman = target as ActorHuman;

            if (actorHuman == null)
                return;

            _actorsOnTheWay.Add(actorHuman);

            // Pending walk orders are purged first, so the order to this place is the only one.
            // Only medics, or humans with EnergyPercentage above -0.95, are ordered in. Others
            // stay listed as on the way without an order.
            actorHuman.PurgeBehavioursOfType(BehaviourType.LeaveEnterHolder);

            if (actorHuman.IsJob("medic") || actorHuman.EnergyPercentage > -0.95f)
            {
                OrderActor(BehaviourType.LeaveEnterHolder, actorHuman, null, RestingPlace);
            }
        }

        protected override void OnRemoveTarget(Actor target)
        {
            base.OnRemoveTarget(target);

            var actorHuman = target as ActorHuman;

            if (_actorsOnTheWay.Contains(actorHuman))
                _actorsOnTheWay.Remove(actorHuman);

            if (_restingActors.Contains(actorHuman))
                _restingActors.Remove(actorHuman);

            while (!actorHuman.IsIdle)
            {
                actorHuman.ClearAndDisposeBehaviour();
            }

            if (ActorHuman.IsJobCompatible(actorHuman.Job, "doctor"))
            {
                // The param is truncated to int, so any value from 1 up to just below 2 matches;
                // 1.1 gives 1. Resetting it to 0 plays the sound once per change.
                if ((int)actorHuman.GetParam("VO_AssignmentChanged") == 1)
                {
                    SceneAudioManager.Play2DSound("FB_Doctor_NewShift");
                    actorHuman.SetParamModifier("VO_AssignmentChanged", 0.0f);
                }
            }
        }

        protected override void OnDispose()
        {
            _restingActors.Clear();
        }

        protected override bool OnFire()
        {
            return true;
        }

        public void ProcessActorsOnTheWay()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited. An
            // actor counts as arrived once its current behaviour is this loop.
            for (int i = _actorsOnTheWay.Count - 1; i >= 0; i--)
            {
                if (_actorsOnTheWay[i].CurrentBehaviour == this)
                {
                    _restingActors.Add(_actorsOnTheWay[i]);
                    _actorsOnTheWay.RemoveAt(i);
                }
            }
        }

        public void ProcessRestingActors()
        {
            // Also walks backwards, since releasing an actor can remove the current entry.
            for (int i = _restingActors.Count - 1; i >= 0; i--)
            {
                ActorHuman actorHuman = _restingActors[i];

                bool isHealthyOrWorse = actorHuman.Energy >= actorHuman.EnergyMax;
                bool isCompletelyExhausetd = actorHuman.HasState("completely_exhausted");
                bool isVeryExhausetd = actorHuman.HasState("very_exhausted");

                // It means that the doctor could potentially be removed from surgery
                if (actorHuman.IsJob("doctor") && !isCompletelyExhausetd && actorHuman.GetParam("patientQueue") > 0.0f)
                {
                    // A doctor with a patient queue who is not completely exhausted keeps resting
                    // only when breakTime and restMarkerSet are both positive and
                    // operationsTillRest is zero or less. Any other combination releases the
                    // doctor at once.
                    bool takeBreak = (int)actorHuman.GetParam("breakTime") > 0;
                    if (!takeBreak)
                    {
                        RemoveTarget(actorHuman);
                        continue;
                    }

                    bool restMarkerSet = (int)actorHuman.GetParam("restMarkerSet") > 0;
                    if (!restMarkerSet && takeBreak)
                    {
                        RemoveTarget(actorHuman);
                        continue;
                    }

                    int operationsTillRest = (int)actorHuman.GetParam("operationsTillRest");
                    if (restMarkerSet && takeBreak && operationsTillRest > 0)
                    {
                        RemoveTarget(actorHuman);
                        continue;
                    }
                }

                // Not full yet: one tick of energy is restored, and very_exhausted is dropped once
                // the energy fraction reaches the configured threshold. Non-doctors whose assigned
                // task type is missing or is not an upgrade key may return early if their shift
                // allows.
                if (isHealthyOrWorse == false)
                {
                    ProcessRestOfActor(actorHuman);

                    if (isVeryExhausetd && actorHuman.EnergyPercentage >= GameData.Shifts.actor_exhausted.energy_threshold_float)
                        actorHuman.RemoveState("very_exhausted");

                    var actorHumanSSD = actorHuman.GetSideData<ActorSideDataWorker>();
                    if (actorHuman.IsJob("doctor") == false &&
                        (
                            actorHumanSSD == null || !GameData.Upgrades.HasKey(actorHumanSSD.AssignedTaskType)
                        ))
                    {
                        if (TryRestoreWorkertoShift(actorHuman))
                            continue;
                    }
                }
                else
                {
                    // Full: completely_exhausted is cleared. A doctor is released only when
                    // breakTime is nonzero, after its break parameters are reset. With breakTime
                    // zero the doctor stays listed and is checked again on the next tick.
                    if (isCompletelyExhausetd)
                        actorHuman.RemoveState("completely_exhausted");

                    if (actorHuman.IsJob("doctor"))
                    {
                        if (actorHuman.GetParam("breakTime") != 0.0f)
                        {
                            actorHuman.SetParamModifier("restMarkerSet", 0.0f);
                            actorHuman.SetParamModifier("operationsTillRest", -1f);
                            actorHuman.SetParamModifier("breakTime", 0.0f);
                            RemoveTarget(actorHuman);
                        }
                    }
                    else
                    {
                        // The break state is dropped, but a worker who is not on shift stays in
                        // the resting list.
                        actorHuman.RemoveState("breakTime_resting");
                        TryRestoreWorkertoShift(actorHuman);
                    }
                }
            }
        }

        /// <summary>
        /// Releases the worker and returns true only when it has worker side data, is on shift and
        /// is not completely exhausted. OnShiftStarted fires before the release.
        /// </summary>
        private bool TryRestoreWorkertoShift(ActorHuman worker)
        {
            var ssd = worker.GetSideData<ActorSideDataWorker>();
            if (ssd && ssd.IsOnShift() && !worker.HasState("completely_exhausted"))
            {
                Events.Actors.States.OnShiftStarted.Invoke(worker);
                RemoveTarget(worker);

                return true;
            }
            return false;
        }

        public static void ProcessRestOfActor(ActorHuman actor)
        {
            int actorEnergyIncrease = GetEnergyRestoreValue(actor);

            if(DebugConsole.GetCheat("sweetdreamsaremadeofcheese") > 0)
            {
                actorEnergyIncrease *= 60;
            }

            actor.ChangeStat(1, actorEnergyIncrease);
        }
        /// <summary>
        /// Energy per call is EnergyMax divided by the product of RESTING_PERIOD times 60, TimeFlow
        /// over 60, the job modifier, the rest time and the room modifier, truncated to int. With
        /// EnergyMax 1000, RESTING_PERIOD 8, TimeFlow 60 and every modifier at 1, that is 1000 /
        /// 480, so 2 per call. A larger divisor, such as from hunger or exhaustion, slows recovery
        /// and can truncate to 0.
        /// </summary>
        public static int GetEnergyRestoreValue(ActorHuman actor)
        {
            if (RESTING_PERIOD == 0.0f)
                RESTING_PERIOD = GameData.Etc.resting_rules.time_float;

            ActorBuilding building = actor.ActorContaining as ActorBuilding;
            // Outside a building the room modifier is 1; inside one, the room's building_ep_rest
            // value is added to 1.
            float restRoomModifier = building == null ? 1.0f : (1.0f + building.GetParamModOfRoom("building_ep_rest"));
            float jobModifier = 1.0f;
            float restTime = 1.0f;
            if (actor.IsJob("doctor"))
            {
                // Hunger is checked first, so starvation applies only when hunger is absent.
                if(actor.HasState("hunger"))
                {
                    jobModifier = 1.25f;
                }
                else if (actor.HasState("starvation"))
                {
                    jobModifier = 2.0f;
                }

                restTime = actor.GetParam("rest_time");

                // A zero rest_time falls back to 1 so it does not zero the divisor.
                if (Mathf.Approximately(restTime, 0.0f))
                    restTime = 1.0f;
            }
            
            // if actor is completely exhausted, he will take longer to rest
            if(actor.HasState("completely_exhausted"))
            {
                jobModifier *= 2.0f;
            }

            jobModifier *= GameManager.GetHandicapRatio();

            float timeFlow = DayTimeController.TimeFlow / 60f;
            int restingResult = (int)(actor.EnergyMax / (RESTING_PERIOD * 60f * timeFlow * jobModifier * restTime * restRoomModifier));

            return restingResult;
        }
        /// <summary>
        /// Number of ProcessRestOfActor calls still needed, by integer division: 500 missing energy
        /// at 2 per call gives 250. A restore value of 0 makes this division throw
        /// DivideByZeroException.
        /// </summary>
        public static int GetRemainingRestTime(ActorHuman actor)
        {
            int actorEnergyIncrease = GetEnergyRestoreValue(actor);
            return (actor.EnergyMax - actor.Energy) / actorEnergyIncrease;
        }

        public void OnCallback(string marker) { }

        /// <summary>
        /// Each list is stored as a count plus one key per actor index; two on-the-way actors give
        /// OnWayActor0 and OnWayActor1.
        /// </summary>
        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);

            container["OnWayActorsCount"] = _actorsOnTheWay.Count.ToString();
            for (int i = 0; i < _actorsOnTheWay.Count; ++i)
                container[$"OnWayActor{i}"] = _actorsOnTheWay[i].Index.ToString();

            container["RestingActorsCount"] = _restingActors.Count.ToString();
            for (int i = 0; i < _restingActors.Count; ++i)
                container[$"RestingActor{i}"] = _restingActors[i].Index.ToString();
        }

        /// <summary>
        /// Rebuilds both lists by looking up the saved indices in the owner's actors. A result that
        /// is not an ActorHuman is added as null.
        /// </summary>
        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            var owner = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;

            int onTheWayCount = int.Parse(container["OnWayActorsCount"]);
            int restingCount = int.Parse(container["RestingActorsCount"]);

            for (int i = 0; i < onTheWayCount; ++i)
                _actorsOnTheWay.Add(owner.Actors.FindActorByIndex(int.Parse(container[$"OnWayActor{i}"])) as ActorHuman);

            for (int i = 0; i < restingCount; ++i)
                _restingActors.Add(owner.Actors.FindActorByIndex(int.Parse(container[$"RestingActor{i}"])) as ActorHuman);
        }
    }
}
