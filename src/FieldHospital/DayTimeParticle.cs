/*
 * Scales a particle system's constant emission rate by season, once in Awake and again whenever
 * DayTimeController raises OnTimeOfYearChanged. The base rate is read from the system and
 * multiplied by a blend of the summer, autumn and winter factors, weighted by DayTime.Autumn and
 * DayTime.Winter.
 */
using UnityEngine;

namespace FieldHospital
{
    public class DayTimeParticle : MonoBehaviour
    {
        public float winterEmission = 0;
        public float summerEmission = 1f;
        public float autumnEmission = 1f;

        private float startRate = 0;

        [SerializeField]
        private ParticleSystem particle;

        private void Awake()
        {
            CheckComponents();
            OnTimeOfYearChanged();
        }

        private void OnEnable()
        {
            DayTimeController.OnTimeOfYearChanged += OnTimeOfYearChanged;
        }

        private void OnDisable()
        {
            DayTimeController.OnTimeOfYearChanged -= OnTimeOfYearChanged;
        }

        private void CheckComponents()
        {
            if (particle == null)
            {
                particle = GetComponent<ParticleSystem>();
            }
            // A stored rate of 0 is treated as not yet read, so an authored rate of 0 is read
            // again on every call.
            if (startRate == 0)
            {
                startRate = particle.emission.rateOverTime.constant;
            }
        }

        private void OnTimeOfYearChanged()
        {
            CheckComponents();

            ParticleSystem.EmissionModule module = particle.emission;

            ParticleSystem.MinMaxCurve rate = module.rateOverTime;

            // Mathf.Lerp clamps both weights to 0..1. For example, with the default factors,
            // Autumn 1 and Winter 0.5 give Lerp(1, 0, 0.5) = 0.5, which is half the base rate.
            rate.constant = startRate * Mathf.Lerp(Mathf.Lerp(summerEmission, autumnEmission, DayTime.Autumn), winterEmission, DayTime.Winter);
            // MinMaxCurve is a struct copy, so the edited value must be written back for the
            // emission module to change.
            module.rateOverTime = rate;
        }
    }
}
