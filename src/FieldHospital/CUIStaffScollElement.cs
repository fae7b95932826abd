/*
 * A staff row in the list. When an actor is assigned, it fills the name, assignment, partner and
 * status, then keeps the status and progress current by calling the shared UpdateStatus every
 * frame. Selecting the row sends its actor to the owning staff subview's profile.
 */
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIStaffScollElement : HUDScrollElementActor
    {
        [SerializeField] private TMP_Text actorName;
        [SerializeField] private TMP_Text assignment;
        [SerializeField] private TMP_Text partner;
        [SerializeField] private GameObject progressBar;
        [SerializeField] private Image progressFill;
        [SerializeField] private TMP_Text mainDescription;
        [SerializeField] private TMP_Text descriptionOnBar;
        [SerializeField] private GameObject selectionMarker;

        /// <summary>
        /// Parent subview reached through the scroll view; the cast yields null if the parent is
        /// some other view type.
        /// </summary>
        private CUIStaffListSubview ListStaff => ParentScrollView.ParentView as CUIStaffListSubview;

        protected override void OnActorAssigned()
        {
            base.OnActorAssigned();
            FillData();
        }

        private void FillData()
        {
            actorName.SetText(Human.ToStringShort());

            // Assignment
            ActorSideDataWorker staffAssigned = Human.GetSideData<ActorSideDataWorker>();

            if (staffAssigned)
            {
                // Worker is assigned to a building
                string id = staffAssigned.AssignedBuildingType;
                string building = "";

                // The building name is first looked up directly from the assigned building type,
                // then through the matching tier-less building entry's name key.
                if(!GameData.Lang.TryGetValue(id, out building))
                {
                    // Try the de-tiered version
                    string tierless = GameData.Buildings.GetMatch("id_no_tier", id);

                    if (!string.IsNullOrEmpty(tierless))
                        building = GameData.Lang[GameData.Buildings[tierless].building_name_lockit];
                }

                assignment.SetText(building);
                
                // Special way to show partner
                ActorSideDataMedicTeam staffMedic = staffAssigned as ActorSideDataMedicTeam;

                // The partner text is set only for medic team workers that have a partner.
                if (staffMedic != null && staffMedic.Partner != null)
                    partner.SetText(staffMedic.Partner.ToStringShort());
            }
            else if (Human.IsJob("scout"))
            {
                // Unassigned scouts hide the whole assignment row instead of showing a ward.
                assignment.transform.parent.gameObject.SetActive(false);
            }
            else if (Human.IsJob("doctor_spec_chemical"))
            {
                assignment.SetText(GameData.Lang["HUD_Hospital_ChemWard"]);
            }
            else if (Human.IsJob("doctor_spec_psychological"))
            {
                assignment.SetText(GameData.Lang["HUD_Hospital_PsychWard"]);
            }
            else
            {
                // Other unassigned staff fall back to the surgery ward label.
                assignment.SetText(GameData.Lang["HUD_Hospital_SurgeryWard"]);
            }

            CUIStaffListSubview.UpdateStatus(Human, mainDescription, progressBar, progressFill, descriptionOnBar);
        }

        private void Update()
        {
            CUIStaffListSubview.UpdateStatus(Human, mainDescription, progressBar, progressFill, descriptionOnBar);
        }

        private void OnDisable()
        {
            // Hides the marker when the row is disabled, so a pooled row reused later starts
            // unmarked.
            ToggleSelectionMarker(false);
        }

        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);
            // Shows this row's actor in the parent subview's profile panel.
            ListStaff.RefreshProfile(Human);
        }

        public void ToggleSelectionMarker(bool state)
        {
            selectionMarker.SetActive(state);
        }
    }
}
