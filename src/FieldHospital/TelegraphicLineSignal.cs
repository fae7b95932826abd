/*
 * Moves a spark particle system along a chain of point particle systems over a set time. It plays
 * each point as the spark reaches it and signals the end through a UnityEvent and a callback.
 * StartSignal caches point positions and segment lengths, then starts the UpdateSignal coroutine.
 * The coroutine calls Evaluate at most 60 times a second with the elapsed time. Evaluate converts
 * that time into a fraction of the total path length, finds the segment containing it, and places
 * the spark there with a curved height offset.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace FieldHospital
{
    public class TelegraphicLineSignal : MonoBehaviour
    {
        [SerializeField]
        private float finalDelay;
        
        [SerializeField]
        private ParticleSystem electricSignal = null;
        [SerializeField]
        private Transform shaderEffectPivot = null;
        [SerializeField]
        private AnimationCurve heightOffset = null;
        [SerializeField]
        private ParticleSystem[] points = null;

        [SerializeField, Space]
        private UnityEvent OnSignalEnded = null;

        /// <summary>
        /// Fixed capacity of 64 cached points. At least two points are needed for the end-of-path
        /// rotation.
        /// </summary>
        private Vector3[] positons = new Vector3[64];
        private float[] distances = new float[64];
        private float totalDistance = 1f;
        
        private int pointsCount = 0;
        private const float _ratePerSecond = 1.0f / 60f;
        private float _timeToChangeValue;
        private float startTime;
        private float length = 1f;
        /// <summary>
        /// Highest point index already played, so each point's particles start once per signal.
        /// </summary>
        private int lastPoint = -1;
        private System.Action OnSignalEndedAction = null;
        private Coroutine task = null;
        private static readonly int SHADER_TelegraphicSignalPoint = Shader.PropertyToID("_TelegraphicSignalPoint");

        public void StartSignal(float length, System.Action SignalEndAction)
        {
            // Starting again cancels a signal in progress, and its end event and callback are not
            // invoked.
            if (task != null)
            {
                StopCoroutine(task);
            }
            // Length is the travel time in seconds, clamped to at least 0.1 before it divides
            // elapsed time.
            if (length <= 0.1f)
            {
                length = 0.1f;
            }
            this.length = length;
            this.OnSignalEndedAction = SignalEndAction;
            
            totalDistance = 0;
            lastPoint = -1;
            pointsCount = points.Length;
            for (int i = 0; i < pointsCount; i++)
            {
                positons[i] = points[i].transform.position;
                if (i > 0)
                {
                    // Segment i-1 runs from point i-1 to point i, and totalDistance is the sum of
                    // all segments.
                    distances[i - 1] = Vector3.Distance(positons[i - 1], positons[i]);
                    totalDistance += distances[i - 1];
                }
            }

            startTime = Time.time;
            // Setting the next change time to now makes the first coroutine step evaluate
            // immediately.
            _timeToChangeValue = startTime;
            electricSignal.transform.position = positons[0];
            
            electricSignal.Play();
            task = StartCoroutine(UpdateSignal());
        }

        private IEnumerator UpdateSignal()
        {
            while (true)
            {
                if (Time.time >= _timeToChangeValue)
                {
                    _timeToChangeValue = Time.time + _ratePerSecond;
                    // Elapsed time is measured to the scheduled next step, so each evaluation runs
                    // about 1/60 s ahead of the current time.
                    bool isComplete = Evaluate(_timeToChangeValue - startTime);
                    if (isComplete)
                    {
                        // The spark has already stopped emitting. This wait lets its particles
                        // fade before the inspector event, and then the callback, run.
                        yield return new WaitForSeconds(finalDelay);
                        OnSignalEnded?.Invoke();
                        OnSignalEndedAction?.Invoke();
                        break;
                    }
                }
                yield return null;
            }
            // Clears the handle so a later StartSignal does not try to stop a finished coroutine.
            task = null;
        }

        private bool Evaluate(float time)
        {
            float progress = time / length;
            if (progress >= 1)
            {
                // Completion snaps the spark to the last point and faces it along the last
                // segment. StopEmitting leaves existing particles alive.
                points[pointsCount - 1].Play();
                electricSignal.transform.position = positons[pointsCount - 1];
                electricSignal.transform.rotation = Quaternion.LookRotation(positons[pointsCount - 1] - positons[pointsCount - 2], Vector3.up);
                electricSignal.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                return true;
            }

            float dist = 0;
            for (int i = 0; i < pointsCount; i++)
            {
                // Points are played as the loop passes them, up to the current segment's start.
                // The first evaluation starts point 0.
                if (i > lastPoint)
                {
                    lastPoint = i;
                    points[i].Play();
                }
                // Example with segments of 2 and 6 (total 8) at progress 0.5. Segment 0 reaches
                // 0.25, not past 0.5, so dist becomes 2. Segment 1 reaches 1.0, and tmpProgress =
                // (4 - 2) / 6 ≈ 0.33.
                if (((dist + distances[i]) / totalDistance) > progress)
                {
                    float tmpProgress = ((progress * totalDistance) - dist) / distances[i];
                    Vector3 newPos = Vector3.Lerp(positons[i], positons[i + 1], tmpProgress);
                    // heightOffset is sampled with the local segment fraction, so each segment
                    // gets the same arc from its start to its end.
                    electricSignal.transform.position = newPos + Vector3.up * heightOffset.Evaluate(tmpProgress);
                    electricSignal.transform.rotation = Quaternion.LookRotation(positons[i + 1] - positons[i], Vector3.up);
                    // Publishes the pivot position as a global shader vector, so any shader
                    // reading _TelegraphicSignalPoint can follow the spark.
                    Shader.SetGlobalVector(SHADER_TelegraphicSignalPoint, shaderEffectPivot.position);
                    return false;
                }
                dist += distances[i];
            }
            return false;
        }

        private void OnDrawGizmosSelected()
        {
            const int CURVE_SAMPLING = 30;
            const float DELTA = 1f / CURVE_SAMPLING;

            for (int i = 1; i < points.Length; ++i)
            {
                if (points[i - 1] == null || points[i] == null)
                    continue;

                Vector3 start = points[i - 1].transform.position;
                Vector3 end = points[i].transform.position;

                for (int j = 0; j < CURVE_SAMPLING; ++j)
                {
                    // j runs 0..29, mapped to 0..1. The gizmos draw the same per-segment arc used
                    // at runtime, and Vector3.Lerp clamps the negative first sample to the start
                    // point.
                    float locationOnCurve = Mathf.InverseLerp(0, CURVE_SAMPLING - 1, j);

                    Vector3 point1 = Vector3.Lerp(start, end, locationOnCurve - DELTA);
                    Vector3 point2 = Vector3.Lerp(start, end, locationOnCurve);

                    Vector3 offset1 = Vector3.up * heightOffset.Evaluate(locationOnCurve - DELTA);
                    Vector3 offset2 = Vector3.up * heightOffset.Evaluate(locationOnCurve);

                    Gizmos.DrawLine(point1 + offset1, point2 + offset2);
                }
            }
        }
    }
}
