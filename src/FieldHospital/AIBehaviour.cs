using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    /// <summary>
    /// Base of AIBehaviour. Interfaces them with player's controls. Should not be interfaced with directly
    /// For base process: Create derivative type -> Fill parts in constructor with AddPart method -> Override OnFire, OnUpdate, OnDispose -> Add to BehaviourType enum -> add BehaviourType call to OrdersManager.CreateAIBehaviourScript instruction block
    /// </summary>
    public abstract class AIBehaviour
    {
        /// <summary>
        /// Defines if primary target (Actors list) should dispose behaviour if actor dies, or just clear it (if done only with last actor, then automatically dispose).
        /// For example building needs to be rebuilt and towing process should be dropped if the builder dies. In comparision towed carriage is no longer a factor, just remove it from list.
        /// By default dispose.
        /// </summary>
        protected enum MainActorType { AllImportant, OnlyFirst, AnyImportant }

        /// <summary>
        /// Defines behaviour of primary target (Targets list) if it dies while the behaviour is in progress.
        /// For example pick apples targets specific tree. If the tree is gatherable just remove it from the list, so no need to halt work because of it. But if the tree is harvestable, it is needed to eliminate other apple catchers, since the mission target is destroyed.
        /// </summary>
        protected enum OnTargetDeath { Dispose, Remove, Nothing }
        
        /// <summary>
        /// Set by Fire, and left as it was by Dispose.
        /// </summary>
        public int Owner { get; private set; }
        protected List<Actor> actors = new List<Actor>();
        protected List<Actor> targets = new List<Actor>();
        protected List<Actor> sideTargets = new List<Actor>();
        protected List<object> parameters = new List<object>();
        protected List<BehaviourParam> structParams = new List<BehaviourParam>();

        /// <summary>
        /// Identifies this behaviour type. It's used for behaviour parts iteration when loading saved data.
        /// </summary>
        public abstract BehaviourType Type { get; }
        
        public int CurrentPart { get { return _currentPart; } }
        public int PartsCount { get { return _parts.Count; } }
        public IEnumerable<Actor> Actors { get { return actors; } }
        public IEnumerable<Actor> Targets { get { return targets; } }
        public IEnumerable<Actor> SideTargets { get { return sideTargets; } }
        public IEnumerable<BehaviourParam> StructParams { get { return structParams; } }
        private List<Part> _parts;
        private int _currentPart;
        private float _rareUpdateTimer = 0f;

        /// <summary>
        /// Identifier of behaviour. Same for the same behaviour on save game save/load (as long as behaviour flow is the same). Different behaviour of the same type may have the same index as well (again - for save/load purposes).
        /// </summary>
        public int Index { get; private set; }
        /// <summary>
        /// Shared by every behaviour type. It is the next Index handed out outside of loading.
        /// </summary>
        static int _currentIndex = 0;
        public bool Active { get; private set; }

        




        #region Behaviour params

        protected virtual MainActorType MainActorImportanceType { get { return MainActorType.AllImportant; } }
        protected virtual OnTargetDeath OnTargetDeathEffect { get { return OnTargetDeath.Dispose; } }

        /// <summary>
        /// Listing priority. During a pick behaviour, which actor to pick to do the job? Select the one with highest priority
        /// Please be careful, as this priority will be usually selected (except "first" AI actors of group) unless this actor is very busy
        /// </summary>
        public virtual int ListingPriority { get { return 0; } }
        #endregion












        #region Constructor

        /// <summary>
        /// Behaviour class constructor. Do not call it directly - use CreateAIBehaviourScript method of specialized handled class
        /// </summary>
        public AIBehaviour()
        {
            _parts = new List<Part>(10);

            // While loading, Index stays 0 until AssignIndex gives it the saved value.
            if (!GameSave.LoadPending)
                Index = _currentIndex++;
        }

        /// <summary>
        /// Assigns an id for a behaviour. Called on game data load. Only one of behaviours are used after load, so in orders anager, if the new actor has the same behaviour as previously assigned (by id), this method will not be called, and the behaviour will not be created
        /// </summary>
        public void AssignIndex(int index)
        {
            if (!GameSave.LoadPending)
            {
                Debug.LogError("Impossible to assign AIBehaviour ID outside of the loading loop!");
                return;
            }

            Index = index;

            // Keeps the counter above every loaded id. Loaded ids 0, 4 and 7 leave it at 8, so
            // behaviours created later never repeat a loaded id.
            if (Index >= _currentIndex)
                _currentIndex = Index + 1;
        }

        public void AddActor(Actor actor)
        {
            // The actor is bound to this behaviour before it is listed.
            actor.AssignBehaviour(this);
            actors.Add(actor);
        }

        public void RemoveActor(Actor actor, bool clearBehaviour = true)
        {
            if (clearBehaviour)
                actor.ClearBehaviour();

            actors.Remove(actor);
        }

        public void AddTarget(Actor actor)
        {
            actor.AssignBehaviour(this);
            targets.Add(actor);
            OnAddTarget(actor);
        }

        public void AddSideTarget(Actor actor)
        {
            // Side targets are never bound to this behaviour, unlike actors and targets.
            sideTargets.Add(actor);
            OnAddSideTarget(actor);
        }

        public void RemoveSideTarget(Actor actor, bool clearBehaviour = true)
        {
            if (clearBehaviour)
                actor.ClearBehaviour();

            sideTargets.Remove(actor);
            OnRemoveSideTarget(actor);
        }

        public void AddParameter(object obj)
        {
            parameters.Add(obj);
        }

        public void AddStructParam(BehaviourParam param)
        {
            structParams.Add(param);
        }

        public void AddActors(List<Actor> actors)
        {
            if (actors == null) return;
            for (int a = 0; a < actors.Count; a++)
                AddActor(actors[a]);
        }

        public void AddTargets(List<Actor> targets)
        {
            if (targets == null) return;
            for (int a = 0; a < targets.Count; a++)
                AddTarget(targets[a]);
        }

        public void AddSideTargets(List<Actor> targets)
        {
            if (targets == null) return;
            for (int a = 0; a < targets.Count; a++)
                AddSideTarget(targets[a]);
        }

        public void AddParameters(List<object> objs)
        {
            if (objs == null) return;
            for (int a = 0; a < objs.Count; a++)
                AddParameter(objs[a]);
        }

        public void AddStructParams(List<BehaviourParam> parameters)
        {
            if (parameters == null) return;
            for (int a = 0; a < parameters.Count; a++)
                AddStructParam(parameters[a]);
        }

        /// <summary>
        /// Calls only on game data load
        /// </summary>
        public void AddListsOnGameLoad(List<Actor> actors, List<Actor> targets, List<Actor> sideTargets, List<BehaviourParam> behaviourParams)
        {
            // Nothing is bound and no OnAdd hooks run. A null list makes AddRange throw.
            this.actors.AddRange(actors);
            this.targets.AddRange(targets);
            this.sideTargets.AddRange(sideTargets);
            this.structParams.AddRange(behaviourParams);
        }
        #endregion












        #region Main Process Cycle

        protected abstract bool OnFire();

        protected abstract void OnDispose();

        /// <summary>
        /// Main behaviour launch function. Launches first part of this piece of AI.
        /// </summary>
        public bool Fire(int playerID, int startPart = 0)
        {
            // Set before OnFire. If OnFire fails, the Dispose call below clears it again.
            Active = true;

            Events.Player.Controls.OnAIBehaviourCreated.Invoke(this);
            // Removed again in Dispose, which every failed or finished run reaches.
            Events.Actors.States.OnDeath += OnSideActorDeath;

            Owner = playerID;
            // ProcessPartCompletion steps forward before firing. Starting at startPart - 1
            // therefore fires startPart itself, so 0 fires part 0.
            _currentPart = startPart - 1;

            if (OnFire())
            {
                ProcessPartCompletion();
                return true;
            }

            // Failed. Dispose it right away
            Dispose();
            return false;
        }

        /// <summary>
        /// Main behaviour process. Should be called for each behaviour.
        /// </summary>
        public void Update()
        {
            // Backtrack ends the current part and fires the previous one. At part 0 the index is
            // clamped, so part 0 is ended and fired again.
            if (_parts[_currentPart].Backtrack)
            {
                _parts[_currentPart].OnEnd();
                _currentPart = Mathf.Max(_currentPart - 1, 0);
                _parts[_currentPart].Fire();

                // A previous part that completes on fire moves forward again at once.
                if (_parts[_currentPart].AutoComplete)
                    ProcessPartCompletion();
            }

            _parts[_currentPart].Update();

            // Rare update
            _rareUpdateTimer += Time.deltaTime;

            // One RareUpdate per accumulated second, with the remainder kept. Frames summing to
            // 1.02 s leave 0.02. A single 2.5 s frame gives one call now and another on the next
            // frame.
            if (_rareUpdateTimer >= 1f)
            {
                _rareUpdateTimer -= 1f;
                _parts[_currentPart].RareUpdate();
            }

            // Check end of sequence
            if (_parts[_currentPart].IsFinished())
                ProcessPartCompletion();
        }

        private void ProcessPartCompletion()
        {
            bool skipFire = false;

            // Parts with AutoComplete chain within one call. Stepping past the last part disposes
            // the whole behaviour.
            do
            {
                // Skips OnEnd for the -1 index set up by Fire.
                if (_currentPart >= 0 && _currentPart < _parts.Count)
                    _parts[_currentPart].OnEnd();

                _currentPart++;

                if (_currentPart >= _parts.Count)
                {
                    Dispose();
                    return;
                }

                _parts[_currentPart].Fire();

                // Read after Fire, because the base Fire resets AutoComplete to false.
                skipFire = _parts[_currentPart].AutoComplete;

            } while (skipFire);
        }

        public void DisposeIfNeeded()
        {
            // Dispose has no guard of its own. Calling it twice runs OnDispose and the part
            // Dispose calls again.
            if (!Active)
                return;

            Dispose();
        }

        /// <summary>
        /// Dispose of current behaviour. Taken actors are returned to normal control.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribed first, so side-target deaths raised during disposal do not call back in
            // here.
            Events.Actors.States.OnDeath -= OnSideActorDeath;
            OnDispose();

            // Dispose parts
            for (int a = 0; a < _parts.Count; a++)
                _parts[a].Dispose();

            // Order actors to back to player control
            for (int a = actors.Count - 1; a >= 0; a--)
                actors[a].ClearBehaviour();

            for (int a = targets.Count - 1; a >= 0; a--)
                targets[a].ClearBehaviour();

            actors.Clear();
            targets.Clear();
            // Side targets never had this behaviour assigned, so they are only dropped from the
            // list.
            sideTargets.Clear();
            parameters.Clear();
            structParams.Clear();
            Active = false;
        }

        /// <summary>
        /// Use only in very rear cases, like miss related actors and behaviour is hit. Try instead to perform some cleaner method
        /// </summary>
        public void ForceDispose()
        {
            // Throws when there are no actors.
            actors[0].ClearAndDisposeBehaviour();
        }

        public bool ShouldDispose
        {
            get {
                    // Count is checked first, so actors[0] is never read from an empty list.
                    return actors.Count == 0 || _currentPart >= _parts.Count || actors[0] == null;
                }
        }

        #endregion












        #region Behaviour lists

        public int ActorsCount { get { return actors.Count; } }
        public int TargetsCount { get { return targets.Count; } }
        public int SideTargetsCount { get { return sideTargets.Count; } }
        public int ParamsCount { get { return parameters.Count; } }
        public int StructParamsCount { get { return structParams.Count; } }

        public bool AnyActorWithinBuilding(Actor building, bool checkTargets = false, bool checkSideTargets = false)
        {

            for (int a = 0; a < actors.Count; a++)
            {
                ActorHuman ah = actors[a] as ActorHuman;

                // Actors that are not ActorHuman are skipped in all three loops.
                if (ah && ah.ActorContaining == building)
                    return true;
            }

            if (checkTargets)
            {
                for (int a = 0; a < targets.Count; a++)
                {
                    ActorHuman ah = targets[a] as ActorHuman;

                    if (ah && ah.ActorContaining == building)
                        return true;
                }
            }

            if(checkSideTargets)
            {
                for(int a=0; a<sideTargets.Count; a++)
                {
                    ActorHuman ah = sideTargets[a] as ActorHuman;

                    if (ah && ah.ActorContaining == building)
                        return true;
                }
            }
            return false;
        }
        #endregion











        #region Parts methods


        /// <summary>
        /// Initialization method for parts, to assign part's ID and parent behaviour.
        /// </summary>
        protected void AddPart(AIBehaviour.Part part)
        {
            // Index equals the list position, so parts run in the order they are added. The same
            // id reaches the child-part callbacks.
            part.Initialize(this, _parts.Count);
            _parts.Add(part);
        }

        /// <summary>
        /// Fills actor list for child behaviour part.
        /// </summary>
        protected virtual bool GetActorForChildPart(int id, ref List<Actor> actors)
        {
            // Returning true with the list untouched lets the child start with an empty list.
            // Returning false stops the start, and Part_ChildBehaviour retries on RareUpdate.
            return true;
        }

        /// <summary>
        /// Fills target list for child behaviour part.
        /// </summary>
        protected virtual bool GetTargetForChildPart(int id, ref List<Actor> targets)
        {
            return true;
        }

        /// <summary>
        /// Fills side actors list for child behaviour part.
        /// </summary>
        protected virtual bool GetSideActorForChildPart(int id, ref List<Actor> sidetargets)
        {
            return true;
        }

        /// <summary>
        /// Fills parameters list for child behaviour part.
        /// </summary>
        protected virtual bool GetParametersForChildPart(int id, ref List<object> parameters)
        {
            return true;
        }

        protected virtual bool GetStructParametersForChildPart(int id, ref List<BehaviourParam> parameters)
        {
            return true;
        }

        /// <summary>
        /// Action, which is called right after a successful creation of part's child behaviour.
        /// </summary>
        protected virtual void OnChildBehaviourCreated(int id, AIBehaviour behaviour)
        {

        }
        #endregion












        #region Actor's methods for parts

        public Actor GetCurretSideTarget()
        {
            // Throws when the list is empty, as does GetMainActor.
            return sideTargets[0];
        }

        public Actor GetMainActor()
        {
            return actors[0];
        }

        /// <summary>
        /// Unlike RemoveActor, the actor's own behaviour is left as it is.
        /// </summary>
        public void RemovePrimaryActor(Actor actor)
        {
            if (!IsPrimaryActor(actor))
                return;

            actors.Remove(actor);
            OnRemovePrimaryActor(actor);
        }

        protected virtual void OnRemovePrimaryActor(Actor actor)
        {

        }

        public void RemoveTarget(Actor actor)
        {
            if (!targets.Contains(actor))
                return;

            targets.Remove(actor);
            OnRemoveTarget(actor);
        }

        protected virtual void OnAddTarget(Actor target)
        {

        }

        protected virtual void OnRemoveTarget(Actor target)
        {

        }

        protected virtual void OnAddSideTarget(Actor sideTarget)
        {

        }

        protected virtual void OnRemoveSideTarget(Actor sideTarget)
        {

        }

        /// <summary>
        /// Use primarly on main actor and then on targets
        /// </summary>
        public void OnPrimaryOrTargetDeath(Actor actor)
        {
            if (IsPrimaryActor(actor))
            {
                // Reached only for listed actors, so the list is not empty here. Non-main actors
                // only get their behaviour cleared; the list is not touched here.
                if (IsMainActor(actor))
                {
                    Dispose();
                }
                else
                {
                    actor.ClearBehaviour();
                }
            }
            // Target handling
            else if (targets.Contains(actor))
            {
                // Nothing leaves the behaviour running. Remove clears the target's behaviour
                // without taking it off the targets list here.
                switch (OnTargetDeathEffect)
                {
                    case OnTargetDeath.Dispose:
                        Dispose();
                        break;

                    case OnTargetDeath.Remove:
                        actor.ClearBehaviour();
                        break;
				}
            }
        }

        private void OnSideActorDeath(Actor actor, bool dispose)
        {
            if (sideTargets.Contains(actor))
            {
                switch (OnTargetDeathEffect)
                {
                    case OnTargetDeath.Dispose:
                        Dispose();
                        break;

                    case OnTargetDeath.Remove:
                        // Side targets are taken off the list, with no ClearBehaviour, since they
                        // were never bound.
                        sideTargets.Remove(actor);
                        break;
				}
            }
        }

        public bool GovernsActor(Actor actor)
        {
            return actors.Contains(actor) || targets.Contains(actor);
        }

        public bool IsPrimaryActor(Actor actor)
        {
            return actors.Contains(actor);
        }

        public bool IsMainActor(Actor actor)
        {
            switch (MainActorImportanceType)
            {
                // OnlyFirst: only actors[0] counts. AnyImportant: an actor counts only when it is
                // the last one left, so with three actors two deaths are survived. AllImportant:
                // every actor counts.
                case MainActorType.OnlyFirst:
                    return (actors[0] == actor);

                case MainActorType.AnyImportant:
                    return actors.Count == 1 && actors[0] == actor;

                default:        // AllImportant
                    return actors.Contains(actor);
            }
        }

        /// <summary>
        /// Order one of actors of AIBehaviour to do A B or C action. This methods creates new AIBehaviour instance, but will not dispose this one.
        /// </summary>
        public void OrderActor(BehaviourType type, Actor actor, Actor target, Actor sideTarget, object param = null)
        {
            // Only actors still run by this behaviour are ordered. The new behaviour comes from
            // the owner's orders, and this one keeps running.
            if (actor.CurrentBehaviour != this)
                return;

            (PlayersManager.GetPlayerAgent(actor.Owner) as PlayerGameAgent).Orders.CreateBehaviour(type, actor, target, sideTarget, param);
        }

        public void OrderAllActors(BehaviourType type, Actor target = null, Actor sideTarget = null, object param = null)
        {
            for(int a=0; a<actors.Count; a++)
            {
                OrderActor(type, actors[a], target, sideTarget, param);
			}
        }

        public void SetActorsDestination(Vector3 destination, int index = -1)
        {
            for(int a=0; a<actors.Count; a++)
            {
                // -1 moves every actor. An index outside the list moves none. Actors that are not
                // ActorMovable are skipped.
                if(index == -1 || a == index)
                {
                    ActorMovable am = actors[a] as ActorMovable;

                    if (am)
                        am.MoveTo(destination);
                }
            }
        }


        public bool AreActorsInside
        {
            get {
                    // Non-human actors are ignored. With no humans, both AreActorsInside and
                    // AreActorsOutside return true.
                    for(int a=0; a<actors.Count; a++)
                    {
                        ActorHuman ah = actors[a] as ActorHuman;

                        if (ah && ah.ActorContaining == null)
                            return false;
                    }

                    return true;
                }
        }

        public bool AreActorsOutside
        {
            get {
                    for(int a=0; a<actors.Count; a++)
                    {
                        ActorHuman ah = actors[a] as ActorHuman;

                        if (ah && ah.ActorContaining != null)
                            return false;
                    }

                    return true;
                }
        }

        public bool CheckIfActorsInHolder(Actor target)
        {
            for(int a=0; a<actors.Count; a++)
            {
                ActorHuman ah = actors[a] as ActorHuman;

                if (ah && !target.Holder.IsActorInside(ah))
                    return false;
            }

            return true;
        }
        #endregion













        #region Auto search methods
        protected bool FetchIdleActors(string job, int minCount, int maxCount, ref List<Actor> actors)
        {
            (PlayersManager.GetPlayerAgent(this.actors[0].Owner) as PlayerGameAgent).Actors.GetAllIdleActorsWithJob(job, ref actors);

            // Trims from the end down to maxCount.
            while (actors.Count > maxCount)
                actors.RemoveAt(actors.Count - 1);

            // On false the fetched actors stay in the list, so the caller must discard them.
            if (actors.Count < minCount)
                return false;

            return true;
        }

        public void FetchActors(ref List<Actor> buffor)
        {
            buffor.AddRange(actors);
        }

        public void FetchTargets(ref List<Actor> buffor)
        {
            buffor.AddRange(targets);
        }

        public void FetchSideTargets(ref List<Actor> buffor)
        {
            buffor.AddRange(sideTargets);
        }
        #endregion







        #region Debug Methods
        public string CurrentPartName
        {
            get {
                System.String name = _parts[_currentPart].GetType().Name;

                // Drops everything up to the first underscore, so "Part_ChildBehaviour" shows as
                // "ChildBehaviour".
                if (name.Contains("_"))
                    name = name.Substring(name.IndexOf("_") + 1);

                return string.Format("Part {0}: {1}", _currentPart, name);
            }
        }

        public virtual string GetAdditionalDebugInfo(Actor actor)
        {
            return "";
        }

		protected T GetPart<T>(int index) where T : AIBehaviour.Part
        {
            return _parts[index] as T;
        }

		public void OnDebugGUI()
        {
            _parts[_currentPart].OnDebugGUI();
        }
        #endregion

        #region Saving and loading

        public void GetDataOnGameSave(Dictionary<string, string> container)
        {
            // The behaviour and its current part write into one dictionary, so their key names
            // must differ. The part uses "childID".
            GetCustomSerializationData(container);
            _parts[CurrentPart].GetCustomSerializationData(container);
        }

        /// <summary>
        /// All parts from "0" to part "CurrentPart" were iterated by this moment. Iterate CurrentPart - save it as CurrentPart was iterated.
        /// </summary>
        public void SetDataOnGameLoad(Dictionary<string, string> container, int partToBeCurrent)
        {
            ApplyCustomSerializationData(container);
            // Only the part given as partToBeCurrent receives data, matching save, where only the
            // current part writes.
            _parts[partToBeCurrent].ApplyCustomSerializationData(container);
        }

        protected virtual void GetCustomSerializationData(Dictionary<string, string> container)
        {

        }

        protected virtual void ApplyCustomSerializationData(Dictionary<string, string> container)
        {

        }
        #endregion











        #region Parts
        protected abstract class Part
        {
            /// <summary>
            /// If true, the part will be considered completed just "after" its fire instead of at least one update.
            /// </summary>
            public bool AutoComplete { get; protected set; }

            /// <summary>
            /// If true, the part will be considered completed in the next frame after its update, and the previous one will be started in addition
            /// </summary>
            public bool Backtrack { get; protected set; }

            public int Index { get; private set; }
            protected AIBehaviour _behaviour;

            private List<PoolableObject> debugLineRenderers = new List<PoolableObject>();

            public void Initialize(AIBehaviour behaviour, int id)
            {
                _behaviour = behaviour;
                Index = id;
            }

            public virtual void Fire()
            {
                // Derived parts must set these after calling base.Fire, or they are lost.
                AutoComplete = false;
                Backtrack = false;
            }

            /// <summary>
            /// Laundry. Called on part completiton (both at next part or dispose of the behaviour). Use Dispose method for very rear cases.
            /// </summary>
            public virtual void OnEnd()
            {
                ClearDebugLineRenderers();
            }

            /// <summary>
            /// Method called only if the behaviour has been forced to dispose before completiton. Use mainly for clearing lists
            /// </summary>
            public virtual void Dispose()
            {
                ClearDebugLineRenderers();
            }

            public abstract void Update();

            public abstract void RareUpdate();

            public abstract bool IsFinished();

            #region Part methods













            #region Actors positioning
            protected bool ActorsBackToBehaviour
            {
                get {
                        for (int a = 0; a < _behaviour.actors.Count; a++)
                        {
                            if (_behaviour.actors[a].CurrentBehaviour != _behaviour)
                                return false;
                        }

                        return true;
                    }
            }
            #endregion





            #region Debug methods
            /// <summary>
            /// Draw a line with pooled line renderers NOTE: might not work when called by OnDebugGui due to feedback loop
            /// </summary>
            protected void DebugDrawLine(Color color, Vector3 from, Vector3 to, int index = 0)
            {
                // Line renderers are pooled up to the requested index. The color is applied only
                // when one is taken from the pool, so later calls cannot recolor it.
                while(debugLineRenderers.Count <= index)
                {
                    PoolableObject pooledObject = ObjectPool.GetFromPool("DEBUG_DrawLine");
                    LineRenderer lineRenderer = pooledObject.GetComponent<LineRenderer>();
                    lineRenderer.startColor = color;
                    lineRenderer.endColor = color;
                    debugLineRenderers.Add(pooledObject);
                }

                LineRenderer debugLineRenderer = debugLineRenderers[index].GetComponent<LineRenderer>();
                debugLineRenderer.SetPosition(0, from);
                debugLineRenderer.SetPosition(1, to);
            }

            private void ClearDebugLineRenderers()
            {
                if (debugLineRenderers.Count == 0)
                    return;

                foreach (var pooledObject in debugLineRenderers)
                    ObjectPool.ReturnToPool(pooledObject);

                debugLineRenderers.Clear();
            }


            public virtual void OnDebugGUI()
            {

            }
            #endregion
            #endregion

            #region Save&Load
            public virtual void GetCustomSerializationData(Dictionary<string, string> container)
            {

            }

            public virtual void ApplyCustomSerializationData(Dictionary<string, string> container)
            {

            }
            #endregion
        }

        protected abstract class Part<T> : Part where T : AIBehaviour
        {
            public T Behaviour { get { return _behaviour as T; } }
        }

        protected class Part_ChildBehaviour : Part <AIBehaviour>
        {
            private AIBehaviour childBehaviour = null;
            private BehaviourType type;
            private bool tryAgain;

            public Part_ChildBehaviour(BehaviourType type)
            {
                this.type = type;

            }

            public override void Fire()
            {
                base.Fire();

                // During loading no child is started. ApplyCustomSerializationData relinks the
                // saved child or arms the retry.
                if (!GameSave.LoadPending)
                {
                    tryAgain = true;
                    TryStartChildBehaviour();
                }
            }

            public override bool IsFinished()
            {
                // Done once a child exists and all of its actors are back under this behaviour. A
                // child with no actors counts as done at once.
                if (childBehaviour == null)
                    return false;

                for (int a = 0; a < childBehaviour.actors.Count; a++)
                {
                    if (childBehaviour.actors[a].CurrentBehaviour != _behaviour)
                        return false;
                }

                return true;
            }

            public override void Update()
            {
                
            }

            public override void RareUpdate()
            {
                if (tryAgain)
                    TryStartChildBehaviour();
            }

            public override void Dispose()
            {
                base.Dispose();
                childBehaviour = null;
            }

            private void TryStartChildBehaviour()
            {
                PlayerGameAgent player = PlayersManager.GetPlayerAgent(Behaviour.actors[0].Owner) as PlayerGameAgent;
                List<Actor> actors = ObjectPool.GetFromGenericPool<List<Actor>>();
                List<Actor> targets = ObjectPool.GetFromGenericPool<List<Actor>>();
                List<Actor> sideTargets = ObjectPool.GetFromGenericPool<List<Actor>>();
                List<object> parameters = ObjectPool.GetFromGenericPool<List<object>>();
                List<BehaviourParam> structParams = ObjectPool.GetFromGenericPool<List<BehaviourParam>>();

                bool success = true;

                // The getters stop at the first that returns false, and later ones are not called.
                if (!Behaviour.GetActorForChildPart(Index, ref actors))
                    success = false;

                if (success && !Behaviour.GetTargetForChildPart(Index, ref targets))
                    success = false;

                if (success && !Behaviour.GetSideActorForChildPart(Index, ref sideTargets))
                    success = false;

                if (success && !Behaviour.GetParametersForChildPart(Index, ref parameters))
                    success = false;

                if (success && !Behaviour.GetStructParametersForChildPart(Index, ref structParams))
                    success = false;

                if (success)
                {
                    // The lists go back to the pool right after this call, so the child must not
                    // keep references to them.
                    childBehaviour = player.Orders.CreateBehaviour(type, actors, targets, sideTargets, parameters, structParams);
                    Behaviour.OnChildBehaviourCreated(Index, childBehaviour);
                    // Cleared only on success. A failed start is retried on each RareUpdate,
                    // roughly once a second.
                    tryAgain = false;
                }

                ObjectPool.ReturnToGenericPool(actors);
                ObjectPool.ReturnToGenericPool(targets);
                ObjectPool.ReturnToGenericPool(sideTargets);
                ObjectPool.ReturnToGenericPool(parameters);
                ObjectPool.ReturnToGenericPool(structParams);
            }

            public override void ApplyCustomSerializationData(Dictionary<string, string> container)
            {
                base.ApplyCustomSerializationData(container);

                PlayerGameAgent player = PlayersManager.GetPlayerAgent(Behaviour.actors[0].Owner) as PlayerGameAgent;

                string sChildID;

                // No key means no child was saved, so it is started later by RareUpdate. An
                // unparsable value leaves neither a child nor a retry.
                if (!container.TryGetValue("childID", out sChildID))
                {
                    tryAgain = true;
                    return;
                }

                int childID;

                if (!int.TryParse(sChildID, out childID))
                    return;

                childBehaviour = player.Orders.FindBehaviourByID(childID);
            }

            public override void GetCustomSerializationData(Dictionary<string, string> container)
            {
                base.GetCustomSerializationData(container);

                if (childBehaviour != null)
                    container["childID"] = childBehaviour.Index.ToString();
            }
        }
        #endregion

        #region Comparers

        public static BehaviourComparerByActorsCount ComparerActorsCount = new BehaviourComparerByActorsCount();
        public static BehaviourComparerByTargetsCount ComparerTargetsCount = new BehaviourComparerByTargetsCount();

        public class BehaviourComparerByActorsCount : IComparer<AIBehaviour>
        {
            public int Compare(AIBehaviour x, AIBehaviour y)
            {
                int a = x.ActorsCount;
                int b = y.ActorsCount;

                // Orders behaviours by ascending actor count. The targets comparer below does the
                // same by target count.
                if (a > b)
                    return 1;

                if (a < b)
                    return -1;

                return 0;
            }
        }

        public class BehaviourComparerByTargetsCount : IComparer<AIBehaviour>
        {
            public int Compare(AIBehaviour x, AIBehaviour y)
            {
                int a = x.TargetsCount;
                int b = y.TargetsCount;

                if (a > b)
                    return 1;

                if (a < b)
                    return -1;

                return 0;
            }
        }
        #endregion

        #region Struct params
        [System.Serializable]
        public struct BehaviourParam
        {
            [SerializeField] private int i;
            [SerializeField] private float f;
            [SerializeField] private Vector3Int vi;
            [SerializeField] private Vector4 v;

            /// <summary>
            /// True only after one of the constructors runs. default(BehaviourParam) reads false.
            /// The auto-property's backing field has no SerializeField, so Unity does not store it.
            /// </summary>
            public bool IsValid { get; private set; }
            /// <summary>
            /// Only 1 reads as true, so an Int of 2 reads false as a Bool.
            /// </summary>
            public bool Bool { get { return i == 1; } set { i = value ? 1 : 0; } }
            public int Int { get { return i; } set { i = value; } }
            public float Float { get { return f; } set { f = value; } }
            /// <summary>
            /// Vector2Int and Vector3Int share vi, and Vector2, Vector3 and Vector4 share v.
            /// Setting Vector2 to (1, 2) zeroes z and w, so Vector3 then reads (1, 2, 0).
            /// </summary>
            public Vector2Int Vector2Int { get { return new Vector2Int(vi.x, vi.y); } set { vi = new Vector3Int(value.x, value.y, 0); } }
            public Vector3Int Vector3Int { get { return vi; } set { vi = value; } }
            public Vector2 Vector2 { get { return new Vector2(v.x, v.y); } set { v = new Vector4(value.x, value.y, 0, 0); } }
            public Vector3 Vector3 { get { return new Vector3(v.x, v.y, v.z); } set { v = new Vector4(value.x, value.y, value.z, 0); } }
            public Vector4 Vector4 { get { return v; } set { v = value; } }

            /// <summary>
            /// Each constructor zeroes every field it does not set.
            /// </summary>
            public BehaviourParam(bool value)
            {
                IsValid = true;
                i = value ? 1 : 0;
                f = 0f;
                vi = new Vector3Int();
                v = new Vector4();
            }

            public BehaviourParam(int value)
            {
                IsValid = true;
                i = value;
                f = 0f;
                vi = new Vector3Int();
                v = new Vector4();
            }

            public BehaviourParam(float value)
            {
                IsValid = true;
                i = 0;
                f = value;
                vi = new Vector3Int();
                v = new Vector4();
            }

            public BehaviourParam(Vector2Int value)
            {
                IsValid = true;
                i = 0;
                f = 0;
                vi = new Vector3Int(value.x, value.y, 0);
                v = new Vector4();
            }

            public BehaviourParam(Vector3Int value)
            {
                IsValid = true;
                i = 0;
                f = 0;
                vi = value;
                v = new Vector4();
            }

            public BehaviourParam(Vector2 value)
            {
                IsValid = true;
                i = 0;
                f = 0;
                vi = new Vector3Int();
                v = value;
            }

            public BehaviourParam(Vector3 value)
            {
                IsValid = true;
                i = 0;
                f = 0;
                vi = new Vector3Int();
                v = value;
            }

            public BehaviourParam(Vector4 value)
            {
                IsValid = true;
                i = 0;
                f = 0;
                vi = new Vector3Int();
                v = value;
            }

            public static implicit operator BehaviourParam(int value)
            {
                return new BehaviourParam(value);
            }

            public static implicit operator BehaviourParam(bool value)
            {
                return new BehaviourParam(value);
            }

            public static implicit operator BehaviourParam(float value)
            {
                return new BehaviourParam(value);
            }

            public static implicit operator BehaviourParam(Vector2 value)
            {
                return new BehaviourParam(value);
            }
            public static implicit operator BehaviourParam(Vector3 value)
            {
                return new BehaviourParam(value);
            }
            public static implicit operator BehaviourParam(Vector4 value)
            {
                return new BehaviourParam(value);
            }
            public static implicit operator BehaviourParam(Vector2Int value)
            {
                return new BehaviourParam(value);
            }
            public static implicit operator BehaviourParam(Vector3Int value)
            {
                return new BehaviourParam(value);
            }
        }
        #endregion
    }
}
