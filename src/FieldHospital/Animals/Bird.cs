/*
 * A bird rests at the pose captured on enable, flies to random points above that spot while
 * scared, and flies back once the scare time has passed. Its own renderer is switched off. Instead
 * it registers with BirdRenderer and, after each move, stores its world matrix and animation state
 * and flags itself for redraw. Scare picks a new target and restarts MoveUpdate, which runs every
 * frame until the bird is home and idle.
 */
using System.Collections;
using UnityEngine;
using Base;

namespace FieldHospital.Animals
{
    public class Bird : Animal
    {
        private static readonly int SHADER_AnimationState = Shader.PropertyToID("_AnimationState");
        private static readonly int SHADER_RandomTimeStart = Shader.PropertyToID("_RandomTimeStart");
        /// <summary>
        /// Both thresholds are compared with squared distances, so they amount to about 0.32 and
        /// 0.14 world units.
        /// </summary>
        private const float MinimumDistance = 0.1f;
        private const float MinimumDistanceReturn = 0.02f;

        public float occludeDistance = 40f;
        public float occludeRadius = 15f;
        public float rotationSpeed = 30f;

        /// <summary>
        /// x and y are the lowest and highest height above startPoint for flee targets.
        /// </summary>
        public Vector2 runAwayHeight = new Vector2(9, 11);
        public float runAwayRadius = 10f;

        public float acceleration = 4f;
        public float speed = 1f;

        public Vector2 randomStartTime = new Vector2(0, 1f);

        public int id;

        public MeshFilter filter;
        public MeshRenderer rend;

        MaterialPropertyBlock mpb;

        private Vector3 runAwayPoint;

        public Vector3 startPoint { get; private set; }
        public Quaternion startRotation { get; private set; }

        public Matrix4x4 localToWorld { get; private set; }
        public float animationState { get; private set; }
        public float animationStartTime { get; private set; }

        void OnEnable()
        {
            mpb = new MaterialPropertyBlock();

            startPoint = transform.position;
            startRotation = transform.rotation;
            mpb.SetFloat(SHADER_AnimationState, 0f);
            rend.SetPropertyBlock(mpb);

            animationStartTime = Random.Range(randomStartTime.x, randomStartTime.y);

            // Captured before registering, so BirdRenderer already has a matrix for the first
            // draw.
            localToWorld = transform.localToWorldMatrix;
            BirdRenderer.AddBird(this);
            rend.enabled = false; //disable the bird renderer in scene as its important to preserve its transform
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            BirdRenderer.RemoveBird(this);
        }

        public override void Scare(Vector3 eventPoint)
        {
            base.Scare(eventPoint);

            GenerateRunAwayPoint();
            // ResetTask stops any running loop before starting a new one, so repeated scares never
            // stack loops. The refreshed scare time keeps the bird fleeing for another
            // ScareMinimumTime.
            ResetTask();
        }

        protected override IEnumerator MoveUpdate()
        {
            // Each frame takes one of three branches: flee while scared, fly home while still
            // outside the return threshold, otherwise set idle animation and end the loop.
            while (true)
            {
                if (!CanReturnIdle()) //bird is scared
                {
                    RunAway(Time.deltaTime);
                }
                else if(Vector3.SqrMagnitude(transform.position - startPoint) > MinimumDistanceReturn)//must go back to starting point
                {
                    ReturnToStart(Time.deltaTime);
                }
                else
                {
                    SetRendererAnimationState(0f);
                    StopTask();//bird is done
                    break;
                }
                yield return null;
            }
        }
        void GenerateRunAwayPoint()
        {
            // The offset lies in a disc of runAwayRadius around the start, and the height is
            // picked from runAwayHeight. With radius 10 and heights 9 to 11, the target is up to
            // 10 units sideways and 9 to 11 units up.
            Vector2 offset = Random.insideUnitCircle * runAwayRadius;
            runAwayPoint = startPoint + new Vector3(offset.x, Random.Range(runAwayHeight.x, runAwayHeight.y), offset.y);
        }

        void RunAway(float deltaTime)
        {
            Vector3 position = transform.position;
            // Once the bird reaches its target, a fresh target is picked so it keeps flying
            // instead of hovering.
            if (Vector3.SqrMagnitude(runAwayPoint - position) < MinimumDistance)
            {
                GenerateRunAwayPoint();
            }

            Quaternion targetRotation = Quaternion.LookRotation(runAwayPoint - position, Vector3.up);
            // The value grows with the turn still needed (90 degrees saturates it) and with how
            // far the target is above the bird (1 unit saturates it), and is clamped to 0..1. The
            // shader state then runs from 2 down to 1. For a 45 degree turn toward a target below
            // the bird: 0.5 + 0 gives state 1.5.
            float fastRotation = Mathf.Clamp01(Quaternion.Angle(transform.rotation, targetRotation)/90f + Mathf.Clamp01((runAwayPoint.y - position.y) / 1f));
            SetRendererAnimationState(2f - fastRotation);

            Quaternion newRotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationSpeed * deltaTime);
            transform.rotation = newRotation;

            // Moves at constant speed along the new facing, so the path curves while the rotation
            // catches up.
            position += newRotation * Vector3.forward * (speed * deltaTime);
            transform.position = position;

            localToWorld = transform.localToWorldMatrix;
            BirdRenderer.UpdateBird(this);
        }

        void ReturnToStart(float deltaTime)
        {
            Vector3 position = transform.position;

            Quaternion targetRotation = Quaternion.LookRotation(startPoint - position, Vector3.up);
            Quaternion newRotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationSpeed * deltaTime);
            transform.rotation = newRotation;

            position += newRotation * Vector3.forward * (speed * deltaTime);
            transform.position = position;

            // Snaps exactly to the start pose, so the next MoveUpdate check passes and the loop
            // ends.
            if (Vector3.SqrMagnitude(transform.position - startPoint) <= MinimumDistanceReturn)
            {
                transform.rotation = startRotation;
                transform.position = startPoint;
                SetRendererAnimationState(0);
            }
            else
            {
                SetRendererAnimationState(2f);
            }

            localToWorld = transform.localToWorldMatrix;
            BirdRenderer.UpdateBird(this);
        }

        void SetRendererAnimationState(float state)
        {
            // Stored in animationState because BirdRenderer reads it into the instanced draw; the
            // bird's own property block gets it too.
            animationState = state;
            mpb.SetFloat(SHADER_AnimationState, state);
            rend.SetPropertyBlock(mpb);
        }


    }
}
