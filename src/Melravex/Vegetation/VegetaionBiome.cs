/*
 * Asset listing the vegetation of a biome, each entry with a density that the Inspector limits to
 * 0.01 through 100.
 */
using UnityEngine;

namespace Melravex.Vegetation
{
    [CreateAssetMenu(fileName = "Layer", menuName = "Vegetation/Instance biome", order = 1000)]
    public class VegetaionBiome : ScriptableObject
    {
        [System.Serializable]
        public struct FoliageInstance
        {
            public VegetationInstance Vegetation;
            [Range(0.01f, 100f)]
            public float Density;
        }

        public FoliageInstance[] FoliageInstances;
    }
}
