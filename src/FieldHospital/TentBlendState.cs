/*
 * Blends fog values on a tent's exterior renderer between outside and inside settings when
 * SetInside toggles, over blendTime seconds of unscaled time. A coroutine moves lerp toward 1 or 0
 * each frame, and Evaluate writes the curve-shaped blend into _FogBlendValues through a property
 * block.
 */
using System.Collections;
using UnityEngine;

namespace FieldHospital
{
    public class TentBlendState : MonoBehaviour
    {
        public Renderer exterior;

        public Renderer interior;

        public Vector4 insideValues;

        public Vector4 outsideValues;

        public float blendTime = 1f;

        public AnimationCurve valueCurve;

        private float lerp = 0;

        private bool isInside = false;

        private static readonly int SHADER_FogBlendValues = Shader.PropertyToID("_FogBlendValues");

        private MaterialPropertyBlock mpb = null;
        private Coroutine BlendStateTask = null;

        private void Awake()
        {
            mpb = new MaterialPropertyBlock();
        }

        public void SetInside(bool inside)
        {
            // Repeated calls with the same state do nothing, so a running blend is not restarted.
            if (isInside == inside) { return; }
            isInside = inside;

            if (BlendStateTask != null)
            {
                StopCoroutine(BlendStateTask);
            }
            // The new coroutine starts from the current lerp, so reversing mid-blend continues
            // from where the previous blend stopped.
            BlendStateTask = StartCoroutine(BlendState());
        }

        private IEnumerator BlendState()
        {
            if (isInside)
            {
                while (lerp < 1)
                {
                    // Unscaled time keeps the blend running when the time scale is 0. With
                    // blendTime 1 the blend takes about one second.
                    lerp += Time.unscaledDeltaTime / blendTime;
                    Evaluate();
                    if (lerp < 1)
                    {
                        yield return null;
                    }
                }
            }
            else
            {
                
                while (lerp > 0)
                {
                    lerp -= Time.unscaledDeltaTime / blendTime;
                    Evaluate();
                    if (lerp > 0)
                    {
                        yield return null;
                    }
                }
                
            }
        }

        private void Evaluate()
        {
            if(lerp <= 0)
            {
                // At 0 the property block is removed, so the exterior shows its material's own
                // values.
                exterior.SetPropertyBlock(null);
                return;
            }
            mpb.SetVector(SHADER_FogBlendValues, Vector4.Lerp(outsideValues, insideValues, valueCurve.Evaluate(lerp)));
            exterior.SetPropertyBlock(mpb);
        }

    }
}
