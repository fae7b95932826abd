/*
 * Drives the paused decision screen for one wounded patient, opened as a file that can be stamped
 * for operation, rejection or amputation. On activation it clears the open patient, subscribes to
 * wound-identify and AI-behaviour events, hides every child view element and reloads the patient
 * and doctor lists. AssignActor pushes the patient to every child IViewElement, either at once or,
 * when swapping between two patients, after the switch animation finishes. The stamp methods write
 * decision params on the patient and then refresh the file and the patient list. Becoming current
 * pauses and locks game speed, and losing focus undoes both in reverse order.
 */
using System.Collections;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDGoverningDecisionView : HUDView
    {
        /// <summary>
        /// Used both as the animator trigger and as the state tag ChangeFile waits for, so the
        /// switch state must carry this tag.
        /// </summary>
        private const string TriggerSwitchFile = "Switch";
        /// <summary>
        /// Tag of the state reached once the new file is open; the patient data is swapped only
        /// after this state is seen.
        /// </summary>
        private const string TriggerOpenedFile = "Idle";

        [SerializeField] private Animator viewAnimator = null;
        [SerializeField] private HUDControllableElement defaultStamp = null;

        /// <summary>
        /// Every child component implementing IViewElement&lt;ActorHuman&gt;, inactive ones
        /// included, so hidden elements still receive the patient.
        /// </summary>
        private IEnumerable<IViewElement<ActorHuman>> hudElements = null;

        /// <summary>
        /// The helper is taken from this GameObject; the file, card and doctor managers come from
        /// children.
        /// </summary>
        private HUDGoverningHelper governingHelper = null;
        private HUDGoverningFile governingFile = null;
        private HUDGoverningPatientCardsManager patientCards = null;
        private HUDGoverningDoctorsManager doctorCards = null;

        /// <summary>
        /// The patient whose file is open; null means no file. The stamp methods and cancel input
        /// act on it.
        /// </summary>
        private ActorHuman actor;

        private void Awake()
        {
            hudElements = GetComponentsInChildren<IViewElement<ActorHuman>>(true);
            governingHelper = this.GetComponent<HUDGoverningHelper>();
            governingFile = this.GetComponentInChildren<HUDGoverningFile>();
            patientCards = this.GetComponentInChildren<HUDGoverningPatientCardsManager>();
            doctorCards = this.GetComponentInChildren<HUDGoverningDoctorsManager>();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Cancel is reported as handled only while a file is open, so it closes the file
            // first.
            RegisterSelfAction(INPT_Cancel, OnCancelInner);
        }

        protected override void OnActivate()
        {
            // Starting from null shows the empty file and moves focus to DefaultControl.
            AssignActor(null);

            // Removed in OnDeactivate; the two must stay paired or handlers pile up across
            // activations.
            Events.Gameplay.Wounded.OnIdentify += OnWoundedIdentified;
            Events.Player.Controls.OnAIBehaviourCreated += OnAIBehaviourCreated;

            // Close file for instant swap
            foreach (var viewElement in hudElements)
                viewElement.ToggleVisuals(false);

            patientCards.ReloadPatients();
            doctorCards.ReloadDoctors();
        
            SceneAudioManager.Play2DSound("UI_Governing_BookPaperMove");
        }

        protected override void OnDeactivate()
        {
            Events.Gameplay.Wounded.OnIdentify -= OnWoundedIdentified;
            Events.Player.Controls.OnAIBehaviourCreated -= OnAIBehaviourCreated;
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            GameSpeedManager.Pause(GameSpeedManager.PauseType.IMPORTANT, false);
            // The lock is keyed on this view and released in OnStopBeingCurrent with the same key.
            GameSpeedManager.Lock(this);
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            // Unlock runs before Unpause, the reverse of the order in OnBecomeCurrent.
            GameSpeedManager.Unlock(this);
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.IMPORTANT);
        }

        private void OnWoundedIdentified(ActorHuman wounded)
        {
            Refresh();
            this.patientCards.ReloadPatients();
        }

        private void OnAIBehaviourCreated(AIBehaviour behaviour)
        {
            // Only player 0's behaviours of type Operate refresh the screen.
            if (behaviour.Owner != 0) return;
            if (behaviour.Type != BehaviourType.Operate) return;
            Refresh();
        }

        public void AssignActor(ActorHuman actor)
        {
            // The animated path runs only when an open patient is replaced by a different one.
            // Opening from empty, closing to null and reassigning the same patient update at once,
            // which StampAmputation relies on to redraw.
            if (this.actor && actor && this.actor != actor)
            {
                // IMPORTANT: Only do the coroutine stuff if switching between actors
                StartCoroutine(ChangeFile(actor));
            }
            else
            {
                this.actor = actor;

                foreach (var viewElement in hudElements)
                    viewElement.UpdateVisuals(actor);
            }

            // Focus changes immediately, even while the coroutine is still waiting on the
            // animation.
            if (actor) defaultStamp.ForceSelect();
            else DefaultControl.ForceSelect();
        }

        private IEnumerator ChangeFile(ActorHuman newActor)
        {
            // Reset before set so a trigger still pending from an earlier swap does not fire the
            // animation twice.
            viewAnimator.ResetTrigger(TriggerSwitchFile);
            viewAnimator.SetTrigger(TriggerSwitchFile);

            // If the animator never reaches both tags in turn, the coroutine never ends and the
            // old patient stays assigned.
            yield return new WaitUntil(() => viewAnimator.GetCurrentAnimatorStateInfo(0).IsTag(TriggerSwitchFile));
            yield return new WaitUntil(() => viewAnimator.GetCurrentAnimatorStateInfo(0).IsTag(TriggerOpenedFile));

            // Until this point the stamp methods still act on the previous patient.
            actor = newActor;

            foreach (var viewElement in hudElements)
                viewElement.UpdateVisuals(newActor);
        }

        #region Effect of File Stamping
        /// <summary>
        /// Charges player 0 the total cost in the medicine type the wound needs, such as a base
        /// cost of 5 with an amputation reduction of 2 taking 3 units.
        /// </summary>
        private void ProcessInitialOperationEffects()
        {
            var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);

            var baseCost = governingHelper.GetTotalHealingCost(actor);
            var medicineType = governingHelper.GetMedicineRequired(actor);
            player.Resources[medicineType] -= baseCost;
        }
        #endregion

        protected override void OnRefresh()
        {
        }

        #region Rejecting from HUD
        private bool OnCancelInner(InputAction.CallbackContext context)
        {
            // Only the performed phase counts, so one press acts once.
            if (!context.performed) return false;
            if (actor != null)
            {
                AssignActor(null);
                return true;
            }
            return false;
        }

        public void StampRejection()
        {
            if (!actor) return;
            // 0 means undecided; any earlier decision blocks a new stamp.
            if ((int) actor.GetParam("ready_for_operation") != 0) return;

            // The value -1 makes HUDGoverningFile show the deny stamp on the closed file.
            actor.SetParamModifier("ready_for_operation", -1);
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");

            // Showing the closed side is what makes the file read the new decision and display its
            // stamp.
            governingFile.ToggleVisuals(false);

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");

            patientCards.ReloadPatients();

        }

        public void StampOperation()
        {
            if (!actor) return;
            if ((int) actor.GetParam("ready_for_operation") != 0) return;
            // Besides the undecided check, CanOperate requires enough of the matching medicine.
            if (!governingHelper.CanOperate(actor)) return;

            actor.SetParamModifier("ready_for_operation", 1);
            Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");

            // Medicine is charged once, at the moment of stamping, after the decision is written.
            ProcessInitialOperationEffects();

            governingFile.ToggleVisuals(false);

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");

            patientCards.ReloadPatients();
        }

        public void StampAmputation()
        {
            if (!actor) return;
            // The amputation mark is applied once; later calls return early.
            if (actor.GetParam("operation_amputation") > 0) return;
            if (!governingHelper.AnyDoctorCanAmputate()) return;

            actor.SetParamModifier("operation_amputation", 1);

            var amputateModifier = GameConsts.Int("amputation_time_reduction");
            actor.SetParamModifier("operation_time_mod", amputateModifier);

            // Reassigning the same patient takes the immediate path, so every view element redraws
            // with the new cost and time modifiers.
            AssignActor(actor); // Refresh paperdoll
            // The file stays on its open side because the operate or reject decision is still
            // pending.
            governingFile.ToggleVisuals(true);

            SceneAudioManager.Play2DSound("UI_Governing_BookStamp");
        }
        #endregion
    }
}
