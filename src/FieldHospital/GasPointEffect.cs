/*
 * Holds a visual effect reference with its current and wanted active flags and a delay, as plain
 * public fields.
 */
using UnityEngine;
using UnityEngine.VFX;

namespace FieldHospital
{
    public class GasPointEffect : MonoBehaviour
    {
        public VisualEffect effect;

        public bool isActive = false;

        public bool shouldBeActive = false;

        public float delay = 0;

        /// <summary>
        /// Copies each argument into the matching public field.
        /// </summary>
        public GasPointEffect(VisualEffect effectToSet, bool actoveToSet, bool shouldBeActiveToSet, float delayToSet)
        {
            effect = effectToSet;
            isActive = actoveToSet;
            shouldBeActive = shouldBeActiveToSet;
            delay = delayToSet;
        }
    }
}
