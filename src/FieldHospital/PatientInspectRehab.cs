/*
 * Patient file used in rehab: details are always allowed, and each ShowDetails also fills the
 * rehab card and turns inspection on, while HideDetails turns it off. While inspection is off,
 * CurrentlyInspected is null, which stops this class's Update from scrolling or advancing the
 * card's progress. The model hooks do nothing.
 */
using FMODUnity;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static FieldHospital.HUDGoverningDoctorsManager;

namespace FieldHospital
{
    public class PatientInspectRehab : PatientInspect
    {
        [SerializeField]
        private RehabPatientCard.CardDetails card;

        private bool inspectEnabled;

        public override ActorHuman CurrentlyInspected => inspectEnabled ? base.CurrentlyInspected : null;

        protected override bool CanShowDetails()
        {
            return true;
        }

        /// <summary>
        /// Refreshes the card first, then redraws the details from the card's patient when it has
        /// one.
        /// </summary>
        public override void RefreshData()
        {
            if (CanShowDetails() && card != null)
            {
                card.RefreshData();
                if(card.Patient)
                {
                    ShowDetails(card.Patient);
                }
            }
        }

        protected override void OnDisposeModel()
        {
        }

        protected override PoolableObject GetReplacementModel()
        {
            return null;
        }

        protected override void ProcessActorAnimations()
        {
        }

        public override void ShowDetails(ActorHuman patient)
        {
            base.ShowDetails(patient);

            inspectEnabled = true;

            card.SetData(patient);
        }

        public override void HideDetails()
        {
            base.HideDetails();

            inspectEnabled = false;
        }

        private void Update()
        {
            if (CurrentlyInspected == null)
                return;

            CheckScroll();
            card.UpdateProgress();
        }
    }
}
