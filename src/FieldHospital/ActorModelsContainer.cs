/*
 * Maps actors to pooled replacement models. A soldier's race and wounded limb select a model pool
 * plus optional material overrides, a cadaver gets the single dead model, and an actor's original
 * pool name selects a base model pool. Every lookup goes through the singleton asset instance and
 * takes the object from ObjectPool by pool name. Rows are searched in array order, so the first
 * matching row wins, and null comes back when no row matches.
 */
using Base;
using System;
using UnityEngine;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "ActorModelsContainer", menuName = "Singleton/ActorModelsContainer")]
    public class ActorModelsContainer : ScriptableSingleton<ActorModelsContainer>
    {
        [SerializeField] private ModelDataHolder[] modelData;
        [SerializeField] private BaseModelHolder[] baseModelData;
        [SerializeField] private string deadModelData;

        [Serializable]
        private struct BaseModelHolder
        {
            public string actorOriginalPool;
            public string modelPool;
        }

        [Serializable]
        private struct ModelDataHolder
        {
            public ActorHuman.Limb woundedLimb;
            public ActorHuman.Race race;
            public string pool;
            public Material[] materialOverrides;
        }

        /// <summary>
        /// Takes the first modelData row matching both race and limb, pulls an object from its
        /// pool, then overrides materials slot by slot on the first Renderer among its children.
        /// Only slots present in both arrays with a non-null override change; e.g. 3 renderer
        /// materials and overrides [null, M] replace only slot 1.
        /// </summary>
        public static PoolableObject FindReplacementModel(ActorHuman.Race race, ActorHuman.Limb limb)
        {
            int founded = Instance.FindMatchingData(race, limb);
            if (founded < 0) return null;
            var data = Instance.modelData[founded];
            PoolableObject p = ObjectPool.GetFromPool(data.pool);

            Renderer r = p.GetComponentInChildren<Renderer>();
            if (r)
            {
                var materials = r.materials;
                for (int i = 0; i < materials.Length && i < data.materialOverrides.Length; i++)
                {
                    if(data.materialOverrides[i] != null)
                    {
                        materials[i] = data.materialOverrides[i];
                    }
                }
                // The edited array is assigned back because changing elements of the array read
                // from materials does not by itself update the renderer.
                r.materials = materials;
            }

            return p;
        }

        /// <summary>
        /// Compares the actor's current pool name with each actorOriginalPool entry and returns a
        /// new object from the first match's modelPool.
        /// </summary>
        public static PoolableObject FindBaseModel(ActorHuman actor)
        {
            string originalName = actor.Poolable.PoolName;
            foreach(var b in Instance.baseModelData)
            {
                if(b.actorOriginalPool == originalName)
                {
                    return ObjectPool.GetFromPool(b.modelPool);
                }
            }
            return null;
        }

        /// <summary>
        /// The cadaver check comes first, so a dead soldier always gets the dead model. A soldier
        /// gets a wound model only if no model has been replaced yet or its to_be_disabled param is
        /// positive; every other case returns null.
        /// </summary>
        public static PoolableObject FindReplacementModel(ActorHuman human)
        {
            // Check deathState
            if (human.HasState("cadaver"))
            {
                return FindReplacementDeadModel();   
            }

            if (human.IsJob("soldier"))
            {
                if (!human.HasReplacedModel || human.GetParam("to_be_disabled") > 0)
                {
                    return FindReplacementModel(human.ActorRace, human.GetWoundedLimb(true));
                }
            }

            return null;
        }

        public static PoolableObject FindReplacementDeadModel()
        {
            return ObjectPool.GetFromPool(Instance.deadModelData);
        }

        /// <summary>
        /// Linear search that returns the row index, or -1 when no row has this race and limb pair.
        /// </summary>
        private int FindMatchingData(ActorHuman.Race race, ActorHuman.Limb limb)
        {
            for(int i = 0; i < modelData.Length; i++)
            {
                if(modelData[i].race == race && modelData[i].woundedLimb == limb)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
