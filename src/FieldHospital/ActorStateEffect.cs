/*
 * Base for pooled state effects that an ActorStateInstance attaches to an actor. Fire links the
 * effect to its instance. For stackable effects it also starts a fresh stack list seeded with the
 * instance's remaining time, then calls the subclass's OnFire. RareUpdate runs the subclass hook,
 * then counts every stack down and flags the effect for disposal once no stacks remain. Dispose
 * runs OnDispose, drops the instance link and hands the object back to ActorStateEffectFactory, so
 * any per-use field a subclass keeps carries into its next use unless reset in OnFire or
 * OnDispose.
 */
using Base.Common;
using System.Collections.Generic;

namespace FieldHospital
{
    public abstract class ActorStateEffect
    {
        public abstract string Type { get; }
        protected abstract void OnFire(List<string> parameters);
        protected abstract void OnDispose();
        protected abstract void OnRareUpdate(int count);
        public ActorStateInstance State { get; private set; }
        protected Actor Actor { get { return State.Actor; } }
        public string StateID { get { return State.StateID; } }
        public bool ShouldBeDisposed { get; protected set; }
        public virtual bool ShouldCountDownTime { get { return true; } }
        public virtual bool Stackable { get { return false; } }
        /// <summary>
        /// Each entry pairs a stack's remaining time (Key) with its handle (Value). The list is
        /// only created in Fire when Stackable is true, so the stack methods need a fired stackable
        /// effect.
        /// </summary>
        protected List<KeyValuePair<int, int>> stacks;
        public void Fire(ActorStateInstance state, List<string> parameters)
        {
            State = state;
            ShouldBeDisposed = false;
            if (Stackable)
            {
                // A new list on every Fire keeps a reused pooled object from inheriting stacks
                // from its previous use.
                stacks = new List<KeyValuePair<int, int>>(40);
                AddStack(state.RemainingTime, parameters);
            }
            OnFire(parameters);
        }
        public void AddStack(int time, List<string> parameters)
        {
            // The new handle is one more than the largest existing handle. With handles 0 and 2
            // present it becomes 3, and with no stacks it is 0, so handles stay unique while any
            // stack lives.
            int handle = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                if (stacks[i].Value >= handle)
                {
                    handle = stacks[i].Value + 1;
                }
            }
            stacks.Add(new KeyValuePair<int, int>(time, handle));
            OnStackAdded(handle, parameters);
        }
        protected virtual void OnStackAdded(int handle, List<string> parameters)
        {

        }
        protected virtual void OnStackRemoved(int handle)
        {

        }
        /// <summary>
        /// Replaces the timer of the stack with this handle; an unknown handle leaves the list
        /// unchanged.
        /// </summary>
        protected void SetStackTime(int handle, int time)
        {
            for (int i = 0; i < stacks.Count; i++)
            {
                if (stacks[i].Value == handle)
                {
                    stacks[i] = new KeyValuePair<int, int>(time, handle);
                    return;
                }
            }
        }
        public void RareUpdate(int count)
        {
            OnRareUpdate(count);
            if (Stackable)
            {
                // After a removal, i is decremented so the element that slides into slot i is
                // still visited. A stack with 3 left and count 5 reaches -2, gets OnStackRemoved
                // with its handle, and is then removed.
                for (int i = 0; i < stacks.Count; i++)
                {
                    int time = stacks[i].Key;
                    time -= count;
                    if (time <= 0)
                    {
                        OnStackRemoved(stacks[i].Value);
                        stacks.RemoveAt(i--);
                    }
                    else
                    {
                        stacks[i] = new KeyValuePair<int, int>(time, stacks[i].Value);
                    }
                }
                // ActorStateInstance.RareUpdate reads this flag right after this call and sets its
                // own remaining time to 0.
                if (stacks.Count == 0)
                {
                    ShouldBeDisposed = true;
                }
            }
        }
        /// <summary>
        /// The object goes into the pool under its Type string and must not be used by the caller
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            OnDispose();
            State = null;
            ActorStateEffectFactory.ReturnStateEffect(this);
        }

        /// <summary>
        /// The default answer of 0 is returned for every parameter name unless a subclass overrides
        /// it.
        /// </summary>
        public virtual float GetParam(string param)
        {
            return 0;
        }
        public virtual void GetCustomSerializationData(Dictionary<string, string> container)
        {

        }
        public virtual void ApplyCustomSerializationData(Dictionary<string, string> container)
        {

        }
    }
}
