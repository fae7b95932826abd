/*
 * Each time this object is enabled, it scares every registered Animal within radius of it, and it
 * draws that radius as a wire sphere when selected.
 */
using UnityEngine;

namespace FieldHospital.Animals
{
    public class AnimalScareExample : MonoBehaviour
    {
        public float radius = 10f;

        private void OnEnable()
        {
            Animal.ScareAnimals(transform.position, radius);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
