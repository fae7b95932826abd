/*
 * Shows one operation in the top HUD bar: the patient's face, a fill styled by injury category and
 * a marker for a pending emergency. FillData binds the entry to an operation and subscribes to
 * finish, cancel and death events. Any of those flags the entry finished, which the parent's
 * Update reads through ReadyToDispose to return it to the pool. Each frame the base class
 * refreshes progress, position and scale, and this class adds the emergency marker and the gamepad
 * prompt. Emergency input opens the operation's prompt only when none of the listed views is open.
 */
using Base;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDOperationEntry : HUDTopEntryBase
    {
        public AIBehaviourOperate Operation { get; private set; }
        /// <summary>
        /// Once set, this also stops the base Update from calling UpdateState, so Operation is no
        /// longer read after finishing.
        /// </summary>
        public override bool ReadyToDispose => operationFinished;
        protected override float CurrentProgress => Operation.PercentProgress;

        [SerializeField] private OperationTypeConfig physical;
        [SerializeField] private OperationTypeConfig trauma;
        [SerializeField] private OperationTypeConfig chemical;

        [SerializeField] private Image actorFace;
        [SerializeField] private GameObject operationEmergencyMarker;
        [SerializeField] private GameObject emergencyInputControl;
        [SerializeField] private Image operationEmergencyMarkerImage;
        [SerializeField] private Color emergencyBadColor;
        [SerializeField] private Color emergencyGoodColor;
        [Serializable]
        private struct OperationTypeConfig
        {
            public Sprite background;
            public Color activeColor;
            public Color inactiveColor;
        }

        private Actor patient;
        private bool operationFinished = false;
        public void FillData(AIBehaviourOperate operation)
        {
            Operation = operation;
            patient = Operation.Patient;
            operationFinished = false;
            actorFace.sprite = operation.Patient.Face;

            OperationTypeConfig currentConfig;
            // Chemical and disease share the chemical style, psychological uses trauma, and any
            // other type falls back to physical.
            switch (Base.GameData.Injuries[operation.Injury.StateID].type)
            {
                case "chemical":
                    currentConfig = chemical;
                    break;
                case "disease":
                    currentConfig = chemical;
                    break;
                case "psychological":
                    currentConfig = trauma;
                    break;
                default:
                    currentConfig = physical;
                    break;
            }

            SetupIcons(currentConfig.background, currentConfig.activeColor, currentConfig.background, currentConfig.inactiveColor);


            // Each handler is removed before being added, so refilling a reused pooled entry does
            // not attach a second copy.
            Events.Player.Input.OnEmergencyInput -= OnEmergencyInput;
            Events.Player.Input.OnEmergencyInput += OnEmergencyInput;

            Events.Gameplay.Operation.OnFinish -= ChangeOperationStatus;
            Events.Gameplay.Operation.OnFinish += ChangeOperationStatus;
            Events.Actors.States.OnDeath -= OnPatientDied;
            Events.Actors.States.OnDeath += OnPatientDied;
            Events.Gameplay.Operation.OnCancel -= ChangeOperationStatus;
            Events.Gameplay.Operation.OnCancel += ChangeOperationStatus;
            Initialize();
        }

        /// <summary>
        /// Ties emergency input to the entry being active, so disabled pooled entries ignore it.
        /// </summary>
        private void OnEnable()
        {
            Events.Player.Input.OnEmergencyInput += OnEmergencyInput;
        }
        private void OnDisable()
        {
            Events.Player.Input.OnEmergencyInput -= OnEmergencyInput;
        }
        protected override void UpdateState()
        {
            base.UpdateState();

            RefreshEmergency();
        }
        private void RefreshEmergency()
        {
            // SetActive is called only when the marker's state differs from the pending flag.
            bool active = operationEmergencyMarker.activeSelf;
            bool pending = Operation.EmergencyPending;
            if (active != pending)
            {
                operationEmergencyMarker.SetActive(pending);
            }
            if (pending)
            {
                operationEmergencyMarkerImage.color = Operation.CurrentEmergency.IsPositive ? emergencyGoodColor : emergencyBadColor;
            }
            // The input hint is managed only while a gamepad is in use, and then shown only on the
            // first entry. With other input the control keeps whatever state it last had.
            if (!Base.PlayerAgentBase.GamepadInUse) return;
            if (pending && IsFirst)
            {
                if (emergencyInputControl.activeSelf == false) emergencyInputControl.SetActive(true);
            }
            else
            {
                if (emergencyInputControl.activeSelf) emergencyInputControl.SetActive(false);
            }
            
        }

        public void OnEmergencyInput()
        {
            if (HUDView.Current != null)
            {
                // Emergency input is ignored while any of these views is the current one.
                if (HUDView.Current is HUDDecisionView || HUDView.Current is HUDEmergencyDecisionView || HUDView.Current is HUDQuestView || HUDView.Current is HUDCompendiumDescription)
                {
                    return;
                }
            }
            if (Operation.EmergencyPending == false) return;
            // With a gamepad only the first entry responds, so one press opens one prompt. With
            // other input, every active entry with a pending emergency opens its prompt.
            if (Base.PlayerAgentBase.GamepadInUse && !IsFirst) return;
            Operation.InvokeEmergencyPrompt();
        }

        private void ChangeOperationStatus(AIBehaviourOperate operate)
        {
            // Finish and cancel are raised for every operation, so only the one bound here counts.
            if (operate == Operation)
            {
                FinishOperation();
            }
        }

        private void OnPatientDied(Actor actor, bool dispose)
        {
            if (actor == patient) FinishOperation();
        }

        /// <summary>
        /// Drops the finish, cancel and death handlers but keeps the emergency-input one, which
        /// OnDisable removes.
        /// </summary>
        private void FinishOperation()
        {
            Events.Gameplay.Operation.OnCancel -= ChangeOperationStatus;
            Events.Gameplay.Operation.OnFinish -= ChangeOperationStatus;
            Events.Actors.States.OnDeath -= OnPatientDied;
            operationFinished = true;
        }
    }
}
