/*
 * A HUD card for a patient in rehab. AssignPatient stores the patient and fills the name, face and
 * job icon, and every Update redraws progress from the patient's rehab state time. While the
 * patient is being carried, the progress bar is hidden. ShouldBeBefore decides ordering against
 * other cards, and disposing the card clears the patient.
 */
using System;
using Base;
using Base.Events;
using UnityEngine;

namespace FieldHospital
{
    public class HUDPatientRehabCard : HUDCard
    {
        public ActorHuman Patient { get; private set; }

        public float IdentificationTime { get; private set; }

        public override object Context => Patient;

        private HUDAdmissionPatientsSubview PatientsParent => CardParent as HUDAdmissionPatientsSubview;

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void OnDispose()
        {
            Patient = null;
        }

        protected override void Update()
        {
            base.Update();
            SetProgress(Patient.GetStateTimePercent("rehab"), Patient.GetStateRemainingTime("rehab"));
            CheckStatus();
        }

        public void AssignPatient(ActorHuman patient)
        {
            Patient = patient;
            cardName.SetText(patient.ToStringShort(), true);
            cardBackground.sprite = patient.Face;
            cardIcon.sprite = IconContainer.FindIcon(GameData.Units[Patient.Job].icon);
        }

        protected override bool ShouldBeBefore(HUDCard other)
        {
            // Returns false only for a HUDPatientCard whose patient has more health; another card
            // at 0.8 against this card's 0.5 goes first, and any other card sorts after this one.
            if (other is HUDPatientCard card && card.Patient.HealthPercentage > Patient.HealthPercentage)
            {
                return false;
            }
            return true;
        }

        private void CheckStatus()
        {
            if (Patient == null)
            {
                return;
            }

            // A carried patient is not progressing through rehab, so the bar is hidden instead of
            // showing stale time.
            if (Patient.CurrentBehaviour != null && Patient.CurrentBehaviour.Type == BehaviourType.Carry)
            {
                ToggleProgress(false);
                return;
            }

            ToggleProgress(true);
            SetProgress(Patient.GetStateTimePercent("rehab"), Patient.GetStateRemainingTime("rehab"));
        }

        protected override void OnInputPerformed(string id)
        {
        }
    }
}
