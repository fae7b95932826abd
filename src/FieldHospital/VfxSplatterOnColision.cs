/*
 * Turns a particle system's collisions into splatters. On each collision callback it gathers the
 * hit points against the other object and passes them to VfxSplatter.Play under the configured
 * splatter name.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class VfxSplatterOnColision : MonoBehaviour
    {
        public string splatter;

        private ParticleSystem _particleSystem;
        /// <summary>
        /// Both lists are reused between callbacks; GetCollisionEvents fills collisionEvents and
        /// returns how many entries are valid.
        /// </summary>
        private List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>(20);
        private List<Vector3> hitPoints = new List<Vector3>(20);

        private void OnEnable()
        {
            if (_particleSystem == null)
            {
                _particleSystem = GetComponent<ParticleSystem>();
            }
        }

        private void OnParticleCollision(GameObject other)
        {
            hitPoints.Clear();
            int count = _particleSystem.GetCollisionEvents(other, collisionEvents);

            for (int i = 0; i < count; i++)
            {
                hitPoints.Add(collisionEvents[i].intersection);
            }

            VfxSplatter.Play(splatter, hitPoints);
        }
    }
}
