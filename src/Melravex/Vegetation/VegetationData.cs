/*
 * Stores baked vegetation placements per prefab as serialized local-to-world matrices. Each
 * VegetationDataType gathers matrices in a runtime list through AddToGenerationList, which rejects
 * exact repeats of a position or a matrix. BakeList then copies the list into the serialized
 * Instances array and clears the working state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melravex.Vegetation
{
    [CreateAssetMenu(fileName = "VegetationData", menuName = "Vegetation/Vegetation data", order = 1000)]
    [PreferBinarySerialization]
    public class VegetationData : ScriptableObject
    {
        [System.Serializable]
        public class VegetationDataType
        {
            public GameObject Prefab;
            public int InstancesCount;
            public string VegetationStudioProId;
            public VegetationDataInstance[] Instances;
            
            /// <summary>
            /// Not serialized, so it is null on a loaded asset; only the constructor creates it,
            /// and BakeList sets it to null again.
            /// </summary>
            [System.NonSerialized]
            public List<VegetationDataInstance> InstancesList;
            
            /// <summary>
            /// Working sets for the duplicate checks; they compare exact values, so two positions
            /// that differ by any amount both pass.
            /// </summary>
            HashSet<Matrix4x4> matrixHash = new HashSet<Matrix4x4>();
            HashSet<Vector3> posHash = new HashSet<Vector3>();

            public float BoundsSize = 1f;

            public VegetationDataType(GameObject FromPrefab, string oldId)
            {
                VegetationStudioProId = oldId;
                Prefab = FromPrefab;
                InstancesCount = 0;
                Instances = new VegetationDataInstance[0];
                InstancesList = new List<VegetationDataInstance>();
                BoundsSize = 1f;
            }



            /// <summary>
            /// Skips the instance with a warning when either its matrix or its position was already
            /// added since the last bake.
            /// </summary>
            public void AddToGenerationList(Vector3 pos, Matrix4x4 matrix)
            {
                if (matrixHash.Contains(matrix))
                {
                    Debug.LogWarning("Duplicate detected");
                    return;
                }
                if (posHash.Contains(pos))
                {
                    Debug.LogWarning("Duplicate detected");
                    return;
                }

                posHash.Add(pos);
                matrixHash.Add(matrix);
                InstancesList.Add(new VegetationDataInstance(matrix, BoundsSize));
            }
            /// <summary>
            /// Run once after all adds. Afterwards InstancesList is null, so further
            /// AddToGenerationList calls need a new VegetationDataType.
            /// </summary>
            public void BakeList()
            {
                InstancesCount = InstancesList.Count;
                Instances = new VegetationDataInstance[InstancesCount];
                InstancesList.CopyTo(Instances);
                InstancesList = null;
                posHash.Clear();
                matrixHash.Clear();
            }
        }
        public VegetationDataType[] DataTypes;

        [System.Serializable]
        public struct VegetationDataInstance
        {
            public Matrix4x4 LocalToWorldMatrix;
            public VegetationDataInstance(Matrix4x4 matrix, float size)
            {
                LocalToWorldMatrix = matrix;
            }
        }
    }
}
