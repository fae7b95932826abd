/*
 * Card for one wounded patient in the admission list. AssignPatient fills the name, wound text and
 * icon, portrait and job icon. Every frame, Update then shows identification progress, health, or
 * no progress while the patient is being carried. ShouldBeBefore orders cards by injury tier,
 * highest first, then by name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

using TMPro;

using Base;

namespace FieldHospital
{
    public class HUDPatientCard : HUDCard
    {
        public ActorHuman Patient { get; private set; }
        public float IdentificationTime { get; private set; }

        [SerializeField]
        private TMP_Text woundInfo;
        [SerializeField]
        private Image woundInfoIcon;

        /// <summary>
        /// Full identification duration from game config, read in Initialize and scaled by the
        /// remaining progress.
        /// </summary>
        private int totalIndentifyTime;

        public override object Context { get { return Patient; } }

        private HUDAdmissionPatientsSubview PatientsParent { get { return CardParent as HUDAdmissionPatientsSubview; } }

        #region HUD Overrides

        public override void Initialize()
        {
            base.Initialize();

            totalIndentifyTime = GameData.Etc.wound_identify.time_int;
        }

        protected override void OnDispose()
        {
            Patient = null;
        }

        protected override void Update()
        {
            base.Update();
            
            CheckStatus();
        }

        #endregion

        #region Main Code

        public void AssignPatient(ActorHuman patient)
        {
            this.Patient = patient;

            cardName.SetText(patient.ToStringShort());

            var state = Patient.GetFirstHealableState();
            string stateID = state == null ? null : state.StateID;
            if (stateID != null)
            {
                woundInfo.SetText(GameData.Lang[stateID]);
                woundInfoIcon.sprite = IconContainer.FindWoundIcon(stateID);
            }
            // Wound text and icon are hidden when the patient has no healable state.
            woundInfo.enabled = stateID != null;
            woundInfoIcon.enabled = stateID != null;

            cardBackground.sprite = patient.Face;
            // The job icon is looked up through the unit entry for the patient's job.
            cardIcon.sprite = IconContainer.FindIcon(GameData.Units[Patient.Job].icon);
        }

        protected override bool ShouldBeBefore(HUDCard other)
        {
            var otherPatient = other as HUDPatientCard;
            // Cards that aren't patient cards go after this one.
            if (otherPatient == null)
            {
                return true;
            }

            var woundState = Patient.GetFirstHealableState();
            var otherWoundState = otherPatient.Patient.GetFirstHealableState();
            string woundA = woundState == null ? null : woundState.StateID;
            string woundB = otherWoundState == null ? null : otherWoundState.StateID;

            // A missing healable state counts as tier -1, so such patients sort after any injured
            // one. Tier 3 comes before tier 1; equal tiers fall back to alphabetical order of
            // short names via string.CompareTo.
            int tierA = woundA == null ? -1 : GameData.Injuries[woundA].tier_int;
            int tierB = woundB == null ? -1 : GameData.Injuries[woundB].tier_int;
            if (tierA != tierB)
            {
                return tierA > tierB;
            }

            return Patient.ToStringShort().CompareTo(otherPatient.Patient.ToStringShort()) < 0;
        }

        private void CheckStatus()
        {
            // Nothing is shown until a patient is assigned, or after OnDispose clears it.
            if (Patient == null)
            {
                return;
            }
            
            // Carried patients show no progress bar.
            if (Patient.CurrentBehaviour != null && Patient.CurrentBehaviour.Type == BehaviourType.Carry)
            {
                ToggleProgress(false);
                return;
            }

            ToggleProgress(true);

            if (Patient.CurrentBehaviour != null && Patient.CurrentBehaviour.Type == BehaviourType.IdentifyWounded)
            {
                float progress = (Patient.CurrentBehaviour as AIBehaviourIdentifyWounded).Progress;
                // Remaining time is total × (1 − progress); a total of 60 at 0.25 progress gives
                // 45, truncated to int for display.
                IdentificationTime = totalIndentifyTime * (1f - progress);
                SetProgress(progress, (int)IdentificationTime);
            }
            else
            {
                // Otherwise the bar shows the patient's health percentage.
                SetProgress(Patient.HealthPercentage);
            }
        }

        protected override void OnInputPerformed(string id)
        {
        }

        #endregion
    }
}
