/*
 * Describes one vegetation prefab for rendering and collision: its LOD meshes and materials, an
 * optional capsule collider, navmesh bake scales and an optional NavMesh obstacle.
 * GetCollisionPrefab builds a GameObject carrying these physics components. GetCollisionMatrix
 * gives the local transform used with it when the collider is baked into the navmesh. Both read
 * the same NavMeshScale values, so on the collider their factors cancel. OnValidate keeps both
 * scales at or above 0.001.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AI;

namespace Melravex.Vegetation
{
    [ExecuteInEditMode]
    public class VegetationInstance : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance shares it; each string key maps to a prefab paired with a set
        /// of matrices.
        /// </summary>
        public static Dictionary<string, VegetationType> VegetationTypes = new Dictionary<string, VegetationType>();

        [System.Serializable]
        public class LodLevel
        {
            public float Distance;
            public Mesh Mesh;
            public ShadowCastingMode ShadowCasting = ShadowCastingMode.On;
            public LightProbeUsage LightProbes = LightProbeUsage.BlendProbes;
            public int Layer = 0;
            public bool DisableCrossfade;
            public Material[] Materials;
        }

        public Vector3 CenterPoint = new Vector3(0, 0.1f, 0);
        public int MaxAllocations = 1;

        public bool Crossfade;
        [Range(0, 1)]
        [Tooltip("How much render distances are affected by user settings")]
        public float DistanceSettingsMultiplier;
        public LodLevel[] LodLevels;
        public bool hasCollider;
        public Vector3 ColliderCenter = Vector3.zero;
        public float ColliderRadius = 0.5f;
        public float ColliderHeight = 1f;
        /// <summary>
        /// Keep the order X, Y, Z: GetCollisionPrefab casts the value to CapsuleCollider.direction,
        /// where 0, 1 and 2 mean those axes.
        /// </summary>
        public enum ColliderDirections
        {
            X,
            Y,
            Z
        };
        public ColliderDirections ColliderDirection = ColliderDirections.Y;
        public float NavMeshScale = 1f;
        public float NavMeshScaleHeight = 1f;
        public PhysicMaterial ColliderMaterial;
        [SerializeField]
        [Layer]
        public int ColliderLayer;
        public bool bakeNavMesh;
        public bool hasNavMeshObstacle;
        public UnityEngine.AI.NavMeshObstacleShape ObstacleShape;
        public Vector3 ObstacleCenter;
        public Vector3 ObstacleSize = Vector3.one;
        public float ObstacleRadius = 0.5f;
        public float ObstacleHeight = 1f;
        public bool ObstacleCarve;

        /// <summary>
        /// Floor for both navmesh scales, which GetCollisionPrefab divides by.
        /// </summary>
        const float MinNavMeshScale = 0.001f;

        void OnValidate()
        {
            // Clamps Inspector edits up to the floor so the divisions stay finite.
            if (NavMeshScale < MinNavMeshScale) NavMeshScale = MinNavMeshScale;
            if (NavMeshScaleHeight < MinNavMeshScale) NavMeshScaleHeight = MinNavMeshScale;
        }

        /// <summary>
        /// Returns a new scene object named after this one; with no bake, no collider and no
        /// obstacle it is an empty GameObject.
        /// </summary>
        public GameObject GetCollisionPrefab()
        {
            GameObject collisionGO = null;
            if (bakeNavMesh)
            {
                // The capsule primitive already comes with a CapsuleCollider, MeshFilter and
                // MeshRenderer, so the collider is fetched below rather than added.
                collisionGO = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                collisionGO.name = gameObject.name + " (collider)";
            }
            else
            {
                collisionGO = new GameObject(gameObject.name + " (collider)");
            }
            if (hasCollider)
            {
                CapsuleCollider collision = null;
                if (bakeNavMesh)
                {
                    collision = collisionGO.GetComponent<CapsuleCollider>();

                    MeshRenderer renderer = collisionGO.GetComponent<MeshRenderer>();
                    // The renderer keeps its capsule mesh but gets no materials, no probes and no
                    // motion vectors.
                    renderer.sharedMaterials = new Material[0];
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

                    // Clamps this component's own fields too, so calling this can change its
                    // serialized values.
                    if (NavMeshScale <= MinNavMeshScale) NavMeshScale = MinNavMeshScale;
                    if (NavMeshScaleHeight <= MinNavMeshScale) NavMeshScaleHeight = MinNavMeshScale;
                    // Inverse sizes cancel the scale factors in GetCollisionMatrix. With
                    // ColliderRadius 0.5 and NavMeshScale 2, the matrix scales x by 1.0 and the
                    // radius 0.5 stays 0.5 in world space. The world height likewise ends up as
                    // max(ColliderHeight, 2*ColliderRadius).
                    collision.radius = 1f / NavMeshScale;
                    collision.height = 1f / NavMeshScaleHeight;
                }
                else
                {
                    // Without baking, the collider takes its sizes and center directly in local
                    // space.
                    collision = collisionGO.AddComponent<CapsuleCollider>();
                    collision.radius = ColliderRadius;
                    collision.height = ColliderHeight;
                    collision.center = ColliderCenter;
                }
                collision.direction = (int)ColliderDirection;
                collision.sharedMaterial = ColliderMaterial;
                collisionGO.layer = ColliderLayer;
            }
            if (hasNavMeshObstacle)
            {
                // The obstacle is added to the same object regardless of the collider settings.
                NavMeshObstacle obstacle = collisionGO.AddComponent<NavMeshObstacle>();
                obstacle.shape = ObstacleShape;
                obstacle.center = ObstacleCenter;
                obstacle.size = ObstacleSize;
                obstacle.radius = ObstacleRadius;
                obstacle.height = ObstacleHeight;
                obstacle.carving = ObstacleCarve;
            }
            return collisionGO;
        }
        public Matrix4x4 GetCollisionMatrix()
        {
            // Only the baked-collider case gets a scale; every other case returns identity,
            // matching the branch in GetCollisionPrefab that sets collider sizes directly.
            if (hasCollider && bakeNavMesh)
            {
                Vector3 scale = Vector3.zero;
                // The capsule's own axis gets the larger of height and diameter times
                // NavMeshScaleHeight, and the two other axes get ColliderRadius times
                // NavMeshScale; e.g. Y with radius 0.5, height 1 and both scales 1 gives (0.5, 1,
                // 0.5).
                switch (ColliderDirection)
                {
                    case ColliderDirections.X:
                        scale = new Vector3(Mathf.Max(ColliderHeight, ColliderRadius * 2) * NavMeshScaleHeight, ColliderRadius * NavMeshScale, ColliderRadius * NavMeshScale);
                        break;
                    case ColliderDirections.Y:
                        scale = new Vector3(ColliderRadius * NavMeshScale, Mathf.Max(ColliderHeight, ColliderRadius * 2f) * NavMeshScaleHeight, ColliderRadius * NavMeshScale);
                        break;
                    case ColliderDirections.Z:
                        scale = new Vector3(ColliderRadius * NavMeshScale, ColliderRadius * NavMeshScale, Mathf.Max(ColliderHeight, ColliderRadius * 2f) * NavMeshScaleHeight);
                        break;
                }
                // ColliderCenter enters only through this translation in the baked case, since
                // that branch of GetCollisionPrefab leaves the collider center unset.
                return Matrix4x4.TRS(ColliderCenter, Quaternion.identity, scale);
            }
            return Matrix4x4.identity;
        }

        public class VegetationType
        {
            public VegetationInstance Prefab;
            public HashSet<Matrix4x4> Matrixes;
        }
    }
}
