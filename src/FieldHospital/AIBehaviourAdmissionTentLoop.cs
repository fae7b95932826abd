/*
 * Runs an admission tent building as one looping behaviour. Each rare update it moves dead
 * patients to the dead-body holder, applies nurse and medic modifiers to patients, announces
 * arrivals and overflow, drains worker energy, rearranges patients between slots and sometimes
 * issues status communicates. OnFire subscribes to the holder's enter and leave events, seeds the
 * shared counters, marks wounds identified for actors already inside and publishes the fill rate;
 * OnDispose removes the subscriptions. Each communicate is stored in currentCommunicate before
 * OnIssue is invoked with this object, so a listener reading Param sees the latest one.
 * ProcessNewArrivals and TimerLoop share lastTotalCount, so patient announcements fire only when
 * the count changes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using CommunicateType = FieldHospital.CommunicateType;

namespace FieldHospital
{
    public class AIBehaviourAdmissionTentLoop : AIBehaviourWorkerBuildingBase, ICommunicateCallback
    {
        /// <summary>
        /// Counts TimerLoop calls, one per rare update. It is reset to 0 once it reaches IdleTime.
        /// </summary>
        private float timeCounter = 0f;
        
        public override BehaviourType	Type			{ get{ return BehaviourType.AdmissionTentLoop; } }

        protected override ActorBuilding Building => actors[0] as ActorBuilding;

        /// <summary>
        /// Re-rolled on every read: integer Random.Range excludes the maximum, so each comparison
        /// in TimerLoop uses a fresh value from 30 to 59.
        /// </summary>
        protected override int IdleTime => Random.Range(30, 60);

        /// <summary>
        /// Idling is recalculated on holder changes only while no patient occupies a Patient slot.
        /// </summary>
        protected override bool ShouldRecalculateIdlingOnHolderChange => Building.Holder.CountActorsInside(null, SlotType.Patient) == 0;

        /// <summary>
        /// Set each rare update by Part_Loop and read by ShouldBeIdling. It is true when the tent
        /// has no patient in a Patient slot.
        /// </summary>
        private bool _idleTime = false;

        /// <summary>
        /// Latest communicate issued by this behaviour, exposed through Param for OnIssue
        /// listeners.
        /// </summary>
        private CallbackParam currentCommunicate;

        public void OnCallback(string marker)
        {
           
        }

        public CallbackParam Param => currentCommunicate;

        /// <summary>
        /// Builds a centred prompt of the given type, optionally carrying string parameters such as
        /// the patient count.
        /// </summary>
        private CallbackParam CreateCommunicate(CommunicateType type, params string[] parameters)
        {
            return CallbackParamBuilder.Prepare
                .PromptCenter(type, parameters)
                .Create();
        }
        
        /// <summary>
        /// IsFinished always returns false, so this part keeps running until the behaviour is
        /// disposed. All its work happens in RareUpdate.
        /// </summary>
        private class Part_Loop : Part<AIBehaviourAdmissionTentLoop>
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
                // Computed first, so ShouldBeIdling inside IdleWorkersRareUpdate later in this
                // tick uses this tick's patient state.
                Behaviour._idleTime = Behaviour.Building.Holder.CountActorsInside(null, SlotType.Patient) == 0;
                
                Behaviour.MoveBodiesToTemporaryDump();
                Behaviour.NurseAuraLoop();
                Behaviour.MedicAuraLoop();

                // Runs before CheckPlacesLoop, so arrival counts see the slot layout left by the
                // previous tick's rearrangement.
                Behaviour.ProcessNewArrivals();
                
                Behaviour.IdleWorkersRareUpdate();
                Behaviour.ShiftRareUpdate();
                
                Behaviour.CheckPlacesLoop();
                
                Behaviour.TimerLoop();
            }

            public override void Update()
            {
               
            }

            [System.Diagnostics.Conditional("DEBUG")]
            private void ValidateSlots()
            {
                var deadSlot = Behaviour.Building.Holder.DeadBodyHolder;
            }
        }

        /// <summary>
        /// A human counts as a worker only while it has no healable state.
        /// </summary>
        protected override bool IsConsideredWorker(ActorHuman human)
        {
            return human.GetFirstHealableState() == null;
        }

        /// <summary>
        /// Only nurses may idle here, and only when they have no healable state and the tent has no
        /// patients. Medics and all other jobs never idle.
        /// </summary>
        protected override bool ShouldBeIdling(ActorHuman human)
        {
            if (human.IsJob("nurse"))
            {
                var state = human.GetFirstHealableState();
                if (state != null)
                {
                    return false;
                }
                
                return _idleTime;
            }

            return false;
        }

        public AIBehaviourAdmissionTentLoop()
        {
            AddPart(new Part_Loop());
        }

        protected override bool OnFire()
        {
            base.OnFire();
            
            // Both handlers are keyed on this building's holder. OnDispose removes the same pairs.
            Events.ActorsHolder.OnEnter.Subscribe(Building.Holder, OnEnterHolder);
            Events.ActorsHolder.OnLeave.Subscribe(Building.Holder, OnLeaveHolder);

            // Seeds the counters with every patient plus overflow. ProcessNewArrivals counts only
            // not-ready patients plus overflow, so actors already present are not announced as new
            // on the first tick.
            var patientCount = Building.Holder.CountActorsInside("", FieldHospital.SlotType.Patient, true);
            lastOverflowCount = Building.Holder.CountActorsInside("", FieldHospital.SlotType.HolderCapacityOverflow, true);
            lastTotalCount = patientCount + lastOverflowCount;

            var list = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchAllActorsInside(ref list);

            foreach (var actor in list)
            {
                // Actors already inside at start get the same wound handling as later arrivals in
                // OnEnterHolder.
                ProcessActorInside(actor);
            }
            
            ObjectPool.ReturnToGenericPool(list);

            UpdateMetaParam();

            return true;
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            
            Events.ActorsHolder.OnEnter.Unsubscribe(Building.Holder, OnEnterHolder);
            Events.ActorsHolder.OnLeave.Unsubscribe(Building.Holder, OnLeaveHolder);
        }

        /// <summary>
        /// For each on-shift worker, energy drops by chunk × conflict × STAT_RESOLUTION, truncated
        /// to int. Example: chunk 0.5, conflict 1.2 and resolution 100 give −60. Nurses use the
        /// tending rate while any Patient slot is occupied and the waiting rate otherwise. Medics
        /// always use the waiting rate. Workers with other jobs or no worker side data are
        /// untouched.
        /// </summary>
        protected override void ShiftRareUpdate()
        {
            foreach (var worker in _workersInside)
            {
                var data = worker.GetSideData<ActorSideDataWorker>();
                if (data != null && data.IsOnShift())
                {
                    var conflict = ShiftTraitConflictModifier(worker);
                    
                    if (worker.IsJob("nurse"))
                    {
                        var chunk = Building.Holder.CountActorsInside(null, SlotType.Patient) > 0 ? GameData.Shifts.job_tending.enegy_loss_float : GameData.Shifts.job_waiting.enegy_loss_float;
                        worker.ChangeStat((int)ActorStatType.Energy, -(int)(chunk * conflict * Actor.STAT_RESOLUTION));
                    }
                    else if (worker.IsJob("medic"))
                    {
                        var chunk = GameData.Shifts.job_waiting.enegy_loss_float;
                        worker.ChangeStat((int)ActorStatType.Energy, -(int)(chunk * conflict * Actor.STAT_RESOLUTION));
                    }
                }
            }
        }

        private void OnEnterHolder(ActorHolder holder, ActorHuman human)
        {
            ProcessActorInside(human);
            UpdateMetaParam();
        }
        
        private void OnLeaveHolder(ActorHolder holder, ActorHuman human)
        {
            UpdateMetaParam();
            // Clears the resistance that MedicAuraLoop set while the patient was inside.
            human.SetParamModifier("medic_hp_depletion_resistance", 0f);
        }

        /// <summary>
        /// Only unhealthy humans whose wound_identified is below 1 get flagged. Healthy or
        /// already-identified humans are unchanged.
        /// </summary>
        private void ProcessActorInside(ActorHuman human)
        {
            if (!human.IsHealthy() && human.GetParam("wound_identified") < 1f)
            {
                human.SetParamModifier("wound_identified", 1f);
            }
        }

        /// <summary>
        /// Moves every patient with health at or below 0 into the same holder's DeadBodyHolder. It
        /// iterates a pooled snapshot from the end.
        /// </summary>
        void MoveBodiesToTemporaryDump()
        {
            var holder = Building.Holder;
            if (!holder)
            {
                return;
            }
            var all = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref all, SlotType.Patient, true);
            for (var i = all.Count - 1; i >= 0; i--)
            {
                var actor = all[i];
                if (actor.Health <= 0)
                {
                    holder.ActorEnter(actor, holder.DeadBodyHolder, false);
                }
            }
                
            ObjectPool.ReturnToGenericPool(all);
        }
        
        /// <summary>
        /// Sets the building's at_hp_slow multiplier to NurseBonus() − 1. A bonus of 1.21 gives
        /// 0.21, and no nurses give 0. It then gives each patient lacking it a "nurse" state
        /// sourced from this building.
        /// </summary>
        void NurseAuraLoop()
        {
            var list = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref list, SlotType.Patient, true);

            var bonus = NurseBonus();

            Building.SetParamMultiplier("at_hp_slow", bonus - 1f);

            for (var i = 0; i < list.Count; i++)
            {
                if (!list[i].HasState("nurse"))
                {
                    list[i].AddState("nurse", 2, -1, null, Building, null);
                }
            }
            
            ObjectPool.ReturnToGenericPool(list);
        }

        /// <summary>
        /// Multiplies (1 + penalty) over every nurse in a Worker slot. The penalty starts at
        /// nurse_float and is scaled by the hunger factor, or else the starvation factor (hunger is
        /// checked first). It is then scaled by the nurse's own at_hp_slow, treated as 1 when about
        /// 0. Example: two unhungry nurses with nurse_float 0.1 and param 0 give 1.1 × 1.1 = 1.21.
        /// No nurses give 1.
        /// </summary>
        public float NurseBonus()
        {
            var workers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob("nurse", ref workers, SlotType.Worker, false);

            var bonus = 1f;
            for (var i = 0; i < workers.Count; i++)
            {
                var penalty = GameData.Etc.admission_modifiers.nurse_float;
                if (workers[i].HasState("hunger"))
                {
                    penalty *= GameData.Etc.hunger_data.nurse_at_hp_slow_float;
                }
                else if (workers[i].HasState("starvation"))
                {
                    penalty *= GameData.Etc.starvation_data.nurse_at_hp_slow_float;
                }
                                
                var attMod = workers[i].GetParam("at_hp_slow");
                penalty *= Mathf.Approximately(attMod, 0f) ? 1f : attMod;
                
                bonus *= 1f + penalty;
            }
            
            ObjectPool.ReturnToGenericPool(workers);

            return bonus;
        }

        /// <summary>
        /// Multiplies each medic's hp_depletion param, treating about 0 as 1. Each patient in
        /// Special, Patient or overflow slots then receives (1 − product) × 100 as
        /// medic_hp_depletion_resistance. Example: one medic with 0.8 gives 0.2, stored as 20. No
        /// medics give 0.
        /// </summary>
        void MedicAuraLoop()
        {
            var patients = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var locals = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref patients, (SlotType.Special | SlotType.Patient | SlotType.HolderCapacityOverflow), true);
            Building.Holder.FetchActorsInsideWithJob("medic", ref locals, SlotType.Worker, false);

            var bonus = 1f;
            foreach (var local in locals)
            {
                var attMod = local.GetParam("hp_depletion");
                attMod = Mathf.Approximately(attMod, 0f) ? 1f : attMod;

                bonus *= 1f * attMod;
            }

            // These two steps turn the product p into 1 − p.
            bonus--;
            bonus *= -1f;

            foreach (var patient in patients)
            {
                patient.SetParamModifier("medic_hp_depletion_resistance", bonus * 100f);
            }

            Building.Holder.FetchActorsInsideWithJob(null, ref patients, (SlotType.Special | SlotType.Patient | SlotType.HolderCapacityOverflow), true);
            ObjectPool.ReturnToGenericPool(patients);
            ObjectPool.ReturnToGenericPool(locals);
        }

        /// <summary>
        /// Once the counter reaches a freshly rolled IdleTime, it resets and checks three things:
        /// idle nurses but none assigned, all assigned nurses exhausted, and a changed count of
        /// waiting patients.
        /// </summary>
        private void TimerLoop()
        {
            timeCounter++;

            if (timeCounter < IdleTime)
            {
                return;
            }
            timeCounter = 0;

            var actors = ObjectPool.GetFromGenericPool<List<Actor>>();
            var others = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var patients = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            
            var playerAgent =  PlayersManager.GetPlayerAgent(this.actors[0].Owner) as PlayerGameAgent;
            playerAgent.Actors.GetAllIdleActorsWithJob("nurse", ref actors);
            Building.Holder.FetchActorsInsideWithJob(null, ref patients, SlotType.Patient,true);
            playerAgent.Actors.GetAllActorsAssignedToBuilding(ref others, "admission_tent", "nurse", false);

            // The player has idle nurses, yet no nurse is assigned to an admission tent.
            if (actors.Count > 0 && others.Count == 0)
            {
                currentCommunicate = CreateCommunicate(CommunicateType.AdmissionNoNurses);
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }

            if (others.Count > 0)
            {
                int exhausted = 0;
                // The loop stops at the first assigned nurse found inside an admission tent, which
                // leaves exhausted below others.Count. The exhausted prompt therefore fires only
                // when no assigned nurse is inside one and every assigned nurse is completely
                // exhausted.
                foreach (var other in others)
                {
                    if (other.ActorContaining != null)
                    {
                        if (other.ActorContaining is ActorBuilding building && building.IsType("admission_tent"))
                        {
                            break;
                        }
                    }
                    
                    if (other.HasState("completely_exhausted"))
                        exhausted++;
                }
                
                if(exhausted == others.Count)
                {
                    currentCommunicate = CreateCommunicate(CommunicateType.AdmissionNursesExhausted);
                    Base.Events.Generic.Communicate.OnIssue.Invoke(this);
                }
            }

            // Counts patients whose ready_for_operation truncates to 0, plus overflow.
            // lastTotalCount is also rewritten every tick by ProcessNewArrivals, so this fires
            // only when the count moved since the last rare update.
            int notReady = 0;
            foreach (var actor in patients)
            {
                if ((int)actor.GetParam("ready_for_operation") == 0)
                    notReady++;
            }

            var holderOverflow = Building.Holder.CountActorsInside("", FieldHospital.SlotType.HolderCapacityOverflow, true);
            var count = notReady + holderOverflow;
            if (count > 0 && count != lastTotalCount)
            {
                lastTotalCount = count;
                // The plural prompt is used above 1. A count of exactly 1 uses the singular
                // prompt, which still receives the count parameter.
                currentCommunicate = CreateCommunicate(count > 1 ? CommunicateType.AdmissionPatients : CommunicateType.AdmissionPatient, count.ToString());
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }
            
            UpdateMetaParam();

            ObjectPool.ReturnToGenericPool(others);
            ObjectPool.ReturnToGenericPool(patients);
            ObjectPool.ReturnToGenericPool(actors);
        }

        /// <summary>
        /// Publishes the occupied share of Patient slots as a truncated percent. Example: 3 free of
        /// 8 gives (1 − 0.375) × 100 = 62.5, stored as 62.
        /// </summary>
        void UpdateMetaParam()
        {
            var playerAgent =  PlayersManager.GetPlayerAgent(actors[0].Owner) as PlayerGameAgent;
            var availablePatientSlots = Building.Holder.GetAvailableSlotsCount(null, true, SlotType.Patient);
            var capPatientSlots = Building.Holder.GetAvailableSlotsCount(null, false, SlotType.Patient);
            playerAgent.Metadata["admissionFillRate"] = (int)((1f - ((float)availablePatientSlots / (float)capPatientSlots)) * 100f);
        }

        /// <summary>
        /// Runs three passes. First, Special-slot humans whose ready_for_operation is not −1 move
        /// to a Patient slot, falling back to overflow. Second, anyone with −1 moves to Special,
        /// else Patient, else overflow, but only if a slot was found. Third, overflow humans fill
        /// the remaining free Patient slots.
        /// </summary>
        public void CheckPlacesLoop()
        {
            var interrogating = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref interrogating, (SlotType.Special), true);
            foreach (var human in interrogating)
            {
                if ((int)human.GetParam("ready_for_operation") != -1)
                {
                    Building.Holder.ActorLeave(human);
                    var toSlot = Building.Holder.GetSlotForActor(human, SlotType.Patient)
                                 ?? Building.Holder.GetSlotForActor(human, SlotType.HolderCapacityOverflow);
                    Building.Holder.ActorEnter(human, toSlot, false);
                }
            }

            ObjectPool.ReturnToGenericPool(interrogating);
            
            var none = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref none, (SlotType.Special | SlotType.Patient | SlotType.HolderCapacityOverflow), true);
            foreach (var human in none)
            {
                if ((int)human.GetParam("ready_for_operation") == -1)
                {
                    Building.Holder.ActorLeave(human);
                    var toSlot = Building.Holder.GetSlotForActor(human, SlotType.Special)
                                 ?? Building.Holder.GetSlotForActor(human, SlotType.Patient)
                                 ?? Building.Holder.GetSlotForActor(human, SlotType.HolderCapacityOverflow);
                    if (toSlot)
                    {
                        Building.Holder.ActorEnter(human, toSlot, false);
                    }
                }
            }
            
            ObjectPool.ReturnToGenericPool(none);

            // Free slots are counted after the first two passes. Example: 2 free with 3 in
            // overflow moves the first two in VisibleComparer order, and the third stays in
            // overflow.
            var free = Building.Holder.GetAvailableSlotsCount(null, true, SlotType.Patient);
            if(free > 0)
            {
                var overflow = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                Building.Holder.FetchActorsInsideWithJob(null, ref overflow, (SlotType)FieldHospital.SlotType.HolderCapacityOverflow, true);
                overflow.Sort(ActorHolder.VisibleComparer);
                foreach (var human in overflow)
                {
                    Building.Holder.ActorLeave(human);
                    var toSlot = Building.Holder.GetSlotForActor(human, SlotType.Patient);
                    Building.Holder.ActorEnter(human, toSlot, false);
                    if (--free <= 0)
                    {
                        break;
                    }
                }
                
                ObjectPool.ReturnToGenericPool(overflow);
            }

            UpdateMetaParam();
        }

        /// <summary>
        /// Last observed count of not-ready patients plus overflow. OnFire and ProcessNewArrivals
        /// set it; TimerLoop sets it only when it announces.
        /// </summary>
        private int lastTotalCount = 0;
        /// <summary>
        /// Last observed overflow count, which drives the overflow prompt and music.
        /// </summary>
        private int lastOverflowCount = 0; 
        /// <summary>
        /// A change from 0 to exactly 1 issues the singular prompt. A rise above 1 issues the
        /// plural prompt with the count. Example: 2 to 3 announces "3", while 3 to 2 stays silent
        /// but lowers the baseline, so a later 2 to 3 announces again. The sound plays unless
        /// lastTotalCount is −1.
        /// </summary>
        void ProcessNewArrivals()
        {
            var patients = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Building.Holder.FetchActorsInsideWithJob(null, ref patients, SlotType.Patient, true);

            int notReady = 0;
            foreach (var actor in patients)
            {
                if ((int)actor.GetParam("ready_for_operation") == 0)
                    notReady++;
            }
            
            var overflow = Building.Holder.CountActorsInside("", FieldHospital.SlotType.HolderCapacityOverflow, true);

            var count = notReady + overflow;
            if (lastTotalCount == 0 && count == 1)
            {
                if(lastTotalCount != -1)
                    SceneAudioManager.Play2DSound("FB_Patient_New");
                currentCommunicate = CreateCommunicate(CommunicateType.AdmissionPatient);
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }
            else if (count > 1 && count > lastTotalCount)
            {
                if(lastTotalCount != -1)
                    SceneAudioManager.Play2DSound("FB_Patient_New");
                currentCommunicate = CreateCommunicate(CommunicateType.AdmissionPatients, count.ToString());
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }

            // Overflow falling to zero finishes a freshly built overflow communicate and stops the
            // music. Any other change in overflow, up or down, reissues the prompt and plays the
            // music.
            if (lastOverflowCount != 0 && overflow == 0)
            {
                lastOverflowCount = 0;
                var comm = CreateCommunicate(CommunicateType.AdmissionOverflow);
                Base.Events.Generic.Communicate.OnFinish.Invoke(comm.Communicate, this);
                
                SceneAudioManager.StopPriorityMusic("AdmissionOverflowMusic");
            }
            else if (overflow != lastOverflowCount)
            {
                lastOverflowCount = overflow;
                currentCommunicate = CreateCommunicate(CommunicateType.AdmissionOverflow);
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
                
                SceneAudioManager.PlayPriorityMusic("AdmissionOverflowMusic");
            }

            // Stored every tick, so decreases also lower the baseline for the next comparison.
            lastTotalCount = count;
            
            ObjectPool.ReturnToGenericPool(patients);
        }
    }
}
