/*
 * Coordinates an attack wave that never finishes on its own. On fire, and then on every rare
 * update, it looks at each actor whose current behaviour is still this wave. It finds the nearest
 * enemy POI building with a soldier inside and orders that actor into an AttackTarget behaviour
 * against a random occupant. Actors whose current behaviour is no longer this wave are skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class AIBehaviourAttackWave : AIBehaviour
    {
        private List<ActorHolder> _targetPOIs = new List<ActorHolder>();

        public override BehaviourType Type
        {
            get { return BehaviourType.AttackPlayer; }
        }

        protected override MainActorType MainActorImportanceType { get => MainActorType.AnyImportant; }

        private PlayerGameAgent Enemy
        {
            // The enemy is the side opposite the owner of the first actor, so the wave works for
            // either player.
            get { return Base.PlayersManager.GetPlayerAgent(actors[0].Owner == GameConsts.PLAYER_MAIN_ID ? GameConsts.PLAYER_REBEL_ID : GameConsts.PLAYER_MAIN_ID) as PlayerGameAgent; }
        }

        public AIBehaviourAttackWave()
        {
            AddPart(new Part_Attack());
        }

        protected override void OnDispose()
        {

        }

        protected override bool OnFire()
        {
            return true;
        }

        private void RefreshPOIsList()
        {
            // Pooled list, returned to the pool once _targetPOIs holds the filtered holders.
            var pois = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

            _targetPOIs.Clear();
            Enemy.Actors.GetAllBuildings(ref pois, "poi");
            for (int i = 0; i < pois.Count; i++)
            {
                // Only POIs with at least one soldier inside become targets.
                if (pois[i].Holder.CountActorsInside("soldier") > 0)
                {
                    _targetPOIs.Add(pois[i].Holder);
                }
            }

            Base.ObjectPool.ReturnToGenericPool(pois);
        }

        private void AssignTargets()
        {
            bool refreshedPOIs = false;

            var playerGameAgent = Base.PlayersManager.GetPlayerAgent(actors[0].Owner) as PlayerGameAgent;

            for (int i = 0; i < actors.Count; i++)
            {
                ActorHuman actorHuman = actors[i] as ActorHuman;

                if (actorHuman.CurrentBehaviour != this)
                {
                    continue;
                }

                // The POI list is refreshed at most once per call, and only if some actor is still
                // on this wave.
                if (refreshedPOIs == false)
                {
                    refreshedPOIs = true;
                    RefreshPOIsList();
                }

                if (_targetPOIs.Count == 0)
                {
                    // With no targets, the method returns for all remaining actors, and they are
                    // retried on the next rare update.
                    return;
                }

                Vector3 soldierPosition = actorHuman.transform.position;

                // Linear scan by flat squared distance. On a tie, the earlier POI in the list
                // wins.
                ActorHolder closestPOI = _targetPOIs[0];
                float bestSqrMagnitude = closestPOI.transform.position.FlatSqrDistanceTo(soldierPosition);

                for (int j = 1; j < _targetPOIs.Count; j++)
                {
                    float newSqrMagnitude = _targetPOIs[j].transform.position.FlatSqrDistanceTo(soldierPosition);

                    if (newSqrMagnitude < bestSqrMagnitude)
                    {
                        bestSqrMagnitude = newSqrMagnitude;
                        closestPOI = _targetPOIs[j];
                    }
                }

                ActorHuman randomTarget = closestPOI.GetRandomActorInside();
                playerGameAgent.Orders.CreateBehaviour(BehaviourType.AttackTarget, actorHuman, null, randomTarget, null, new BehaviourParam());
            }
        }

        private class Part_Attack : Part<AIBehaviourAttackWave>
        {
            public override void Fire()
            {
                base.Fire();

                Behaviour.RefreshPOIsList();
                Behaviour.AssignTargets();
            }

            public override bool IsFinished()
            {
                // Never finishes, so the wave keeps reassigning targets through RareUpdate until
                // it is replaced.
                return false;
            }

            public override void RareUpdate()
            {
                Behaviour.AssignTargets();
            }

            public override void Update()
            {

            }
        }
    }
}
