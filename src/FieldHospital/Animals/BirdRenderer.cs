/*
 * Draws all registered birds with GPU instancing, grouped by Bird.id into BirdType entries whose
 * mesh and material come from the first bird registered under that id. Each BirdType keeps a Unity
 * CullingGroup with one bounding sphere per bird at its start point. The group tracks which birds
 * are visible and inside occludeDistance of the game camera. Each frame, Update rebuilds the
 * spheres when membership changed, recopies matrices and animation values when a bird moved or
 * visibility changed, then issues one DrawMeshInstanced call per type.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FieldHospital.Animals
{
    public class BirdRenderer : MonoSingleton<BirdRenderer>
    {
        class BirdType
        {
            public Mesh mesh;
            public Material material;

            private bool isDirty;
            private bool missingCamera;

            /// <summary>
            /// 1023 is the instance limit of one Graphics.DrawMeshInstanced call; birds beyond it
            /// in the list are neither culled nor drawn.
            /// </summary>
            private const int MAXCOUNTALLOCATION = 1023;
            private const int MAXINSTANCESALLOCATION = 1023;

            private int count;
            private CullingGroup grp;
            private MaterialPropertyBlock mpb;

            private bool instancesDirty;
            private int instancesCount;

            private List<Bird> instances = new List<Bird>(MAXCOUNTALLOCATION);
            private BoundingSphere[] spheres = new BoundingSphere[MAXCOUNTALLOCATION];
            private HashSet<Bird> drawInstances = new HashSet<Bird>();
            private Matrix4x4[] drawMatrixes = new Matrix4x4[MAXINSTANCESALLOCATION];
            private float[] drawAnimations = new float[MAXINSTANCESALLOCATION];

            private static readonly int SHADER_AnimationState = Shader.PropertyToID("_AnimationState");

            public BirdType(Bird source)
            {
                mesh = source.filter.sharedMesh;
                material = source.rend.sharedMaterial;

                grp = new CullingGroup();
                // With one bounding distance, band 0 means within occludeDistance of the reference
                // point, and only band 0 birds are drawn.
                grp.SetBoundingDistances(new float[] { source.occludeDistance });
                // If no game camera exists yet, Update finishes setting up the group once one
                // appears.
                Camera cam = RTSCamera.GameCamera;
                if (cam)
                {
                    grp.SetDistanceReferencePoint(cam.transform);
                    grp.targetCamera = cam;
                }
                else missingCamera = true;

                mpb = new MaterialPropertyBlock();



                AddInstance(source);
            }

            public void AddInstance(Bird instance)
            {
                instances.Add(instance);
                isDirty = true;
            }

            public void RemoveInstance(Bird instance)
            {
                instances.Remove(instance);
                isDirty = true;
            }

            public void UpdateInstance(Bird instance)
            {
                // Only raises a flag; Update reads each drawn bird's matrix and animation state.
                instancesDirty = true;
            }

            public void Dispose()
            {
                grp.Dispose();
                grp = null;
            }

            public void Destroy()
            {
                instances.Clear();
            }

            public void Update()
            {
                if (missingCamera)
                {
                    Camera cam = RTSCamera.GameCamera;
                    // Without a camera nothing is culled or drawn this frame.
                    if (cam == null) return;

                    grp.SetDistanceReferencePoint(cam.transform);
                    grp.targetCamera = cam;
                    missingCamera = false;
                }

                if (isDirty)
                {
                    count = 0;
                    foreach (Bird bird in instances)
                    {
                        // Spheres sit at startPoint rather than the current position, so culling
                        // follows the bird's resting spot even while it flies away.
                        spheres[count] = new BoundingSphere(bird.startPoint, bird.occludeRadius);
                        count++;
                        if (count >= MAXCOUNTALLOCATION)
                        {
                            count = MAXCOUNTALLOCATION;
                            break;
                        }
                    }
                    grp.SetBoundingSpheres(spheres);
                    grp.SetBoundingSphereCount(count);
                    drawInstances.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        // Sphere index i matches list index i, which lets UpdateGroupState map
                        // event indices back to birds.
                        if (grp.IsVisible(i) && grp.GetDistance(i) <= 0) drawInstances.Add(instances[i]);
                    }
                    instancesDirty = true;
                    grp.onStateChanged += UpdateGroupState;
                    isDirty = false;
                }

                if (instancesDirty)
                {
                    instancesCount = 0;
                    foreach (Bird bird in drawInstances)
                    {
                        drawMatrixes[instancesCount] = bird.localToWorld;
                        drawAnimations[instancesCount] = bird.animationState;
                        instancesCount++;
                        if (instancesCount >= MAXINSTANCESALLOCATION)
                        {
                            break;
                        }
                    }
                    // Animation values are stored in the same order as drawMatrixes, so each
                    // instance's value lines up with its matrix.
                    mpb.SetFloatArray(SHADER_AnimationState, drawAnimations);
                    instancesDirty = false;
                }

                Draw();
            }

            public void Draw()
            {
                if (instancesCount > 0)
                {
                    // Draws submesh 0, casting and receiving shadows, on layer 0 for every camera.
                    Graphics.DrawMeshInstanced(mesh, 0, material, drawMatrixes, instancesCount, mpb, ShadowCastingMode.On, true, 0, null);
                }
            }

            private void UpdateGroupState(CullingGroupEvent e)
            {
                // Called by the CullingGroup when a sphere changes visibility or distance band.
                // The refresh flag is set only when the draw set actually changed.
                if (e.isVisible && e.currentDistance <= 0)
                {
                    instancesDirty |= drawInstances.Add(instances[e.index]);
                    return;
                }
                instancesDirty |= drawInstances.Remove(instances[e.index]);
            }
        }

        static Dictionary<int, BirdType> birdsDictionary = new Dictionary<int, BirdType>();

        public static void AddBird(Bird bird)
        {
            // The first bird with a new id creates the type and supplies its mesh and material.
            if (!birdsDictionary.ContainsKey(bird.id))
            {
                birdsDictionary.Add(bird.id, new BirdType(bird));
            }
            else
            {
                birdsDictionary[bird.id].AddInstance(bird);
            }
        }

        public static void RemoveBird(Bird bird)
        {
            if (birdsDictionary.ContainsKey(bird.id))
            {
                birdsDictionary[bird.id].RemoveInstance(bird);
            }
        }

        public static void UpdateBird(Bird bird)
        {
            if (birdsDictionary.TryGetValue(bird.id, out BirdType type))
            {
                type.UpdateInstance(bird);
            }
        }

        private void Update()
        {
            foreach (BirdType bt in birdsDictionary.Values)
            {
                bt.Update();
            }
        }

        private void OnDisable()
        {
            foreach (BirdType bt in birdsDictionary.Values)
            {
                // Releases the native culling groups but keeps the dictionary entries.
                bt.Dispose();
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // The dictionary is static, so it is emptied here to keep types from outliving this
            // renderer.
            foreach (var kvp in birdsDictionary)
            {
                kvp.Value.Destroy();
            }
            birdsDictionary.Clear();
        }
    }
}
