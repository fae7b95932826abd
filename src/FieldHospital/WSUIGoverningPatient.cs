/*
 * Runs the governing book view, where the player decides each wounded patient's fate. Activate
 * subscribes to game events, clears and hides every view element, locks game speed and plays a
 * sound; Deactivatge removes the subscriptions and unlocks. AssignActor pushes the current patient
 * to every IViewElement. Switching between two different patients goes through an animator-driven
 * coroutine first. CycleActor steps through the undecided, identified, living wounded, wrapping at
 * both ends. Each stamp checks the patient's params, writes its decision, plays a sound and moves
 * on to the next patient.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;

namespace FieldHospital
{
    public class WSUIGoverningPatient : MonoBehaviour
    {
        private const string TriggerSwitchFile = "Switch";
        private const string TriggerOpenedFile = "Idle";

        [SerializeField]
        private Animator viewAnimator;

        /// <summary>
        /// Collected once in Awake, inactive children included, and every assignment updates all of
        /// them.
        /// </summary>
        private IEnumerable<IViewElement<ActorHuman>> hudElements;

        private HUDGoverningHelper governingHelper;
        private HUDGoverningFile governingFile;
        private HUDGoverningPatientCardsManager patientCards;
        private HUDGoverningDoctorsManager doctorCards;

        private ActorHuman actor;

        private void Awake()
        {
            hudElements = GetComponentsInChildren<IViewElement<ActorHuman>>(true);

            governingHelper = GetComponent<HUDGoverningHelper>();
            governingFile = GetComponentInChildren<HUDGoverningFile>();
            patientCards = GetComponentInChildren<HUDGoverningPatientCardsManager>();
            doctorCards = GetComponentInChildren<HUDGoverningDoctorsManager>();
        }

        /// <summary>
        /// Clears the actor, which pushes null to every element, and then hides them. Deactivatge
        /// undoes the subscriptions and the speed lock made here, so the two calls should be
        /// paired.
        /// </summary>
        public void Activate()
        {
            AssignActor(null);

            Events.Gameplay.Wounded.OnIdentify += OnWoundedIdentified;
            Events.Player.Controls.OnAIBehaviourCreated += OnAIBehaviourCreated;

            foreach (var elem in hudElements)
            {
                elem.ToggleVisuals(false);
            }

            GameSpeedManager.Lock(this);

            SceneAudioManager.Play2DSound("UI_Governing_BookPaperMove");
        }

        public void Deactivatge()
        {
            Events.Gameplay.Wounded.OnIdentify -= OnWoundedIdentified;
            Events.Player.Controls.OnAIBehaviourCreated -= OnAIBehaviourCreated;

            GameSpeedManager.Unlock(this);
        }

        private void OnWoundedIdentified(ActorHuman wounded)
        {
        }

        private void OnAIBehaviourCreated(AIBehaviour behaviour)
        {
            if (behaviour.Owner != 0)
                return;
        }

        public void CycleActor(int delta)
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            IEnumerable<ActorHuman> availableActors = player.WoundedActors.Container;

            List<ActorHuman> cache = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

            foreach (var patient in availableActors)
            {
                // A candidate has an identified wound, no decision yet (ready_for_operation 0) and
                // is not a cadaver.
                if ((int)patient.GetParam("wound_identified") == 1 && (int)patient.GetParam("ready_for_operation") == 0 && !patient.HasState("cadaver"))
                {
                    cache.Add(patient);
                }
            }

            ActorHuman newActor = null;

            if (cache.Count > 0)
            {
                // The index wraps at both ends, but not as a modulo. With 3 candidates and the
                // actor at index 2, delta 1 gives 3, which wraps to 0. No actor, or an actor no
                // longer listed, starts from -1, so delta 1 gives 0 and delta -1 gives the last
                // candidate.
                int newIndex = (actor == null ? -1 : cache.IndexOf(actor)) + delta;

                if (newIndex >= cache.Count)
                {
                    newIndex = 0;
                }
                else if (newIndex < 0)
                {
                    newIndex = cache.Count - 1;
                }

                newActor = cache[newIndex];
            }

            // The pooled list goes back before assignment. With no candidates the current actor
            // stays, but the player's selection is still cleared.
            ObjectPool.ReturnToGenericPool(cache);

            if (newActor)
                AssignActor(newActor);

            player.Selection.ClearSelection();
        }

        public void AssignActor(ActorHuman actor)
        {
            // Only a switch between two different patients is animated; null, a first assignment
            // or the same patient update immediately.
            if (this.actor && actor && this.actor != actor)
                StartCoroutine(ChangeFile(actor));
            else
            {
                this.actor = actor;

                foreach (var elem in hudElements)
                {
                    elem.UpdateVisuals(actor);
                }
            }
        }

        private IEnumerator ChangeFile(ActorHuman newActor)
        {
            if (viewAnimator)
            {
                viewAnimator.ResetTrigger(TriggerSwitchFile);
                viewAnimator.SetTrigger(TriggerSwitchFile);

                // Waiting for the Switch-tagged state first stops the Idle check from passing at
                // once, since the view is idle before the transition starts. The actor field holds
                // the old patient until Idle is reached; without an animator, the update happens
                // within the same call.
                yield return new WaitUntil(() => viewAnimator.GetCurrentAnimatorStateInfo(0).IsTag(TriggerSwitchFile));

                yield return new WaitUntil(() => viewAnimator.GetCurrentAnimatorStateInfo(0).IsTag(TriggerOpenedFile));
            }

            actor = newActor;

            foreach (var elem in hudElements)
            {
                elem.UpdateVisuals(newActor);
            }
        }

        private void ProcessInitialOperationEffects()
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);

            // Deducts the total healing cost from the resource the helper names as the required
            // medicine.
            int cost = governingHelper.GetTotalHealingCost(actor);

            player.Resources[governingHelper.GetMedicineRequired(actor)] -= cost;
        }

        /// <summary>
        /// Reacts only in the performed phase, and returns true only when it cleared an assigned
        /// patient.
        /// </summary>
        private bool OnCancelInner(InputAction.CallbackContext context)
        {
            if (!context.performed)
                return false;

            if (actor != null)
            {
                AssignActor(null);
                return true;
            }

            return false;
        }

        public void StampRejection()
        {
            if (!actor)
                return;

            // Only undecided patients can be stamped. Rejection sets -1 and operation sets 1, and
            // both fire the same admission fate event.
            if ((int)actor.GetParam("ready_for_operation") != 0)
                return;

            actor.SetParamModifier("ready_for_operation", -1);
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");

            CycleActor(1);
        }

        public void StampOperation()
        {
            if (!actor)
                return;

            if ((int)actor.GetParam("ready_for_operation") != 0)
                return;

            // Resources are charged only after CanOperate passes and the param has been set.
            if (!governingHelper.CanOperate(actor))
                return;

            actor.SetParamModifier("ready_for_operation", 1);
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");

            ProcessInitialOperationEffects();

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");

            CycleActor(1);
        }

        public void StampAmputation()
        {
            if (!actor)
                return;

            // Amputation leaves ready_for_operation untouched, so the patient stays in the cycle
            // list. Passing the same actor to AssignActor refreshes the visuals immediately before
            // moving on.
            if (actor.GetParam("operation_amputation") > 0)
                return;

            if (!governingHelper.AnyDoctorCanAmputate())
                return;

            actor.SetParamModifier("operation_amputation", 1);

            int timeMod = GameConsts.Int("amputation_time_reduction");
            actor.SetParamModifier("operation_time_mod", timeMod);

            AssignActor(actor);

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");

            CycleActor(1);
        }
    }
}
