/*
 * Drives the pose of a human who carries another human through the actor's holder. When someone
 * enters the helper slot or the carried slot, it picks carrying and carried animation ids, moves
 * the carrier's model, the helper slot and the stretcher forward, and shows the stretcher. Awake
 * records the base local positions and subscribes to the holder's enter and leave events. SetState
 * rebuilds the pose from those bases each time occupancy changes. While the state is on, Update
 * keeps both bearers on the nav mesh, aims the stretcher between their hands and copies the
 * carrier's movement speed into the other animators.
 */
using UnityEngine;
using UnityEngine.AI;
using static Base.GameData;
using static FieldHospital.Events;
using UnityEngine.Serialization;

namespace FieldHospital
{
    [RequireComponent(typeof(ActorHuman))]
    public class ActorHumanCarrier : MonoBehaviour
    {
        [SerializeField, Header("Data for stretcher animation")] private Transform actorModel;
        [SerializeField] private Transform modelHandsPivot;

        [SerializeField, Header("Slots data")] private HolderSlot helperSlot;
        [SerializeField] private HolderSlot carriedSlot;
        [SerializeField] private Transform helperHandsPivot;

        [SerializeField, Header("Stretcher")] private Transform holdBaseModel;
        [SerializeField] private Transform holdBaseModelTip;

        private ActorHuman _actor;
        private ActorHuman _helper;
        private ActorHuman _carried;
        /// <summary>
        /// True from a SetState(true) until the next SetState(false); Update does nothing while it
        /// is false.
        /// </summary>
        private bool _currentState;
        /// <summary>
        /// World-space distance from the stretcher root to its tip, measured once in Awake. Half of
        /// it is the spacing used for the carrier's model and the helper slot.
        /// </summary>
        private float _baseModelLength;
        /// <summary>
        /// Base local positions captured in Awake. SetState always writes base plus offset, so
        /// repeated state changes do not accumulate.
        /// </summary>
        private Vector3 actorModelBasePos;
        private Vector3 stretcherBasePos;
        private Vector3 helperBasePos;
        private Vector3 carriedBasePos;

        protected const float SpeedToAnimationValue = 0.2777778f;

        protected static int _animatorSpeedHash = Animator.StringToHash("Speed");
        protected static int _animatorMovementSpeedHash = Animator.StringToHash("MovementSpeed");
        protected static int _holdingAnimationHash = Animator.StringToHash("Carrying");
        protected static int _carriedAnimationHash = Animator.StringToHash("CarriedID");

        /// <summary>
        /// Written to the "Carrying" animator float. None is 0, which is also the value SetState
        /// sends when the state is off.
        /// </summary>
        private enum CarryingAnimationID
        {
            None,
            Front,
            Back,
            Overhead,
            Supporting,
        }

        /// <summary>
        /// Written to the "CarriedID" integer. Stretcher is 0, so an off state and a stretcher
        /// carry write the same value.
        /// </summary>
        private enum CarriedAnimationID
        {
            Stretcher,
            Overhead,
            Supporting
        }

        private void Awake()
        {
            _actor = GetComponent<ActorHuman>();

            // Keyed by this actor's holder; OnDestroy removes the same handlers with the same
            // keys.
            ActorsHolder.OnEnter.Subscribe(_actor.Holder, OnHolderEnter);
            ActorsHolder.OnLeave.Subscribe(_actor.Holder, OnHolderExit);

            if (holdBaseModel)
            {
                holdBaseModel.gameObject.SetActive(false);
                _baseModelLength = Vector3.Magnitude(holdBaseModel.position - holdBaseModelTip.position);
                stretcherBasePos = holdBaseModel.localPosition;
            }

            if (actorModel)
            {
                actorModelBasePos = actorModel.localPosition;
            }

            if (helperSlot)
            {
                helperBasePos = helperSlot.transform.localPosition;
            }

            if (carriedSlot)
            {
                carriedBasePos = carriedSlot.transform.localPosition;
                _carriedSlotOriginalParent = carriedSlot.transform.parent;
                // Until a carry starts, the carried slot hangs under this object. SetState moves
                // it back to its recorded parent while carrying.
                carriedSlot.transform.SetParent(transform);
            }
        }

        private void OnDestroy()
        {
            ActorsHolder.OnEnter.Unsubscribe(_actor.Holder, OnHolderEnter);
            ActorsHolder.OnLeave.Unsubscribe(_actor.Holder, OnHolderExit);
        }

