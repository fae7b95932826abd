/*
 * Owns the list of live AI behaviours for one player. Each CreateBehaviour overload takes an
 * instance from AIBehaviourFactory, attaches workers, targets, side targets and parameters, then
 * calls Fire, and only a behaviour whose Fire succeeds joins the list. Tick first removes every
 * behaviour flagged ShouldDispose and returns it to the factory, then updates the rest, and does
 * nothing while a save load is pending. CreateBehaviourOnLoad rebuilds a behaviour from saved
 * lists and adds it without firing.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class PlayerOrdersManager
    {
        #region Construction

        PlayerGameAgent player;
        /// <summary>
        /// Only behaviours that fired successfully, or were restored on load, are held here.
        /// </summary>
        List<AIBehaviour> currentBehaviours;

        public PlayerOrdersManager(PlayerGameAgent player)
        {
            this.player = player;
            currentBehaviours = new List<AIBehaviour>(100);
        }

        #endregion

        #region Dispose
        public void Dispose()
        {
            // Calls Dispose on each behaviour, walking backwards; the list itself is not cleared
            // here.
            for (int i = currentBehaviours.Count - 1; i >= 0; i--)
            {
                currentBehaviours[i].Dispose();
            }
        }
        #endregion

        #region Management of behaviour objects

        public void Tick()
        {
            // Both cleanup and updates are skipped while a load is pending, so the list is left
            // untouched until the load ends.
            if (Base.GameSave.LoadPending)
            {
                return;
            }

            // Walks backwards because TryDisposeBehaviour removes from the list; a forward loop
            // would skip the entry after each removed one.
            for (int i = currentBehaviours.Count - 1; i >= 0; i--)
            {
                TryDisposeBehaviour(currentBehaviours[i]);
            }

            for (int i = 0; i < currentBehaviours.Count; i++)
            {
                // A behaviour can become ShouldDispose during another's Update in this same pass;
                // it is skipped now and removed on the next Tick.
                if (!currentBehaviours[i].ShouldDispose)
                {
                    currentBehaviours[i].Update();
                }
            }
        }

        void TryDisposeBehaviour(AIBehaviour behaviour)
        {
            if (!behaviour.ShouldDispose)
            {
                return;
            }

            // Dispose comes first, then removal from the live list, and only then is the object
            // handed back to the factory, so a pooled instance is never still in the list.
            behaviour.DisposeIfNeeded();

            currentBehaviours.Remove(behaviour);

            AIBehaviourFactory.ReturnBehaviour(behaviour);
        }

        /// <summary>
        /// Linear search on each behaviour's Index that returns the first match, or null when none
        /// matches.
        /// </summary>
        public AIBehaviour FindBehaviourByID(int index)
        {
            for (int i = 0; i < currentBehaviours.Count; i++)
            {
                if (currentBehaviours[i].Index == index)
                {
                    return currentBehaviours[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Exposes the live list itself, not a copy, so a caller that enumerates it during Tick or
        /// creation sees those changes.
        /// </summary>
        public IEnumerable<AIBehaviour> AllBehaviours => currentBehaviours;

        #endregion

        #region Creation of behaviour objects

        /// <summary>
        /// Creates behaviour which involves a single worker targeting an interactable actor or an empty spot
        /// </summary>
        public AIBehaviour CreateBehaviour(BehaviourType behaviourType,
                                            Actor worker,
                                            Actor target = null,
                                            Actor sideTarget = null,
                                            object param = null,
                                            AIBehaviour.BehaviourParam structParam = default(AIBehaviour.BehaviourParam),
                                            int startPart = 0)
        {
            AIBehaviour behaviour = AIBehaviourFactory.GetBehaviour(behaviourType);

            // This overload takes a single worker, and that worker's Owner is what Fire receives
            // below.
            behaviour.AddActor(worker);

            if (target != null)
            {
                behaviour.AddTarget(target);
            }
            if (sideTarget != null)
            {
                behaviour.AddSideTarget(sideTarget);
            }
            if (param != null)
            {
                behaviour.AddParameter(param);
            }
            // A default BehaviourParam is passed over by the IsValid check, so leaving it out
            // attaches no struct parameter.
            if (structParam.IsValid)
            {
                behaviour.AddStructParam(structParam);
            }

            // If Fire fails the method returns null and the behaviour is never added to
            // currentBehaviours.
            if (!behaviour.Fire(worker.Owner, startPart))
            {
                return null;
            }
            currentBehaviours.Add(behaviour);

            return behaviour;
        }

        /// <summary>
        /// Creates behaviour which involves one or more workers targeting a single building
        /// </summary>
        public AIBehaviour CreateBehaviour(BehaviourType behaviourType,
                                            List<Actor> workers,
                                            Actor target,
                                            Actor sideTarget,
                                            object param = null,
                                            AIBehaviour.BehaviourParam structParam = default(AIBehaviour.BehaviourParam),
                                            int startPart = 0)
        {
            AIBehaviour behaviour = AIBehaviourFactory.GetBehaviour(behaviourType);

            // Targets here are a single actor each, while workers can be many.
            behaviour.AddActors(workers);

            if (target != null)
            {
                behaviour.AddTarget(target);
            }

            if (sideTarget != null)
            {
                behaviour.AddSideTarget(sideTarget);
            }

            if (param != null)
            {
                behaviour.AddParameter(param);
            }

            if (structParam.IsValid)
            {
                behaviour.AddStructParam(structParam);
            }

            // The owner comes from workers[0], so the list must hold at least one worker or
            // indexing throws.
            if (!behaviour.Fire(workers[0].Owner, startPart))
            {
                return null;
            }
            currentBehaviours.Add(behaviour);

            return behaviour;
        }

        /// <summary>
        /// Creates behaviour which involves several workers targeting several buildings.
        /// </summary>
        public AIBehaviour CreateBehaviour(BehaviourType behaviourType,
                                                    List<Actor> workers,
                                                    List<Actor> targets,
                                                    List<Actor> sideTargets,
                                                    List<object> param = null,
                                                    List<AIBehaviour.BehaviourParam> structParams = null,
                                                    int startPart = 0)
        {
            AIBehaviour behaviour = AIBehaviourFactory.GetBehaviour(behaviourType);

            // Unlike the other overloads, every list is passed on without a null check here.
            behaviour.AddActors(workers);
            behaviour.AddTargets(targets);
            behaviour.AddSideTargets(sideTargets);
            behaviour.AddParameters(param);

            behaviour.AddStructParams(structParams);

            // As in the other overloads, the first worker's owner is used, so workers must not be
            // empty.
            if (!behaviour.Fire(workers[0].Owner, startPart))
            {
                return null;
            }

            currentBehaviours.Add(behaviour);

            return behaviour;
        }

        public AIBehaviour CreateBehaviourOnLoad(BehaviourType behaviourType,
                                                    List<Actor> actors,
                                                    List<Actor> targets,
                                                    List<Actor> sideTargets,
                                                    List<AIBehaviour.BehaviourParam> behaviourParams)
        {
            AIBehaviour behaviour = AIBehaviourFactory.GetBehaviour(behaviourType);

            // All saved lists are attached at once and Fire is not called, so the restored
            // behaviour is added directly.
            behaviour.AddListsOnGameLoad(actors, targets, sideTargets, behaviourParams);

            currentBehaviours.Add(behaviour);

            return behaviour;
        }
        #endregion
    }
}
