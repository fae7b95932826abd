/*
 * Details panel for one admitted patient, filled by AssignPatient and torn down on deactivation.
 * AssignPatient sets the face, name, rank markers and wound icon, then takes medical history rows
 * and trait widgets from the object pool and parents them under the panel; the patients subview
 * calls it just before it activates this view. While a patient is set, Update re-reads the health
 * icon every frame and scrolls the history by the last scroll input. OnDeactivate hands every
 * pooled element back and clears the patient, so the next AssignPatient starts from empty lists.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Base;

using _System = System.Object;
using static UnityEngine.Object;

namespace FieldHospital
{
    public class HUDAdmissionPatientDetails : HUDView, IActorTraitView
    {
        [Header("Patient Details")]

        [SerializeField]
        private Image face;

        [SerializeField]
        private TMP_Text subHeader;

        [SerializeField]
        private TMP_Text actorName;

        [SerializeField]
        private GameObject[] rankMarkers;

        [SerializeField]
        private Image healthStateMarker;

        [SerializeField]
        private Image woundTypeMarker;

        [Header("Medical History")]

        [SerializeField]
        private Transform medicalHistoryParent;

        [SerializeField]
        private string medicalHistoryEntryPool;

        [Header("Traits")]

        [SerializeField]
        private HorizontalLayoutGroup traitsMain;

        [SerializeField]
        private Transform[] traitsParents;

        [SerializeField]
        private Transform traitsPreviewParent;

        [SerializeField]
        private string traitPool;

        [SerializeField]
        private string traitHoverPool;

        /// <summary>
        /// Trait widgets currently on screen, taken from traitPool; DisposeTraits disposes each one
        /// and empties the list.
        /// </summary>
        public List<HUDActorTrait> _traits { get; private set; } = new List<HUDActorTrait>(10);
        public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);

        /// <summary>
        /// Hover popup for the trait currently pointed at, or null; the field holds one popup at a
        /// time.
        /// </summary>
        public HUDActorTraitHover _lastHoveredTrait { get; private set; }

        /// <summary>
        /// Units per second of unscaled time, multiplied by the scroll axis value.
        /// </summary>
        private const float SCROLL_SPEED = 1000f;

        /// <summary>
        /// Vertical scroll value from the latest Scroll2 callback; it keeps being applied every
        /// frame until another callback overwrites it.
        /// </summary>
        private float _scrollInput;

        /// <summary>
        /// Patient being shown; null means no patient is assigned and Update does nothing.
        /// </summary>
        private ActorHuman patient;
        private List<HUDOperationPatientHistoryElement> _medicalHistoryElements = new List<HUDOperationPatientHistoryElement>();

        /// <summary>
        /// Parent view this panel returns to; it is null if the nested parent is another type.
        /// </summary>
        private HUDAdmissionPatientsSubview PatientsSubview { get { return NestedSubviewParent as HUDAdmissionPatientsSubview; } }

        #region HUD Overrides

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
            // Pooled history rows are handed back before the list is cleared, because
            // AssignPatient adds to the list without removing old rows.
            foreach (var item in _medicalHistoryElements)
            {
                ObjectPool.ReturnToPool(item);
            }
            _medicalHistoryElements.Clear();
            DisposeTraits();

            // Clearing the patient stops Update from refreshing health or scrolling while the
            // panel is inactive.
            patient = null;
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            patient = null;
        }

        protected override void Update()
        {
            base.Update();

            if (patient == null)
            {
                return;
            }

            RefreshActorHP();

            // With no scroll input, the history list is not moved.
            if (Mathf.Approximately(_scrollInput, 0f))
            {
                return;
            }

            // Moves the history parent in world space; unscaled delta time keeps the speed
            // independent of Time.timeScale. Example: input 0.5 over a 0.02 s frame moves it up by
            // 0.5 × 0.02 × 1000 = 10 units.
            medicalHistoryParent.transform.position += Vector3.up * _scrollInput * Time.unscaledDeltaTime * SCROLL_SPEED;
        }

        #endregion

        #region Main Code

        /// <summary>
        /// Fills the panel for a new patient. It expects OnDeactivate to have returned the previous
        /// patient's rows and traits, since nothing here removes them.
        /// </summary>
        public void AssignPatient(ActorHuman patient)
        {
            this.patient = patient;
            this.face.sprite = patient.Face;
            this.subHeader.SetText(patient.ToStringShort());
            this.actorName.SetText(patient.ToStringShort());
            
            // Marker i is shown when Tier is at least i. Tier 2 lights markers 0, 1 and 2, and
            // marker 0 is lit for any non-negative tier.
            for (int i = 0; i < rankMarkers.Length; i++)
            {
                rankMarkers[i].SetActive(patient.Tier >= i);
            }

            // The wound icon comes from the ID of the first healable state.
            this.woundTypeMarker.sprite = IconContainer.FindWoundIcon(patient.GetFirstHealableState().StateID);

            PopulateMedicalHistory();
            PopulateTraits();

            // The health icon is set at once so the panel is correct before the first Update.
            RefreshActorHP();
        }

        private void RefreshActorHP()
        {
            // Health is divided by Actor.STAT_RESOLUTION before the icon lookup; the sprite is
            // reassigned only when the lookup returns a different one.
            var sprite = IconContainer.FindHealthStateIcon(patient.Health / Actor.STAT_RESOLUTION);
            if (healthStateMarker.sprite != sprite)
            {
                healthStateMarker.sprite = sprite;
            }
        }

        private void PopulateMedicalHistory()
        {
            foreach (var item in patient.History)
            {
                // Each history entry gets its own pooled row, filled with date, entry key and
                // injury name, then parented under the scrolling history container.
                var medicalHistoryElement = ObjectPool.GetFromPool(medicalHistoryEntryPool).GetComponent<HUDOperationPatientHistoryElement>();
                medicalHistoryElement.AssignData(item.date, item.entryKey, item.injuryName);
                medicalHistoryElement.transform.SetParent(medicalHistoryParent);
                _medicalHistoryElements.Add(medicalHistoryElement);
            }
        }

        public void PopulateTraits()
        {
            // With no trait list, nothing is spawned and the row visibility and padding below are
            // left as they were.
            if (patient.Traits == null)
            {
                return;
            }

            foreach (var trait in patient.Traits)
            {
                var hudTrait = ObjectPool.GetFromPool(traitPool).GetComponent<HUDActorTrait>();
                hudTrait.Initialize(trait, this);
                _traits.Add(hudTrait);
                // Three traits go in each row. The trait's index divided by 3 picks the parent, so
                // indices 0–2 go to row 0 and index 3 to row 1.
                hudTrait.transform.SetParent(traitsParents[patient.Traits.IndexOf(trait) / 3]);
            }

            for (int i = 0; i < traitsParents.Length; i++)
            {
                // Row i is shown only when more than 3 × i traits exist; with 4 traits, rows 0 and
                // 1 are visible and row 2 is hidden.
                traitsParents[i].gameObject.SetActive(patient.Traits.Count > (3 * i));
            }

            // Layout padding collapses to zero when there are no traits, and becomes 64 left and
            // 16 right otherwise.
            if (patient.Traits.Count == 0)
            {
                traitsMain.padding = new RectOffset(0, 0, 0, 0);
            }
            else
            {
                traitsMain.padding = new RectOffset(64, 16, 0, 0);
            }
        }

        /// <summary>
        /// Called by a trait widget when a hover starts or ends. On start a pooled popup is placed
        /// over the trait; on end the current popup is disposed.
        /// </summary>
        public void OnToggleTraitDetails(HUDActorTrait trait, bool toggle)
        {
            if (toggle)
            {
                _lastHoveredTrait = ObjectPool.GetFromPool(traitHoverPool).GetComponent<HUDActorTraitHover>();
                _lastHoveredTrait.AssignTrait(trait.Trait);
                _lastHoveredTrait.transform.SetParent(transform);
                // The local transform is reset after reparenting to this view, then the popup is
                // moved to the trait's world position.
                _lastHoveredTrait.transform.LocalReset();
                _lastHoveredTrait.transform.position = trait.transform.position;
            }
            else if (_lastHoveredTrait)
            {
                _lastHoveredTrait.Dispose();
                _lastHoveredTrait = null;
            }
        }

        /// <summary>
        /// OtherInput1 returns to the patient list and Scroll2 stores the vertical axis for Update.
        /// A performed Action_Hold is consumed with no effect, so it does not reach the base
        /// handler; all other input goes to the base.
        /// </summary>
        public override bool TryInvokeInput(string type, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (type == INPT_OtherInput1 && context.performed)
            {
                ViewPatients();
                return true;
            }
            else if (type == INPT_Scroll2)
            {
                // The value is read in every phase, not only when performed, so the stored value
                // follows each scroll callback.
                _scrollInput = context.ReadValue<Vector2>().y;
                return true;
            }
            else if (type == INPT_Action_Hold && context.performed)
            {
                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        public void ViewPatients()
        {
            SubParent.ActivateSubView(PatientsSubview);
        }

        /// <summary>
        /// Disposes every trait widget, hover and open popup, and hides the preview parent;
        /// OnDeactivate calls it.
        /// </summary>
        public void DisposeTraits()
        {
            for (int i = 0; i < _traits.Count; i++)
            {
                _traits[i].Dispose();
            }
            _traits.Clear();

            for (int i = 0; i < _traitHovers.Count; i++)
            {
                _traitHovers[i].Dispose();
            }
            _traitHovers.Clear();

            traitsPreviewParent.gameObject.SetActive(false);

            if (_lastHoveredTrait != null)
            {
                _lastHoveredTrait.Dispose();
                _lastHoveredTrait = null;
            }
        }

        #endregion
    }
}
