/*
 * Plays footstep sounds on a timer while an actor moves. The FMOD "FootstepSurface" value is
 * picked from the nav mesh area under the actor and then adjusted for the weather.
 * ProcessFootstepsSounds subtracts Time.deltaTime on each call, so calling it once per frame keeps
 * the delays in seconds. A negative countdown means stopped: zero speed resets it, and the first
 * moving call arms the initial delay.
 */
using UnityEngine;
using FMODUnity;
using UnityEngine.AI;
using FMOD.Studio;

namespace FieldHospital {

    [RequireComponent(typeof(StudioEventEmitter))]
    public class ActorFootstepSoundsController : MonoBehaviour {

        [SerializeField]
        StudioEventEmitter footstepEvent;

        [SerializeField]
        float footstepDelayInitial;
        [SerializeField]
        float footstepDelayLoop;

        ActorHuman _actor;

        PARAMETER_ID _footstepParamID;
        float _nextFootstepSound;
        FootstepID _footstepID = FootstepID.Grass;

        void Awake() {
            _actor = GetComponentInParent<ActorHuman>();
            // The parameter ID is looked up once in Awake and reused for every sound.
            RuntimeManager.StudioSystem.getParameterDescriptionByName("FootstepSurface", out var desc);
            _footstepParamID = desc.id;
            if (footstepEvent == null) footstepEvent = GetComponent<StudioEventEmitter>();
        }

        void PlaySound() {
            // The enum value is sent as an int, so the enum's order sets the numbers FMOD
            // receives.
            footstepEvent.SetParameter(_footstepParamID, (int)_footstepID);
            footstepEvent.Play();
        }

        public void ProcessFootstepsSounds(float currentSpeed) {
            if (Mathf.Approximately(currentSpeed, 0f)) {
                //cancel footsteps
                CancelFootsteps();
                return;
            }
            // The first call while moving only arms the timer, so the first step sounds after
            // footstepDelayInitial seconds.
            if (_nextFootstepSound < 0) {
                //start footsteps
                StartFootsteps();
                return;
            }
            _nextFootstepSound -= Time.deltaTime;
            if (_nextFootstepSound <= 0) {
                EvaluateFootstepID();
                PlaySound();
                // Adding rather than resetting carries the overshoot forward: a timer at -0.02
                // with a 0.4 loop gives the next step in 0.38 s.
                _nextFootstepSound += footstepDelayLoop;
            }
        }

        void StartFootsteps() {
            _nextFootstepSound = footstepDelayInitial;
        }
        void CancelFootsteps() {
            _nextFootstepSound = -1;
        }

        private enum FootstepID {
            Grass,
            Dirt,
            Mud,
            Water,
            Wood,
            Metal,
            Snow,
            Ice,
            Concrete,
            Leaves,
        }

        void EvaluateFootstepID() {
            int navMeshIndex = -1;
            // Dirt is used when no nav mesh lies within 0.1 units.
            _footstepID = FootstepID.Dirt;
            if (NavMesh.SamplePosition(transform.position, out var hit, 0.1f, int.MaxValue)) {
                for (int i = 0; i < 32; i++) {
                    // Finds the area index only when the mask has exactly one bit set. Any other
                    // mask leaves -1, which keeps Dirt.
                    if (1 << i == hit.mask) {
                        navMeshIndex = i;
                        break;
                    }
                }
                // Area 4 gives Grass, 7 gives Concrete, 8 gives Wood, and every other area stays
                // Dirt.
                switch (navMeshIndex) {
                    case 3:
                        _footstepID = FootstepID.Dirt;
                        break;
                    case 4:
                        _footstepID = FootstepID.Grass;
                        break;
                    case 5:
                        _footstepID = FootstepID.Dirt;
                        break;
                    case 6:
                        _footstepID = FootstepID.Dirt;
                        break;
                    case 7:
                        _footstepID = FootstepID.Concrete;
                        break;
                    case 8:
                        _footstepID = FootstepID.Wood;
                        break;
                    case 9:
                        _footstepID = FootstepID.Dirt;
                        break;
                    default:
                        break;
                }

            }
            //Next several lines probably a better place would be in ActorHuman script
            if (_footstepID == FootstepID.Dirt && DayTimeController.targetRainState != DayTimeController.RainStates.None)
                _footstepID = FootstepID.Mud;
            // Snow overrides any surface while snow is targeted and the actor is not inside a
            // containing actor.
            if (_actor.ActorContaining == null && DayTimeController.targetSnowState != DayTimeController.RainStates.None)
                _footstepID = FootstepID.Snow;
            
        }
    }
}
