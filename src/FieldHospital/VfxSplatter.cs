/*
 * Plays named splatter effects at world points through static Play methods. Each name is looked up
 * in a static table that Awake fills from this component's particle and decal splatter lists. A
 * particle splatter emits one particle at the point, while a decal splatter reuses a fixed pool of
 * decal instances. Points the camera cannot see are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Base;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    public class VfxSplatter : MonoBehaviour
    {
        [Serializable]
        public class ParticleSplatter : Splatter
        {
            public ParticleSystem particleSystem;

            /// <summary>
            /// Shared by all particle splatters; only its position is set before each emit.
            /// </summary>
            private static ParticleSystem.EmitParams emitParams;

            public override void Play(Vector3 position)
            {
                emitParams.position = position;
                particleSystem.Emit(emitParams, 1);
            }
        }

        [Serializable]
        public class DecalSplatters : Splatter
        {
            public GameObject prefab;
            public int maxCount = 1;

            private VfxSplatterDecal[] instances;

            public override void Initialize(Transform parent)
            {
                // maxCount decal objects are created up front under the parent and reused.
                instances = new VfxSplatterDecal[maxCount];
                for (int i = 0; i < maxCount; i++)
                {
                    GameObject instance = GameObject.Instantiate(prefab, parent);
                    instances[i] = instance.GetComponent<VfxSplatterDecal>();
                }
            }

            public override void Play(Vector3 position)
            {
                for (int i = 0; i < maxCount; i++)
                {
                    // The first idle instance is placed 5 units above the point and played. When
                    // all instances are busy, the splat is dropped.
                    if (!instances[i].IsPlaying())
                    {
                        instances[i].transform.position = position + Vector3.up * 5;
                        instances[i].Play();
                        return;
                    }
                }
            }
        }

        [Serializable]
        public class Splatter
        {
            public string name;

            public virtual void Initialize(Transform parent)
            {
            }

            public virtual void Play(Vector3 position)
            {
            }
        }

        /// <summary>
        /// The table is static, so the last VfxSplatter to wake owns it; Awake clears it first.
        /// </summary>
        private static Dictionary<string, Splatter> splattersDicitonary = new Dictionary<string, Splatter>(20);

        public ParticleSplatter[] splatters;
        public DecalSplatters[] decalSplatters;

        private void Awake()
        {
            splattersDicitonary.Clear();
            for (int i = 0; i < splatters.Length; i++)
            {
                splatters[i].Initialize(transform);
                // Dictionary.Add throws on a repeated key, so names must be unique across both
                // lists.
                splattersDicitonary.Add(splatters[i].name, splatters[i]);
            }

            for (int i = 0; i < decalSplatters.Length; i++)
            {
                decalSplatters[i].Initialize(transform);
                splattersDicitonary.Add(decalSplatters[i].name, decalSplatters[i]);
            }
        }

        public static void Play(string type, Vector3 point)
        {
            // Unknown names do nothing.
            if (splattersDicitonary.TryGetValue(type, out Splatter splatter))
            {
                if (RTSCamera.IsVisible(point))
                {
                    splatter.Play(point);
                }
            }
        }

        public static void Play(string type, List<Vector3> points)
        {
            if (splattersDicitonary.TryGetValue(type, out Splatter splatter))
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (RTSCamera.IsVisible(points[i]))
                    {
                        splatter.Play(points[i]);
                    }
                }
            }
        }
    }
}
