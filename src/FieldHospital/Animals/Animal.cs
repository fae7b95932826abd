/*
 * Keeps a static set of every live Animal. Each animal adds itself in Awake and removes itself in
 * OnDestroy, so ScareAnimals can reach each animal within a radius of an event point. Scare
 * records the point and the time, and CanReturnIdle compares the elapsed time with
 * ScareMinimumTime. Subclasses drive movement through a single MoveTask coroutine that the task
 * helpers start, restart and stop.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace FieldHospital.Animals
{
    public class Animal : MonoBehaviour
    {
        private static HashSet<Animal> allAnimals = new HashSet<Animal>();

        protected Vector3 lastEventPoint;
        /// <summary>
        /// Starts far in the past, so CanReturnIdle is true before the first scare.
        /// </summary>
        protected float scareLastTime = -10000f;
        public float ScareMinimumTime;

        protected Coroutine MoveTask;

        public virtual void Scare(Vector3 eventPoint)
        {
            lastEventPoint = eventPoint;
            scareLastTime = Time.time;
        }

        public Vector3 Position => transform.position;

        public static void ScareAnimals(Vector3 eventPoint, float eventRadius)
        {
            // Squared distances avoid a square root, and the test is strict. With radius 10 the
            // limit is 100, so an animal 6 and 8 units off has 100 and is not scared.
            float radiusSqr = eventRadius * eventRadius;
            foreach (Animal a in allAnimals)
            {
                if ((a.Position - eventPoint).sqrMagnitude < radiusSqr)
                {
                    a.Scare(eventPoint);
                }
            }
        }

        private void Awake()
        {
            allAnimals.Add(this);
        }

        protected virtual void OnDestroy()
        {
            allAnimals.Remove(this);
        }

        public virtual bool CanReturnIdle()
        {
            return Time.time - scareLastTime >= ScareMinimumTime;
        }

        /// <summary>
        /// Only one movement coroutine runs at a time; a call while one is running does nothing.
        /// </summary>
        protected void StartTask()
        {
            if (MoveTask == null)
            {
                MoveTask = StartCoroutine(MoveUpdate());
            }
        }
        protected void ResetTask()
        {
            if (MoveTask != null)
            {
                StopTask();
            }

            StartTask();
        }
        protected void StopTask()
        {
            if (MoveTask != null)
            {
                StopCoroutine(MoveTask);
            }
            MoveTask = null;
        }

        protected virtual IEnumerator MoveUpdate()
        {
            yield return null;
            // The base coroutine only clears the handle after one frame, so a later StartTask can
            // run again.
            MoveTask = null;
        }
    }
}
