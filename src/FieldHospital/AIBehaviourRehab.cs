/*
 * Runs a rehab tent building. Nurses are ordered into its worker slots and lose energy each rare
 * tick while on shift. A timer in the single part periodically raises prompts through the
 * communicate event: when patients have no nurse, when all listed nurses are completely exhausted,
 * or when the holder overflows. Each prompt is raised by first storing it in Param and then
 * invoking OnIssue with the behaviour itself, so listeners read Param from it. A wounded-waiting
 * event, subscribed in OnFire and dropped in OnDispose, raises one more prompt the same way.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;


namespace FieldHospital
{
    public class AIBehaviourRehab : AIBehaviourWorkerBuildingBase, ICommunicateCallback
    {
        /// <summary>
        /// The only part. IsFinished always returns false, so it runs for the life of the behaviour
        /// and each rare tick drives idle workers, shift energy drain and the prompt timer, in that
        /// order.
        /// </summary>
        private class Part_Rehab : Part<AIBehaviourRehab>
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
                Behaviour.IdleWorkersRareUpdate();
                Behaviour.ShiftRareUpdate();
                TimerLoop();
            }

            /// <summary>
            /// Counts rare ticks and, once the count reaches IdleTime, resets it and runs the
            /// checks. IdleTime draws a fresh value from 30 to 59 on each comparison, so the
            /// threshold moves from tick to tick: a count of 40 passes only if that tick's draw is
            /// 40 or less.
            /// </summary>
            private void TimerLoop()
            {
                Behaviour.timeCounter++;

                if (Behaviour.timeCounter < Behaviour.IdleTime)
                    return;

                Behaviour.timeCounter = 0;

                // The list is borrowed from a shared pool and handed back at the end of this
                // method.
                var nurseList = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                var humanAgent = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
                humanAgent.Actors.GetAllActorsAssignedToBuilding(ref nurseList, "rehab_tent", "nurse", false);

                if (nurseList.Count <= 0 && Behaviour.Building.Holder.CountActorsInside(null, SlotType.Patient, false) > 0)
                {
                    Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.RehabNoNurses).Create();
                    Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
                }

                if (nurseList.Count > 0)
                {
                    var nursesExhaustedCounter = 0;
                    // Meeting a nurse already inside a rehab_tent building ends the loop before
                    // that nurse is counted. The exhausted count then stays below the list size,
                    // so no exhausted prompt follows.
                    foreach (var nurse in nurseList)
                    {
                        if (nurse.ActorContaining != null)
                        {
                            if (nurse.ActorContaining is ActorBuilding building && building.IsType("rehab_tent"))
                                break;
                        }

                        if (nurse.HasState("completely_exhausted"))
                            nursesExhaustedCounter++;
                    }

                    if (nursesExhaustedCounter == nurseList.Count)
                    {
                        Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.RehabNursesExhausted).Create();
                        Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
                    }
                }

                if (Behaviour.Building.Holder.CountActorsInside("", SlotType.HolderCapacityOverflow, true) > 0)
                {
                    Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.RehabOverflow).Create();
                    Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
                }

                ObjectPool.ReturnToGenericPool(nurseList);
            }

            public override void Update() { }
        }

        private static readonly int OverflowCount = 10;

        /// <summary>
        /// Rare-tick counter for TimerLoop, reset to zero whenever the checks run.
        /// </summary>
        private float timeCounter;

        public AIBehaviourRehab()
        {
            AddPart(new Part_Rehab());
        }

        public CallbackParam Param { get; private set; }
        public override BehaviourType Type => BehaviourType.Rehab;
        protected override ActorBuilding Building => actors[0] as ActorBuilding;
        protected override int IdleTime => Random.Range(30, 60);
        protected override bool WorkerWithBehaviourCompatible => true;

        protected override bool OnFire()
        {
            base.OnFire();

            Events.Gameplay.Wounded.OnWaitingAfterRehab += OnWaitingAfterRehab;
            
            return true;
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            Events.Gameplay.Wounded.OnWaitingAfterRehab -= OnWaitingAfterRehab;
        }

        /// <summary>
        /// Drains energy only from nurses inside who are on shift and not in the rehab state. The
        /// rehabilitating rate applies when the holder count with these arguments is above zero;
        /// otherwise the waiting rate applies. The product with the trait modifier and
        /// STAT_RESOLUTION is cast to int and truncates toward zero, so -12.7 becomes -12.
        /// </summary>
        protected override void ShiftRareUpdate()
        {
            foreach (ActorHuman nurse in _workersInside)
            {
                if (nurse.IsJob("nurse") && !nurse.HasState("rehab"))
                {
                    var ssd = nurse.GetSideData<ActorSideDataWorker>();
                    if (ssd == null || !ssd.IsOnShift())
                        continue;

                    float energyLoss = Building.Holder.CountActorsInside(null, SlotType.None, false, "", 0f, true) > 0 ?
                        GameData.Shifts.job_rehabilitating.enegy_loss_float :
                        GameData.Shifts.job_waiting.enegy_loss_float;

                    float traitModifier = ShiftTraitConflictModifier(nurse);
                    nurse.ChangeStat(1, (int)(-energyLoss * traitModifier * Actor.STAT_RESOLUTION));
                }
            }
        }

        /// <summary>
        /// Only nurse-compatible humans are ordered to walk into the building; other targets get no
        /// order here.
        /// </summary>
        protected override void OnAddTarget(Actor target)
        {
            base.OnAddSideTarget(target);

            var human = target as ActorHuman;

            if (!human || !ActorHuman.IsJobCompatible(human.Job, "nurse"))
                return;

            OrderActor(BehaviourType.LeaveEnterHolder, human, null, Building);
        }

        protected override void OnRemoveTarget(Actor target)
        {
            base.OnRemoveTarget(target);

            var human = target as ActorHuman;


            if (!human || !ActorHuman.IsJobCompatible(human.Job, "nurse"))
                return;

            // Disposes behaviours one at a time until the nurse is idle.
            while (!human.IsIdle)
            {
                human.ClearAndDisposeBehaviour();
            }
        }

        /// <summary>
        /// Nurses idle while no patients are inside. Anyone else stays active while a healable
        /// state remains, and after that idles only until the rehab state passes half its time: at
        /// 0.3 it idles, at 0.5 it does not.
        /// </summary>
        protected override bool ShouldBeIdling(ActorHuman human)
        {
            if (human.IsJob("nurse"))
            {
                return (Building.Holder.CountActorsInside(null, SlotType.Patient) == 0);
            }
            else
            {
                if (human.GetFirstHealableState() != null)
                    return false;

                return (human.GetStateTimePercent("rehab") < 0.5f);
            }
        }

        protected override SlotType GetTargetSlotType(ActorHuman human)
        {
            return human.IsJob("nurse") ? SlotType.Worker : SlotType.Patient;
        }

        public void OnCallback(string marker) { }
        /// <summary>
        /// Each call replaces whatever prompt Param held before raising the issue.
        /// </summary>
        public void OnWaitingAfterRehab(ActorHuman human)
        {
            Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.RehabPatientsWaitingDecision).Create();
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }
    }
}