        private void Update()
        {
            if (!_currentState)
            {
                return;
            }

            if (_helper)
            {
                // For example, a stretcher length of 2 puts the front point 1 unit ahead and the
                // back point 1 unit behind along the facing.
                var frontPos = transform.position + transform.forward * _baseModelLength / 2f;
                var backPos = transform.position - transform.forward * _baseModelLength / 2f;
                if (NavMesh.SamplePosition(frontPos, out var frontModel, 2f, Actor.WALKABLE_NAV_MESH))
                {
                    // Only the pitch in the local y-z plane is kept: atan2(y, z) of the direction
                    // to the nav mesh point, then half the length along that pitch. A level point
                    // gives atan2 = 0 and an offset of (0, 0, L/2); a point higher up lifts the
                    // model.
                    var relative = transform.InverseTransformPoint(frontModel.position).normalized;
                    float atan2 = Mathf.Atan2(relative.y, relative.z);
                    Vector3 modelOffset = new Vector3(0f, Mathf.Sin(atan2), Mathf.Cos(atan2)) *
                                     _baseModelLength / 2f;
                    actorModel.localPosition = modelOffset;
                }
                else
                {
                    // With no nav mesh within 2 units, the model goes to the unsampled
                    // straight-ahead point instead.
                    actorModel.position = frontPos;
                }

                if (NavMesh.SamplePosition(backPos, out NavMeshHit backModel, 2f, Actor.WALKABLE_NAV_MESH))
                {
                    var relative = transform.InverseTransformPoint(backModel.position).normalized;
                    float atan2 = Mathf.Atan2(relative.y, relative.z);
                    Vector3 modelOffset = new Vector3(0f, Mathf.Sin(atan2), Mathf.Cos(atan2)) *
                                     _baseModelLength / 2f;
                    helperSlot.transform.localPosition = modelOffset;
                }
                else
                {
                    helperSlot.transform.position = backPos;
                }

                // Runs after both ends are placed, so the stretcher spans the hand pivots for this
                // frame.
                holdBaseModel.position = modelHandsPivot.position;
                holdBaseModel.LookAt(helperHandsPivot.position);

                _helper.Animator.SetFloat(_animatorSpeedHash, _actor.Movement.SpeedAnimationLerp);
                _helper.Animator.SetFloat(_animatorMovementSpeedHash, _actor.Movement.SpeedAnimationLerp);
            }

            if (_carried)
            {
                _carried.Animator.SetFloat(_animatorSpeedHash, _actor.Movement.SpeedAnimationLerp);
                if (_helper)
                {
                    // Overrides the helper's MovementSpeed set just above whenever someone is also
                    // being carried.
                    _helper.Animator.SetFloat(_animatorMovementSpeedHash, 1f);
                }
            }
        }

        private void OnHolderEnter(ActorHolder holder, ActorHuman human)
        {
            var slot = _actor.Holder.GetActorsSlot(human);
            if (helperSlot != null && slot == helperSlot)
            {
                _helper = human;
                SetState(true);
            }
            else if (slot == carriedSlot)
            {
                _carried = human;
                SetState(true);
            }
        }

        private void OnHolderExit(ActorHolder holder, ActorHuman human)
        {
            // SetState(false) runs before the reference is cleared, so the leaving human's
            // animator is reset to 0 as well. Either human leaving switches the whole carry off,
            // even if the other one stays.
            if (human == _helper)
            {
                SetState(false);
                _helper = null;
            }
            else if (human == _carried)
            {
                SetState(false);
                _carried = null;
            }
        }

        /// <summary>
        /// Parent of the carried slot as found in Awake, restored while a carry is active.
        /// </summary>
        private Transform _carriedSlotOriginalParent;

        private void SetState(bool state)
        {
            _currentState = state;
            CarryingAnimationID carryId;
            CarriedAnimationID carriedId;
            EvaluateAnimationID(out carryId, out carriedId);
            _actor.Animator.SetFloat(_holdingAnimationHash, state ? (float) carryId : 0f);
            if (_helper)
            {
                _helper.Animator.SetFloat(_holdingAnimationHash, state ? (float) CarryingAnimationID.Back : 0f);
            }

            if (_carried)
            {
                _carried.Animator.SetInteger(_carriedAnimationHash, state ? (int) carriedId : 0);
                if (carriedSlot)
                {
                    // Supporting moves the carried human 0.9 units to the carrier's local left
                    // instead of using its base position.
                    if (carriedId == CarriedAnimationID.Supporting)
                        carriedSlot.transform.localPosition = carriedBasePos + Vector3.left * 0.9f;
                    else
                        carriedSlot.transform.localPosition = carriedBasePos;
                }
            }

            // The offset is half a stretcher length forward only while carrying with a helper.
            // Otherwise it is zero, which puts every piece back at its base.
            Vector3 offset = Vector3.forward * ((state && _helper ? _baseModelLength / 2f : 0f));
            if (actorModel) actorModel.localPosition = actorModelBasePos + offset;

            if (holdBaseModel)
            {
                holdBaseModel.localPosition = stretcherBasePos + offset;
                holdBaseModel.gameObject.SetActive(state);
            }

            if (helperSlot)
            {
                helperSlot.transform.localPosition = helperBasePos + offset;
            }

            if (holdBaseModel && carriedSlot)
            {
                if (state)
                    carriedSlot.transform.SetParent(_carriedSlotOriginalParent);
                else
                    carriedSlot.transform.SetParent(this.transform);
            }
        }

        /// <summary>
        /// Chooses ids in this order. A helper means a stretcher carry (Front and Stretcher), and
        /// no carried human keeps those same defaults. A cadaver, or a carried human with health at
        /// or below 0, goes overhead. A carried human with no healable injury, or whose first
        /// healable injury is tier 1, is supported. Any other injury goes overhead.
        /// </summary>
        private void EvaluateAnimationID(out CarryingAnimationID carryID, out CarriedAnimationID carriedID)
        {
            carryID = CarryingAnimationID.Front;
            carriedID = CarriedAnimationID.Stretcher;

            if (_helper != null)
            {
                return;
            }

            if (_carried == null)
            {
                return;
            }

            if (_carried.HasState("cadaver") || _carried.Health <= 0)
            {
                carryID = CarryingAnimationID.Overhead;
                carriedID = CarriedAnimationID.Overhead;
                return;
            }

            ActorStateInjury firstHealableState = _carried.GetFirstHealableState();
            if (firstHealableState == null || Injuries[firstHealableState.StateID].tier_int == 1)
            {
                carryID = CarryingAnimationID.Supporting;
                carriedID = CarriedAnimationID.Supporting;
                return;
            }

            carryID = CarryingAnimationID.Overhead;
            carriedID = CarriedAnimationID.Overhead;
        }
    }
}
