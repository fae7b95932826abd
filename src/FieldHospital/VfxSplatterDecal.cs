/*
 * Plays one decal splat that changes size and tint over its duration and then switches itself off.
 * Being active is the playing state, which lets VfxSplatter pool instances by checking IsPlaying.
 */
using System;
using Base;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    public class VfxSplatterDecal : MonoBehaviour
    {
        private static readonly int SHADER_Tint = Shader.PropertyToID("_Tint");

        public DecalProjector decalProjector;
        [Min(0.05f)]
        public float duration = 1;
        [Min(0.01f)]
        public float startSize = 1;
        public AnimationCurve sizeOverLifetime;
        public Color startColor = Color.white;
        public Vector2 startRotation = new Vector2(0, 360);
        public Gradient colorOverLifetime;

        private float timer;
        private Material sharedMaterial;

        public bool IsPlaying()
        {
            return gameObject.activeSelf;
        }

        public void Play()
        {
            if (sharedMaterial == null)
            {
                // The first Play clones the projector's material, so tint changes affect only this
                // decal.
                sharedMaterial = new Material(decalProjector.material);
                decalProjector.material = sharedMaterial;
            }
            timer = 0;
            gameObject.SetActive(true);
            // An X angle of 90 aims the projector down; Z takes a random angle within
            // startRotation.
            transform.rotation = Quaternion.Euler(90, 0, UnityEngine.Random.Range(startRotation.x, startRotation.y));
            UpdateMaterial();
        }

        private void Update()
        {
            timer += Time.deltaTime;
            UpdateMaterial();
            // Update runs only while the object is active, so deactivating here ends playback.
            if (timer >= duration)
            {
                gameObject.SetActive(false);
            }
        }

        private void UpdateMaterial()
        {
            // Normalized age. The Min attribute keeps duration at 0.05 or more in the inspector,
            // so this division never uses zero from there.
            float t = timer / duration;
            float size = sizeOverLifetime.Evaluate(t) * startSize;
            decalProjector.size = new Vector3(size, size, 10);
            sharedMaterial.SetColor(SHADER_Tint, colorOverLifetime.Evaluate(t) * startColor);
        }
    }
}
