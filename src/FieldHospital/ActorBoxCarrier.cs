/*
 * Shows or hides a carried box on a human actor and, while carrying, moves both the actor model
 * and the box forward by half the box's measured length, setting an animator float at the same
 * time. Awake records the base local positions and that length, so SetState relies on Awake having
 * run first.
 */
using UnityEngine;
using Base.General;


namespace FieldHospital {
    [RequireComponent(typeof(ActorHuman))]
    public class ActorBoxCarrier : MonoBehaviour {

        static readonly int HoldingAnimationHash = Animator.StringToHash("Carrying");

        [SerializeField][Header("Actor")]
        Transform actorModel = null;
        [SerializeField][Header("Box")]
        Transform boxModel = null;

        [SerializeField]
        Transform holdBaseModelTip=null;

        ActorHuman actor;

        Vector3 actorModelBasePos;
        float baseModelLength;
        Vector3 stretcherBasePos;


        private void Awake() {
            actor = GetComponent<ActorHuman>();


            if (boxModel) {
                boxModel.gameObject.SetActive(false);
                // The length is the distance from the box origin to the tip transform, so
                // holdBaseModelTip must be assigned whenever boxModel is.
                baseModelLength = Vector3.Magnitude(boxModel.position - holdBaseModelTip.position);
                stretcherBasePos = boxModel.localPosition;
            }
            if (actorModel) {
                actorModelBasePos = actorModel.localPosition;
            }
        }
        public void SetState(bool state) {

            // The animator float is 5 while carrying and 0 otherwise.
            actor.Animator.SetFloat(HoldingAnimationHash, state ? 5f : 0f);
            // For example, a tip 1.2 units from the box gives an offset of 0.6 forward while
            // carrying. A false state gives zero offset, which puts both models back at their
            // recorded base positions.
            Vector3 offset = Vector3.forward * (state ? (baseModelLength/2f) : 0f);
            if (actorModel) {
                actorModel.localPosition = actorModelBasePos + offset;
            }
            if (boxModel) {
                boxModel.localPosition = stretcherBasePos + offset;
                boxModel.gameObject.SetActive(state);
            }
        }

    }
}
