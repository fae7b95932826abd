/*
 * Keeps a static registry of live spawners, added in Awake and removed in OnDestroy, and finds
 * them either by GameObject name or at random. Random picks can be limited to spawners flagged for
 * despawning fleeing enemies. The first spawner's Awake creates the shared list.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class ActorSpawner : MonoBehaviour
    {
        /// <summary>
        /// Marks this spawner as eligible when GetRandomSpawner is asked for a fleeing destination.
        /// </summary>
        [SerializeField] private bool enemyFleeDespawner;

        private static List<ActorSpawner> allSpawners;

        public void Awake()
        {
            if (allSpawners == null)
            {
                allSpawners = new();
            }
            allSpawners.Add(this);
        }

        void OnDestroy()
        {
            allSpawners.Remove(this);
        }

        public static ActorSpawner FindSpawner(string name)
        {
            for(int i = 0; i < allSpawners.Count; i++)
            {
                if(allSpawners[i].name == name)
                {
                    return allSpawners[i];
                }
            }
            return null;
        }

        public static ActorSpawner GetRandomSpawner(bool forFleeing = false)
        {
            if (allSpawners == null || allSpawners.Count == 0)
            { 
                UnityEngine.Debug.LogError("No spawners found on the map!");
                return null;
            }

            // Borrows a temporary list from the generic pool so each pick avoids a new allocation.
            var filteredSpawners = ObjectPool.GetFromGenericPool<List<ActorSpawner>>();
            foreach(var spawner in allSpawners) {
                if (!forFleeing || spawner.enemyFleeDespawner)
                {
                    filteredSpawners.Add(spawner);
                }
            }

            if (filteredSpawners.Count == 0) return null;
            // The candidate is read before the list goes back to the pool, because the pooled list
            // may be reused afterwards.
            var spawnerCandidate = filteredSpawners[UnityEngine.Random.Range(0, filteredSpawners.Count)];
            ObjectPool.ReturnToGenericPool(filteredSpawners);

            return spawnerCandidate;
        }

        /// <summary>
        /// A null or empty name picks any spawner at random, and otherwise the name must match
        /// exactly, giving null when none does.
        /// </summary>
        public static ActorSpawner FindNamedOrRandom(string name = "")=> string.IsNullOrEmpty(name) ? GetRandomSpawner() : FindSpawner(name);
    }
}
