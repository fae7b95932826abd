/*
 * Tracks an actor's recovery in the rehab_tent building through a private countdown, buffor, which
 * starts at the state's initial time. While the actor is in the building or holds an idle slot
 * there, OnRareUpdate lowers buffor by a per-tick amount. That amount comes from the nurse count,
 * a nurse morale bonus, the actor's rehab morale modifier and the room's rehab_speed parameter.
 * Because ShouldCountDownTime is false, the state's remaining time is pulled down to follow buffor
 * instead of counting down by itself. Once the state is disposed, OnDispose restores the model,
 * raises finish events and notifications, updates history and applies the post-rehab decision.
 */
using System.Collections.Generic;
using Base;
using FMODUnity;
using UnityEngine;

namespace FieldHospital
{
    public class ActorStateRehab : ActorStateEffect
    {
        private ActorBuilding _rehabBuilding;
        /// <summary>
        /// A value of -1 means not yet set; OnFire and OnRareUpdate replace it with
        /// State.InitialTime.
        /// </summary>
        private float buffor;
        public override string Type => "rehab";
        private ActorHuman Human => Actor as ActorHuman;
        private PlayerHuman PlayerAgent => PlayersManager.GetPlayerAgent(0) as PlayerHuman;
        public override bool ShouldCountDownTime => false;

        public ActorStateRehab()
        {
            buffor = -1f;
        }

        protected override void OnFire(List<string> parameters)
        {
            if (Human == null)
            {
                // Only humans can be in rehab, so the state removes itself straight away from any
                // other actor.
                State.Remove();
            }
            else
            {
                buffor = State.InitialTime;
                Events.UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Actor, Type);
            }
        }

        protected override void OnDispose()
        {
            _rehabBuilding = null;

            if (Actor.HasReplacedModel)
            {
                Actor.RestoreOriginalModel();
            }

            Events.Gameplay.Wounded.OnRehabFinished.Invoke(Actor as ActorHuman);
            Events.Gameplay.Wounded.OnFeedback.Invoke(Actor as ActorHuman, null, "rehab_finished", false);

            // A disability picks the crippled VIP notice, and for soldiers it grants morale on
            // release.
            bool hasInjuryComplications = Human.HasState("disability");

            if (Actor.GetParam("vip") > 0)
            {
                SimpleNotification notification = new SimpleNotification(CallbackParamBuilder.Prepare.PromptCenter(hasInjuryComplications ? CommunicateType.VIP_LeftHospital_Crippled : CommunicateType.VIP_LeftHospital, Human.ToStringShort(), Human.ToStringVeryShort()).Create());
                Base.Events.Generic.Communicate.OnIssue.Invoke(notification);
            }
            else if (Human.IsJob("soldier") & hasInjuryComplications)
            {
                WorkerActorsManager.GrantMoraleForRelease(Human);
            }

            // Any decision value above 1 drops all three reappear states, so no relapse can follow
            // this rehab.
            if ((int)Actor.GetParam("PostRehabDecision") > 1)
            {
                Actor.RemoveState("reappear_phys");
                Actor.RemoveState("reappear_chem");
                Actor.RemoveState("reappear_trauma");
            }

            // Rehab history updates
            Actor.TryRemoveHistoryEntry("actor_medical_history_rehab_start");
            Actor.AddHistoryEntry("actor_medical_history_rehab_end", "");

            // Rehab history decision updates
            OnRehabFinished();

            SceneAudioManager.Play2DSound("FB_Patient_Cured");
        }

        private float GetProgressTick(int count = 1)
        {
            // With no nurses there is no progress. CountNurses also returns 0 when the building or
            // its rehab behaviour is missing, so past this check both exist.
            if (CountNurses() == 0)
            {
                return 0;
            }

            ActorBuilding rehabBuilding = GetRehabBuilding();
            float countF = count;
            float bonus = GetRehabBuilding().GetCurrentBehaviour<AIBehaviourRehab>().CalculateMoraleBonus("nurse", "nurse_rehab_mod", GameData.Etc.nurse_rehab_mod.rehab_time_float);
            // Example: count 2, bonus 1.5 and a rehab morale modifier of 80 give 2 × 1.5 × 0.8 =
            // 2.4.
            float nurseSpeed = (countF * bonus) * (Human.GetMoraleModifier(GameData.Morale.rehab) / 100.0f);

            // rehab params
            float totalMod = 1;
            // A single-room building is looked up by its untiered type; otherwise the room holding
            // the actor is used.
            string buildingToCheck = rehabBuilding.RoomsCount == 1 ? rehabBuilding.TypeNoTier : rehabBuilding.FindRoomOfActor(Human).BuildingIDTier;
            float roomParam = rehabBuilding.GetParamModOfRoom("rehab_speed", buildingToCheck);
            // A room value below 1 is read as an added bonus and a value of 1 or more as a direct
            // factor: 0.25 becomes 1.25, 0 becomes 1, and 1.5 stays 1.5.
            totalMod *= roomParam < 1 ? 1 + roomParam : roomParam;

            if (DebugConsole.GetCheat("reeehab") > 0)
            {
                // The debug cheat makes rehab 60 times faster.
                totalMod *= 60;
            }

            return nurseSpeed * totalMod;
        }

