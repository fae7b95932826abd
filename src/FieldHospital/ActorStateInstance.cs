/*
 * Pooled record of one state on an actor: the state ID, actor, optional owner, effect object, and
 * initial and remaining times. Callers take one from GetInstance, call AssignActor and optionally
 * AssignOwner, then Fire, which obtains the effect from the factory. A later Fire on a stackable
 * effect adds a stack instead. RareUpdate forwards to the effect and counts time down; remaining
 * time 0 marks the instance for disposal and -1 means no time limit. Dispose releases the effect
 * and pushes the instance back onto the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public sealed class ActorStateInstance
    {
        public string StateID { get; private set; }

        public Actor Actor { get; private set; }

        public Actor Owner { get; private set; }

        public ActorStateEffect effect { get; private set; }

        private static Stack<ActorStateInstance> _pool;

        public static ActorStateInstance GetInstance()
        {
            if (_pool == null) { _pool = new Stack<ActorStateInstance>(); }
            if (_pool.Count == 0) { return new ActorStateInstance(); }
            return _pool.Pop();
        }

        public void Dispose()
        {
            // An instance that was never fired, or was already disposed, returns here without
            // being pooled a second time. _pool exists because the instance came from GetInstance.
            if (effect == null) { return; }
            effect.Dispose();
            Actor = null;
            this.Owner = null;
            this.effect = null;
            _pool.Push(this);
        }

        public void AssignActor(Actor actor, string stateID)
        {
            this.Actor = actor;
            this.StateID = stateID;
        }

        public void AssignOwner(Actor owner)
        {
            this.Owner = owner;
        }

        public void Fire(int initial = 0, int remaining = 0, List<string> paramOverride = null)
        {
            if (effect != null && effect.Stackable)
            {
                effect.AddStack(remaining, paramOverride);
                return;
            }

            // Non-positive times mean unlimited. Fire(0, 50) gives remaining 50 and initial 50,
            // while Fire() gives -1 for both.
            remainingTime = (remaining > 0) ? remaining : -1;
            initialTime = (initial > 0) ? initial : remainingTime;
            effect = ActorStateEffectFactory.GetStateEffect(StateID);
            // Stackable effects keep their own per-stack timers, so the instance's countdown is
            // switched off by setting it to -1.
            if (effect.Stackable) { remainingTime = -1; }

            effect.Fire(this, paramOverride);
        }



        public int InitialTime { get { return initialTime; } }
        public float TimePercentage
        {
            get
            {
                // With initial 100 and remaining 25 this gives 0.25; an unlimited state with
                // initial -1 always reports 1.
                if(InitialTime >= 0)
                {
                    return Mathf.InverseLerp(0, InitialTime, remainingTime);
                }
                return 1;
            }
        }
        public int RemainingTime { get { return remainingTime; } }
        public void Remove() { remainingTime = 0; }
        public int remainingTime = -1;
        public int initialTime = -1;
        public bool ShouldBeDisposed { get { return remainingTime == 0; } }

        public void RareUpdate(int count)
        {
            effect.RareUpdate(count);
            // The effect asking to be disposed ends the instance even while time remains or when
            // time is unlimited.
            if(effect.ShouldBeDisposed) { remainingTime = 0; }

            if(effect.ShouldCountDownTime && remainingTime > 0)
            {
                remainingTime -= count;
                // Clamping at 0 stops an overshoot from landing on -1, which would read as
                // unlimited instead of expired.
                if (remainingTime < 0) { remainingTime = 0; }
            }
        }

        public float GetStateParam(string param)
        {
            return effect.GetParam(param);
        }

        public void ChangeRemainingTime(int change)
        {
            // Unlimited states ignore changes. The floor of 1 means a change never ends the state:
            // remaining 5 with change -10 becomes 1, and expiry comes only from the countdown or
            // Remove.
            if(remainingTime == -1) { return; }
            remainingTime += change;
            if(remainingTime < 1) { remainingTime = 1; }
        }

        public void GetDataOnGameSave(Dictionary<string, string> container)
        {
            effect.GetCustomSerializationData(container);
        }

        public void SetDataOnGameLoad(Dictionary<string, string> container)
        {
            effect.ApplyCustomSerializationData(container);
        }

    }
}
