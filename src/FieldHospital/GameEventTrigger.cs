/*
 * Base for quest conditions. Each trigger reads its settings through an ITriggerSource, subscribes
 * to game events in InitializeInner and moves Progress toward ProgressMax. Initialize wraps either
 * a TriggerNode or a TriggerData in a pooled source that lives only for the InitializeInner call.
 * ForceProgress is where Progress is assigned. It raises OnProgress on each accepted change and,
 * when completion flips, notifies the owning GameEvent; it raises OnConditionsMet on completion.
 * Dispose clears state and hands the trigger back to GameEventFactory.
 */
using UnityEngine;

namespace FieldHospital
{
    public abstract class GameEventTrigger
    {
        /// <summary>
        /// Uniform key lookup over both config forms, so subclasses read keys such as "job" or
        /// "count" the same way.
        /// </summary>
        protected interface ITriggerSource
        {
            string  GetString(string    key);
            int     GetInt(string       key);
            float   GetFloat(string     key);
            bool    GetBool(string      key);
            T       GetObject<T>(string key) where T : class;
        }

        protected GameEvent             gEvent;


        // properties
        public float            Progress { get; private set; }
        public float            ProgressMax { get; protected set; }
        public string           LOCKITKey { get; protected set; }
        public virtual bool     IsComplete => Progress >= ProgressMax;
        public bool             IsRequired { get; private set; }
        public virtual bool     Ongoing => false;
        public virtual bool     CountOverCap => true;
        public abstract GameEvent.TriggerType EnumType { get; }

        // initalization
        public void Initialize(GameEvent gEvent, TriggerNode node)
        {
            // ProgressMax is set before InitializeInitial, which clamps it to at least 1; a zero
            // count gives ProgressMax 1. LOCKITKey is set after, because InitializeInitial blanks
            // it.
            ProgressMax = (int)node.GetLinkedNumber("count");
            InitializeInitial(gEvent);
            LOCKITKey   = node.Name;

            var source  = Base.ObjectPool.GetFromGenericPool<TriggerSourceNode>();
            source.Node = node;
            InitializeInner(source);
            // The pooled source goes back right after InitializeInner, so subclasses must read
            // their values there and keep no reference to it.
            Base.ObjectPool.ReturnToGenericPool<TriggerSourceNode>(source);
        }

        public void Initialize(GameEvent gEvent, GameEventFSMObject.TriggerData data)
        {
            ProgressMax = data.GetIntParam("count");
            InitializeInitial(gEvent);
            LOCKITKey   = data.name;
            // Only the TriggerData form sets IsRequired; the node form leaves it unchanged.
            IsRequired  = data.required;

            var source  = Base.ObjectPool.GetFromGenericPool<TriggerSourceEvent>();
            source.Data = data;
            InitializeInner(source);
            Base.ObjectPool.ReturnToGenericPool<TriggerSourceEvent>(source);
        }

        private void InitializeInitial(GameEvent gEvent)
        {
            LOCKITKey       = "";
            this.gEvent     = gEvent;
            Progress        = 0;

            if(ProgressMax < 1)
                ProgressMax = 1;
        }

        protected abstract void InitializeInner(ITriggerSource source);


        // Option to auto complete incase trigger meets requirements before trigger even activates (e.g. building with certain location already exists)
        protected virtual bool AutoComplete(int count = 1)
        {
            // Sets Progress to count outright rather than adding; subclasses pass the current
            // world count. Returns true only when not Ongoing and Progress reaches ProgressMax.
            // Callers subscribe to events only when it returns false.
            ForceProgress(count);

            if (Ongoing)
                return false;
    
            return Progress >= ProgressMax;
        }

        public virtual void Dispose()
        {
            gEvent      = null;
            Progress    = 0f;

            // After clearing, the instance goes back to the factory pool and may be reused.
            // Subclasses remove their own handlers in their Dispose.
            GameEventFactory.ReturnTrigger(this);
        }

        protected void ChangeProgress(int delta = 1)
        {
            float newProgress   = Progress + delta;
            ForceProgress(newProgress);
        }

        protected void ChangeProgress(float newProgress) 
        {
            // The argument is treated as a new fractional part on top of the whole part. Progress
            // 2.3 with 0.5 gives 2.5, while with 0.2 it is ignored. An argument of 1 or more adds
            // whole steps: Progress 1 with 2 gives 3.
            if(newProgress <= (Progress - (int)Progress))    // Do not allow to change full counts
                return;

            float newProgresFull    = (int)Progress + newProgress;
            ForceProgress(newProgresFull);
        }

        public void ForceProgress(float value)
        {
            // Progress is frozen for onboarding FSM events when tutorials are off, and for events
            // whose triggers are locked.
            if(gEvent is GameEventFSM fsmEvent && fsmEvent.Onboarding && !Base.GameOptions.GetBoolOption("Tutorials"))
                return;

            if(gEvent?.TriggersLocked == true)
                return;

            bool    prevState   = IsComplete;
            Progress    = value;

            Events.Gameplay.Quest.OnProgress.Invoke(this);

            // OnProgressUpdate and OnConditionsMet fire only when IsComplete changes, so steps
            // past ProgressMax notify once per crossing. Dropping back below ProgressMax calls
            // OnProgressUpdate but not OnConditionsMet.
            if(IsComplete == prevState)
                return;

            OnProgressUpdate();

            if(IsComplete)
                Events.Gameplay.Quest.OnConditionsMet.Invoke(this);
        }

        protected virtual void OnProgressUpdate()
        {
            gEvent?.OnTriggerProgressUpdate();
        }

        public virtual void ForceRecheck()
        {

        }

        /// <summary>
        /// Buildings match by type and movable actors by job compatibility; any other actor never
        /// matches.
        /// </summary>
        protected bool IsValidActor(Actor actor, string actorFilter)
        {
            if(actor is ActorBuilding actorBuilding)
                return actorBuilding.IsType(actorFilter);

            if(actor is ActorMovable actorMovable)
                return ActorMovable.IsJobCompatible(actorMovable.Job, actorFilter);

            return false;
        }

        /// <summary>
        /// Reads linked node values. GetInt truncates the linked number, and GetObject gives null
        /// when the object is not a T.
        /// </summary>
        private class TriggerSourceNode : ITriggerSource
        {
            public TriggerNode Node { get; set; }

            public bool GetBool(string key) => Node.GetLinkedFlag(key);

            public float GetFloat(string key) => Node.GetLinkedNumber(key);

            public int GetInt(string key) => (int)Node.GetLinkedNumber(key);

            public T GetObject<T>(string key) where T : class => Node.GetLinkedObject(key) as T;

            public string GetString(string key) => Node.GetLinkedString(key);
        }

        /// <summary>
        /// Reads TriggerData params. GetFloat returns the integer parameter, and GetObject always
        /// returns null.
        /// </summary>
        private class TriggerSourceEvent : ITriggerSource
        {
            public GameEventFSMObject.TriggerData Data { get; set; }

            public bool GetBool(string key) => Data.GetBoolParam(key);

            public float GetFloat(string key) => Data.GetIntParam(key);

            public int GetInt(string key) => Data.GetIntParam(key);

            public T GetObject<T>(string key) where T : class => default(T);

            public string GetString(string key) => Data.GetStringParam(key);
        }
    }
}
