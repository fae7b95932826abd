/*
 * Drives a casualty clearing station building with a single part that never finishes. Each rare
 * update runs the shared idle-worker and shift routines and marks actors in patient slots as
 * resting. Every 30 to 59 rare updates it checks staffing and raises prompts through the
 * Communicate event, passing this behaviour as the sender whose Param holds the message.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
namespace FieldHospital{
public class AIBehaviourCasualtyClearingStation:AIBehaviourWorkerBuildingBase,ICommunicateCallback
{
    private static readonly int OverflowCount = 10;
    private class Part_CasualtyClearingStation:Part<AIBehaviourCasualtyClearingStation>{
        public override void Fire()
        {
            base.Fire();
        }

        public override bool IsFinished()=>false;

        /// <summary>
        /// Counts rare updates in timeCounter. IdleTime is rolled again on every read, so the
        /// threshold varies between 30 and 59, because integer Random.Range excludes 60.
        /// </summary>
        private void TimerLoop()
        {
            Behaviour.timeCounter++;

            if (Behaviour.timeCounter < Behaviour.IdleTime)
            {
                return;
            }

            Behaviour.timeCounter = 0;

            var medics = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var idleMedics = ObjectPool.GetFromGenericPool<List<Actor>>();

            var nurses_behind_counter = Behaviour.Building.Holder.CountActorsInside(null, SlotType.Patient);
            var available_medic_slots = Behaviour.Building.Holder.GetAvailableSlotsCount("medic", true, SlotType.Worker);

            var human_agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            human_agent.Actors.GetAllIdleActorsWithJob("medic", ref idleMedics);
            human_agent.Actors.GetAllActorsAssignedToBuilding(ref medics, "casualty_clearing_station", "medic");

            // Asks for medics only when someone occupies a patient slot, a medic worker slot is
            // free and an idle medic exists. The message differs when no medic is assigned.
            if (nurses_behind_counter > 0 &&
                available_medic_slots > 0 &&
                idleMedics.Count > 0)
            {
                Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(
                    medics.Count == 0 ? CommunicateType.BossCcsMedicsUnassigned : CommunicateType.BossCcsUnassigned).Create();
                Base.Events.Generic.Communicate.OnIssue?.Invoke(Behaviour);
            }

            if (medics.Count > 0)
            {
                int exhausted_count = 0;
                // The loop stops at the first medic found inside a casualty clearing station,
                // which leaves exhausted_count below medics.Count. The exhaustion prompt therefore
                // fires only when no medic is inside one and every assigned medic is completely
                // exhausted.
                foreach (var medic in medics)
                {
                    if (medic.ActorContaining != null &&
                        medic.ActorContaining is ActorBuilding building &&
                        building.IsType("casualty_clearing_station"))
                    {
                        break;
                    }

                    if (medic.HasState("completely_exhausted"))
                    {
                        exhausted_count++;
                    }
                }

                if (exhausted_count == medics.Count)
                {
                    Behaviour.Param = CallbackParamBuilder.Prepare
                        .PromptCenter(CommunicateType.AdvancedCcsMedicsExhausted)
                        .Create();
                    Base.Events.Generic.Communicate.OnIssue?.Invoke(Behaviour);
                }
            }

            ObjectPool.ReturnToGenericPool(medics);
            ObjectPool.ReturnToGenericPool(idleMedics);
        }

        public override void RareUpdate()
        {
            Behaviour.IdleWorkersRareUpdate();
            Behaviour.ShiftRareUpdate();

            var nurses = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // Collects the actors in patient slots (named nurses here), and each gets the resting
            // state with 2.
            Behaviour.Building.Holder.FetchActorsInsideWithJob(null, ref nurses, SlotType.Patient, true);
            foreach (var nurse in nurses)
            {
                nurse.AddState("resting", 2);
            }

            ObjectPool.ReturnToGenericPool(nurses);

            TimerLoop();
        }
        public override void Update()
        {
        }
    }
    public AIBehaviourCasualtyClearingStation()
    {
        AddPart(new Part_CasualtyClearingStation());
    }

    public override BehaviourType Type => BehaviourType.CasualtyClearingStation;
    protected override ActorBuilding Building => actors[0] as ActorBuilding;
    private float timeCounter = 0;

    protected override int IdleTime => UnityEngine.Random.Range(30, 60);
    protected override bool WorkerWithBehaviourCompatible => true;

    /// <summary>
    /// For workers on shift, nurses lose energy by patient count times the tending rate, falling
    /// back to the waiting rate when there are no patients. Other workers lose the waiting rate.
    /// For example, 3 patients cost three times the tending rate. The loss is scaled by the trait
    /// modifier and STAT_RESOLUTION and truncated to int before being applied to stat 1.
    /// </summary>
    protected override void ShiftRareUpdate()
    {
        foreach(var actor in _workersInside)
        {
            var stat = actor.GetSideData<ActorSideDataWorker>();
            if(stat == null || !stat.IsOnShift())
            {
                continue;
            }

            float shiftTraitModifier = ShiftTraitConflictModifier(actor);
            if (actor.IsJob("nurse"))
            {
                float energy_loss = Building.Holder.CountActorsInside(null, SlotType.Patient) * GameData.Shifts.job_tending.enegy_loss_float;
                if (energy_loss==0)
                {
                    energy_loss = GameData.Shifts.job_waiting.enegy_loss_float;
                }
                actor.ChangeStat(1, (int)(-energy_loss * shiftTraitModifier * Actor.STAT_RESOLUTION));
            }
            else
            {
                actor.ChangeStat(1, (int)(-GameData.Shifts.job_waiting.enegy_loss_float * shiftTraitModifier * Actor.STAT_RESOLUTION));
            }
        }
    }

    #region ICommunicateCallback
    /// <summary>
    /// Set just before OnIssue is raised so listeners can read the prompt. Callbacks are ignored.
    /// </summary>
    public CallbackParam Param { get; private set; }
    public void OnCallback(string marker)
    {
    }
    #endregion
}}