        private int CountNurses()
        {
            ActorBuilding rehabBuilding = GetRehabBuilding();
            if (rehabBuilding == null)
            {
                return 0;
            }

            AIBehaviourRehab currentBehaviour = rehabBuilding.GetCurrentBehaviour<AIBehaviourRehab>(false);
            if (currentBehaviour == null)
            {
                return 0;
            }

            return currentBehaviour.CountWorkers("nurse");
        }

        public bool CanProgressRehab()
        {
            return CountNurses() > 0;
        }

        public float GetRemainingRealTime()
        {
            // A remaining time of exactly 1 is returned as is, without dividing.
            if (State.RemainingTime == 1)
            {
                return 1;
            }

            float progress = GetProgressTick();
            // Zero progress (no nurses) is replaced by 1 to avoid dividing by zero, so the result
            // is then the raw remaining time.
            if (Mathf.Approximately(progress, 0))
            {
                progress = 1;
            }

            // Example: 120 remaining at 2.4 per tick gives 50 ticks. The int cast drops any
            // fraction before the value is returned as a float.
            return (int)(State.RemainingTime / progress);
        }

        private bool IsActorInRehab()
        {
            ActorBuilding rehab = GetRehabBuilding();
            if (rehab == null)
            {
                return false;
            }

            // The actor counts as in rehab if it holds a reserved idle slot in the building or is
            // currently inside it.
            return rehab.Holder.GetActorsReservedSlot(Actor, SlotType.Idle) || Human.ActorContaining == rehab;
        }

        private ActorBuilding GetRehabBuilding()
        {
            // The first lookup is cached; OnDispose clears the cache.
            if (_rehabBuilding == null)
            {
                _rehabBuilding = PlayerAgent.Actors.FindBuilding("rehab_tent");
            }

            return _rehabBuilding;
        }

        protected override void OnRareUpdate(int count)
        {
            if (buffor < 0)
            {
                buffor = State.InitialTime;
            }

            if (IsActorInRehab())
            {
                // While in rehab, any replaced model is put back to the original.
                if (Actor.HasReplacedModel)
                {
                    Actor.RestoreOriginalModel();
                }

                float progress = GetProgressTick(count);
                buffor -= progress;
                // Progress is clamped so buffor never goes below 0.
                if (buffor < 0)
                {
                    buffor = 0;
                }
            }

            bool hasJob = Human.IsJob("soldier") || Human.IsJob("civilian");
            // Finishing needs buffor at 0, plus one of these: a post-rehab decision has been made,
            // the actor is neither soldier nor civilian, or the actor has a disability. A healthy
            // soldier or civilian with no decision stays in the state.
            ShouldBeDisposed = buffor <= 0 && (Actor.GetParam("PostRehabDecision") > 0 || !hasJob || Human.HasState("disability"));

            // While time has run out and no decision (0) is set, this waiting event is raised on
            // every update.
            if (State.remainingTime <= 1 && Actor.GetParam("PostRehabDecision") == 0)
            {
                Events.Gameplay.Wounded.OnWaitingAfterRehab.Invoke(Human);
            }

            // The remaining time only moves down to follow buffor, in whole units. Example:
            // remaining 100 and buffor 97.6 give (int)2.4 = 2, so remaining becomes 98.
            int difference = (int)(State.remainingTime - buffor);
            if (difference > 0)
            {
                State.ChangeRemainingTime(-difference);
            }
        }

        public override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["buffor"] = SerializationHelper.SerializeFloat(buffor);
        }

        public override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            // The indexer throws KeyNotFoundException if the saved data lacks "buffor".
            buffor = SerializationHelper.DeserializeFloat(container["buffor"]);
        }

        void OnRehabFinished()
        {
            // The decision value is read as a CardBoxType; values matching none of these three
            // cases only skip the history entry.
            switch ((RehabTableManager.CardBoxType)Human.GetParam("PostRehabDecision"))
            {
                case RehabTableManager.CardBoxType.ReleaseFromDuty:
                    Human.AddHistoryEntry("actor_medical_history_sending_released", "", false);
                    // Only released actors who are not soldiers, doctors or civilians are sent to
                    // staff lodging.
                    if (ShouldSendToStaffLodging())
                    {
                        SendToStaffLodging();
                    }

                    break;
                case RehabTableManager.CardBoxType.Trenches:
                    Human.AddHistoryEntry("actor_medical_history_sending_trenches", "", false);
                    break;
                case RehabTableManager.CardBoxType.HQ:
                    Human.AddHistoryEntry("actor_medical_history_sending_hq", "", false);
                    break;
            }
        }

        bool ShouldSendToStaffLodging()
        {
            if (Human.IsJob("soldier"))
            {
                return false;
            }

            if (Human.IsJob("doctor"))
            {
                return false;
            }

            if (Human.IsJob("civilian"))
            {
                return false;
            }

            return true;
        }

        void SendToStaffLodging()
        {
            ActorBuilding staffLodging = PlayerAgent.Actors.FindDefaultStaffBuilding();
            ActorSideDataWorker workerSideData = Human.GetSideData<ActorSideDataWorker>();
            if (workerSideData != null)
            {
                // The worker is reassigned to the default staff building by its untiered type, and
                // only if it has worker side data.
                workerSideData.AssignBuilding(staffLodging.TypeNoTier, true);
            }
        }
    }
}
