/*
 * A reappear state for trauma injuries that picks what happens next with dice rolls of 0 to 99
 * against configured chances. When the base class calls TryCreateRelapse, the roll either calls
 * ChangeInjuryTier with 0 or 1 or leads to self-harm. When it calls CriticalTime, a second roll
 * picks suicide, breakdown or desertion. OnFire subscribes Reappear to the OnReappearTrauma event
 * and ReappearDispose unsubscribes it, so the state disposes itself when that event names its own
 * actor. Each consequence stores a prompt in Param and passes this object to the communicate
 * OnIssue event.
 */
using System.Collections.Generic;
using Base;
using FMODUnity;
using UnityEngine;

namespace FieldHospital
{
    public class ActorStateReappearTrauma : ActorStateReappear, ICommunicateCallback
    {
        public override string Type => "reappear_trauma";

        public override Color outlineColor => Color.blue;

        public CallbackParam Param { get; private set; }

        protected override void ReappearDispose()
        {
            base.ReappearDispose();
            Events.Actors.States.OnReappearTrauma -= Reappear;
        }

        protected override void TryCreateRelapse()
        {
            // Both arguments are ints, so this is the int overload and the roll is a whole number
            // from 0 to 99. With same_tier 0.3 and higher_tier 0.5, rolls 0–30 call
            // ChangeInjuryTier(0), 31–80 call ChangeInjuryTier(1), and 81–99 self-harm. Because
            // this is an else-if, the first half of the second condition always holds.
            float prob = Random.Range(0, 100);

            if (prob <= GameData.Etc.trauma_reappear_chance.same_tier_float * 100)
            {
                ChangeInjuryTier(0);
            }
            else if (prob > GameData.Etc.trauma_reappear_chance.same_tier_float * 100 &&
                     prob <= (GameData.Etc.trauma_reappear_chance.same_tier_float + GameData.Etc.trauma_reappear_chance.higher_tier_float) * 100)
            {
                ChangeInjuryTier(1);
            }
            else
            {
                SelfHarm();
            }
        }

        protected override void OnFire(List<string> parameters)
        {
            base.OnFire(parameters);
            Events.Actors.States.OnReappearTrauma += Reappear;
        }

        protected override void CriticalTime()
        {
            RandomEpisode();
        }

        private void RandomEpisode()
        {
            // The same banding as TryCreateRelapse: with suicide 0.1 and breakdown 0.2, rolls 0–10
            // give suicide, 11–30 give breakdown, and 31–99 give desertion.
            float prob = Random.Range(0, 100);
            if (prob <= GameData.Etc.trauma_consequence_chance.suicide_float * 100)
            {
                Suicide();
            }
            else if (prob > GameData.Etc.trauma_consequence_chance.suicide_float * 100 &&
                     prob <= (GameData.Etc.trauma_consequence_chance.suicide_float + GameData.Etc.trauma_consequence_chance.breakdown_float) * 100)
            {
                BreakDown();
            }
            else
            {
                Desertion();
            }
        }

        private void Reappear(Actor actor)
        {
            // The event is raised with any actor, so each subscribed state ignores calls for other
            // actors.
            if (Actor != actor)
            {
                return;
            }

            OnDispose();
        }

        private void SelfHarm()
        {
            // Adds a physical injury at this state's current tier. It then re-adds this trauma
            // reappear state with the parameters "100" and lastInjury, using a delay taken from
            // the reappear time of lastInjury.
            string injuryType = GameData.Injuries.GetMatch("type", "physical", "tier", ConvertIntTier(InjuryTier));
            Actor.AddState(injuryType);
            // The parameter list is borrowed from the generic pool and handed back once AddState
            // has returned.
            List<string> parameters = ObjectPool.GetFromGenericPool<List<string>>();
            parameters.Add("100");
            parameters.Add(lastInjury);
            Actor.AddState(Type, PlayerAgent.Actors.GetReappearTimeInMinutes(lastInjury), -1, parameters);
            ObjectPool.ReturnToGenericPool<List<string>>(parameters);
        }

        private void Suicide()
        {
            // The suicide flag is set before the kill, so it is already on the actor when
            // KillActor runs.
            Actor.SetParamModifier("killIsSuicide", 1f);
            Actor.KillActor(false);
            ActorHuman actor = Actor as ActorHuman;
            Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.SoldierCommittedSuicide, actor.ToStringVeryShort(), actor.ToStringShort()).Create();
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }

        void BreakDown()
        {
            ActorHuman soldier = Actor as ActorHuman;
            ActorHuman closestDefender = PlayerAgent.Actors.FindClosestDefender(Actor.transform.position, soldier);
            // A defender closer than 5 units is hurt too. Rolls 50–99 give a tier 1 physical
            // injury and rolls 0–49 give tier 2.
            if (Vector3.Distance(closestDefender.transform.position, Actor.transform.position) < 5)
            {
                int iTier = Random.Range(0, 100) >= 50 ? 1 : 2;
                string injuryType = GameData.Injuries.GetMatch("type", "physical", "tier", ConvertIntTier(iTier));
                closestDefender.AddState(injuryType);
            }
            Actor.KillActor(false);
            Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.SoldierSufferedBreakdown, soldier.ToStringShort(), closestDefender.ToStringShort()).Create();
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }

        void Desertion()
        {
            // Desertion does not kill the actor. It orders the actor to walk to the
            // LeavingCityDespawn point, where the MoveAndDispose behaviour removes it.
            PlayerAgent.Orders.CreateBehaviour(BehaviourType.MoveAndDispose, Actor, structParam: EventPosition.GetPoint("LeavingCityDespawn"));
            ActorHuman soldier = Actor as ActorHuman;
            Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.SoldierDeserted, soldier.ToStringShort()).Create();
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }

        public void OnCallback(string marker)
        {
        }
    }
}
