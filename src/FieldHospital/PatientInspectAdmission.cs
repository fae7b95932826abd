/*
 * Admission-table version of the patient inspector. It places the queued patient's base model on a
 * stretcher or a chair and starts an animation that matches the patient's first healable injury.
 * It also gives the model voice lines and a voice type, and fills the card details embedded in
 * this object. Details are refreshed only while the admission table is inspecting. Dispose hides
 * both stretcher and chair, and OnDisposeModel clears the sitting and lying bools that were set
 * when the model was placed.
 */
using Base;
using FMODUnity;
using UnityEngine;
using static Base.GameData;

namespace FieldHospital
{
    /// <summary>
    /// Patient inspect class for admission table.
    /// </summary>
    public class PatientInspectAdmission : PatientInspect
    {
        // Variables
        [SerializeField] private Transform stretcher;
        [SerializeField] private Transform chair;
        [SerializeField] private AdmissionPatientCard.CardDetails patientCard;
        /// <summary>
        /// The hashes are computed once for all instances. The names must match the parameters in
        /// the model's animator controller.
        /// </summary>
        protected static int _sittingHash = Animator.StringToHash("Sitting");
        protected static int _hypnosisHash = Animator.StringToHash("Hypnosis");
        protected static int _lyingHash = Animator.StringToHash("LyingCarried");
        protected static int _inPainHash = Animator.StringToHash("InPain");
        protected static int _hallucinatingHash = Animator.StringToHash("Hallucinating");
        protected static int _troubleBreathingHash = Animator.StringToHash("TroubleBreathing");
        protected static int _vomitingHash = Animator.StringToHash("Vomiting");

        public override void Awake()
        {
            base.Awake();
            // The card's starting position is saved in Awake, before any data is shown on it.
            patientCard.SaveOriginalPos();
        }

        // Methods
        public override void RefreshData()
        {
            // The card is refreshed first. If it still holds a patient, that patient goes through
            // ShowDetails again, and no focus feedback fires because the patient is unchanged.
            if (CanShowDetails() && patientCard != null)
            {
                patientCard.RefreshData(true);
                if (patientCard.Patient)
                {
                    ShowDetails(patientCard.Patient);
                }
            }
        }

        /// <summary>
        /// Method checks if Admission Table UI is active.
        /// </summary>
        protected override bool CanShowDetails()
        {
            return MonoSingleton<AdmissionTableManager>.Instance.CurrentlyInspecting;
        }

        /// <summary>
        /// Admission Table method - get the base model of the queued patient for display.
        /// </summary>
        protected override PoolableObject GetReplacementModel()
        {
            return ActorModelsContainer.FindBaseModel(_queuedPatient);
        }

        /// <summary>
        /// Put the actor on the table and set its animation.
        /// </summary>
        protected override void ProcessActorAnimations()
        {
            string workingStateID = _queuedPatient.GetFirstHealableState().StateID;
            // Only state "psychological_2" uses the chair. Every other state, including other
            // psychological ones, uses the stretcher.
            bool isChairNeeded = workingStateID == "psychological_2";

            // Figure out active transform.
            Transform activeTransform = isChairNeeded ? chair : stretcher;
            stretcher.gameObject.SetActive(!isChairNeeded);
            chair.gameObject.SetActive(isChairNeeded);

            // Set reference frame to new parent.
            _displayedPatientModel.transform.SetParent(activeTransform);
            _displayedPatientModel.transform.LocalReset();
            _displayedPatientModel.transform.localScale = _modelScale;

            // Set model's animation.
            SetAnimation(isChairNeeded, workingStateID);

            // Set voices
            string[] verses = Singleton<ActorVerseManager>.Instance.GetRandomVerse(Injuries[workingStateID].type, Injuries[workingStateID].tier_int, _queuedPatient.GetAge() <= 35);
            // The verse is chosen by injury type, tier and whether the patient is 35 or younger.
            // When none is returned, the model keeps the verses it already had.
            if (verses != null)
            {
                _displayedPatientModel.SetVerses(verses);   
            }
            // The "voiceType" parameter is truncated to an int.
            _displayedPatientModel.voiceType = (int) _queuedPatient.GetParam("voiceType"); // Voices
        }

        private void SetAnimation(bool isChairNeeded, string injury)
        {
            if (isChairNeeded)
            {
                _displayedPatientModel.Animator.SetBool(_sittingHash, true);
                _displayedPatientModel.Animator.SetTrigger(_hypnosisHash);
            }
            else
            {
                _displayedPatientModel.Animator.SetBool(_lyingHash, true);
                // For example, "chemical_2" plays Vomiting and "chemical_1" plays
                // TroubleBreathing. An ID matching none of the three words, such as a disease,
                // gets only the lying pose and no trigger.
                if (injury.Contains("physical"))
                {
                    _displayedPatientModel.Animator.SetTrigger(_inPainHash);
                }
                else if (injury.Contains("psychological"))
                {
                    _displayedPatientModel.Animator.SetTrigger(_hallucinatingHash);
                }
                else if (injury.Contains("chemical"))
                {
                    if (injury.EndsWith("2"))
                    {
                        _displayedPatientModel.Animator.SetTrigger(_vomitingHash);
                    }
                    else
                    {
                        _displayedPatientModel.Animator.SetTrigger(_troubleBreathingHash);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns data to card.
        /// </summary>
        public override void ShowDetails(ActorHuman patient)
        {
            base.ShowDetails(patient);
            // The check runs before SetData replaces the card's patient, so the "on_focus"
            // feedback fires only when a new patient is shown. It is also skipped while the rehab
            // table is active.
            if (patientCard.Patient != patient && !MonoSingleton<RehabTableManager>.Instance.IsActive)
            {
                Events.Gameplay.Wounded.OnFeedback.Invoke(patient, null, "on_focus", true);
            }
            patientCard.SetData(patient, true, true, false);
        }

        public override void Dispose()
        {
            base.Dispose();
            stretcher.gameObject.SetActive(false);
            chair.gameObject.SetActive(false);
        }

        protected override void OnDisposeModel()
        {
            // Both pose bools are cleared, so the next placement of this model starts from neither
            // sitting nor lying.
            _displayedPatientModel.Animator.SetBool(_sittingHash, false);
            _displayedPatientModel.Animator.SetBool(_lyingHash, false);
        }
    }
}
