/*
 * Dims an HDRP light and the emission of a set of mesh renderers according to the in-game hour,
 * updating on each minute tick from the gameplay time events. Each update reads
 * DayTimeController.Time_0_24, samples intensityCurve and, when the sample differs from the last
 * one applied, uses it to scale both the light's captured base intensity and the first renderer's
 * emissive colour. CheckComponents captures the light data, base intensity and colour on the first
 * call, and later updates reuse them.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace FieldHospital
{
    public class DayTimeLight : MonoBehaviour
    {
        /// <summary>
        /// Sampled with the hour (0 to 24) as time and used as a 0 to 1 multiplier. With these keys
        /// the light is on at night and off from about 5 to 15.5, with smoothed ramps over 4.5 to 5
        /// and 15.5 to 16.
        /// </summary>
        public AnimationCurve intensityCurve = new AnimationCurve()
        {
            keys = new Keyframe[]
            {
                new Keyframe(0, 1),         // full on at midnight
                new Keyframe(4.5f, 1),      // full on before morning
                new Keyframe(5, 0),         // fade off by sunrise (5.00)
                new Keyframe(15.5f, 0),     // light off during the day
                new Keyframe(16, 1),        // resume at sunset (16.00)
                new Keyframe(24, 1)         // full on at midnight
            }
        };
        [SerializeField]
        private MeshRenderer[] renderers;
        [SerializeField]
        private float maxEmissiveIntensity;

        private static readonly int SHADER_EmissiveColor = Shader.PropertyToID("_EmissiveColor");
        private static readonly int SHADER_EmissiveColorLDR = Shader.PropertyToID("_EmissiveColorLDR");

        /// <summary>
        /// Base light intensity, read once. Each update multiplies this value rather than the
        /// current intensity, so repeated updates do not compound.
        /// </summary>
        private float startIntensity = -1;
        /// <summary>
        /// Starts at -1, so the first sample from a curve with non-negative values counts as a
        /// change and is applied.
        /// </summary>
        private float lastIntensity = -1;

        private Color emissiveColor;
        private HDAdditionalLightData hdLightData;
        private bool hasRenderers = false;

        private MaterialPropertyBlock mpb;

        private bool initialized = false;

        private void OnEnable()
        {
            Events.Gameplay.Time.OnMinutePass += OnMinutePassed;
            // Applies the current hour at once instead of waiting up to a minute for the next
            // tick. The hour and minute arguments are ignored because the time is read from
            // DayTimeController.
            OnMinutePassed(0, 0);
        }

        private void OnDisable()
        {
            Events.Gameplay.Time.OnMinutePass -= OnMinutePassed;
        }

        private void Start()
        {
            OnMinutePassed(0, 0);
        }

        private void CheckComponents()
        {
            // Once initialized is set, later calls return here, so the captured values are taken a
            // single time per instance.
            if (initialized) { return; }
            if (hdLightData == null)
            {
                hdLightData = GetComponent<HDAdditionalLightData>();
                startIntensity = hdLightData.intensity;

                if(renderers.Length > 0)
                {
                    // The colour comes from the first renderer's shared material
                    // (_EmissiveColorLDR) and is reused for every renderer.
                    emissiveColor = renderers[0].sharedMaterial.GetColor(SHADER_EmissiveColorLDR);
                    hasRenderers = true;
                    mpb = new MaterialPropertyBlock();
                }
                else
                {
                    hasRenderers = false;
                }
                
            }
            initialized = true;
        }

        private void OnMinutePassed(int hour, int minute)
        {
            CheckComponents();
            if (hdLightData != null)
            {
                float evaluatedValue = intensityCurve.Evaluate(DayTimeController.Time_0_24); // Normal AnimationCurve

                if (evaluatedValue != lastIntensity)
                {
                    UpdateRenderers(evaluatedValue);

                    lastIntensity = evaluatedValue;
                    hdLightData.intensity = startIntensity * lastIntensity;
                }
            }
        }
        
        private void UpdateRenderers(float evaluatedValue)
        {
            if (!hasRenderers) { return; }
            // One property block is shared by all renderers. It overrides _EmissiveColor without
            // creating material instances, and a value of 0 turns the emission black.
            mpb.SetColor(SHADER_EmissiveColor, emissiveColor * evaluatedValue);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].SetPropertyBlock(mpb);
            }
        }
    }
}
