/*
 * Shows one doctor in the admission HUD. AssignDoctor stores the ActorHuman and fills in the
 * specialty backgrounds, face, energy markers, operation progress, resting offset and trait slots.
 * The trait slots are HUDActorTrait children collected in Awake, and PopulateTraits fills one slot
 * per doctor trait. Hovering a trait takes a HUDActorTraitHover from the object pool, places it
 * over that trait and pushes it left if it would run past the right edge of the screen.
 * DisposeTraits releases the slots and any open hover, and Dispose goes through it.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDAdmissionDoctorElement : MonoBehaviour, IAutoPoolable, IActorTraitView
    {
        [SerializeField] private RectTransform entryParent = null;
        [SerializeField] private GameObject restingOverlay = null;
        [SerializeField] private float restingOffset;
        [SerializeField] private Image face = null;
        [SerializeField] private GameObject faceBGPhys = null;
        [SerializeField] private GameObject faceBGChem = null;
        [SerializeField] private GameObject faceBGPsych = null;
        [SerializeField] private GameObject[] energyMarkers = null;
        [SerializeField] private Slider operationProgress = null;
        [SerializeField] private GameObject traitsParent = null;
        [SerializeField] private string traitHoverPool = null;
        private ActorHuman doctor = null;
        public PoolableObject Poolable { get; private set; }
        public List<HUDActorTrait> _traits { get; private set; }
        public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);
        public HUDActorTraitHover _lastHoveredTrait { get; private set; }
        private void Awake()
        {
            // Without the true argument, GetComponentsInChildren returns only active slots here.
            // PopulateTraits refills the list with inactive slots included if it has been emptied.
            _traits = new List<HUDActorTrait>(GetComponentsInChildren<HUDActorTrait>());
        }
        public void AssignDoctor(ActorHuman doctor)
        {
            this.doctor = doctor;
            faceBGPhys.SetActive(doctor.IsJob("doctor_spec_physical"));
            faceBGChem.SetActive(doctor.IsJob("doctor_spec_chemical"));
            faceBGPsych.SetActive(doctor.IsJob("doctor_spec_psychological"));
            face.sprite = doctor.Face;
            // Integer division drops the remainder. An energy just under three STAT_RESOLUTION
            // steps lights two markers, and any energy above the marker count lights every marker.
            int energy = doctor.Energy / Actor.STAT_RESOLUTION;

            for (int i = 0; i < energyMarkers.Length; i++)
            {
                energyMarkers[i].SetActive(i < energy);
            }

            // The progress value is read once, at assignment, and only while the doctor's
            // behaviour is AIBehaviourOperate. Nothing in this class updates it per frame.
            if (doctor.CurrentBehaviour is AIBehaviourOperate operate)
            {
                operationProgress.gameObject.SetActive(true);
                operationProgress.value = operate.PercentProgress;
            }
            else
                operationProgress.gameObject.SetActive(false);

            // This must run after doctor is set, because PopulateTraits reads doctor.Traits.
            PopulateTraits();

            bool isResting = doctor.CurrentBehaviour is AIBehaviourRestingPlaceLoop;
            // A resting doctor's entry is shifted right by restingOffset. Any other doctor sits at
            // x = 0, so a reused element always resets its shift.
            entryParent.anchoredPosition = new Vector2(isResting ? restingOffset : 0f, 0f);
            restingOverlay.SetActive(isResting);
        }
        public void Dispose()
        {
            DisposeTraits();
        }
        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
        public void PopulateTraits()
        {
            if (doctor.Traits == null || doctor.Traits.Count == 0)
            {
                traitsParent.SetActive(false);
                return;
            }
            traitsParent.SetActive(true);
            // The list is empty after DisposeTraits clears it. It is refilled here including
            // inactive children, because earlier calls may have deactivated slot parents.
            if (_traits.Count == 0)
                _traits.AddRange(GetComponentsInChildren<HUDActorTrait>(true));
            for (int i = 0; i < _traits.Count; i++)
            {
                // Slot i is used only while i < Traits.Count. With 2 traits and 4 slots, slots 0
                // and 1 are initialised and 2 and 3 are hidden. Traits beyond the slot count are
                // not shown. Visibility is toggled on each slot's parent object.
                if (doctor.Traits.Count - 1 < i)
                {
                    _traits[i].transform.parent.gameObject.SetActive(false);
                }
                else
                {
                    _traits[i].transform.parent.gameObject.SetActive(true);
                    _traits[i].Initialize(doctor.Traits[i], this);
                }
            }
        }
        public void OnToggleTraitDetails(HUDActorTrait trait, bool toggle)
        {
            if (toggle)
            {
                _lastHoveredTrait = ObjectPool.GetFromPool(traitHoverPool).GetComponent<HUDActorTraitHover>();
                _lastHoveredTrait.AssignTrait(trait.Trait);
                // The hover is reparented two levels above this element, then reset locally and
                // moved to the trait's world position.
                _lastHoveredTrait.transform.SetParent(transform.parent.transform.parent);
                _lastHoveredTrait.transform.LocalReset();
                _lastHoveredTrait.transform.position = trait.transform.position;
                CheckIfTraitHoverIsOnScreen();
            }
            else
            {
                // This uses Unity's object truth test, so a hover that is already destroyed counts
                // as absent.
                if (_lastHoveredTrait)
                {
                    _lastHoveredTrait.Dispose();
                    _lastHoveredTrait = null;
                }
            }
        }
        private void CheckIfTraitHoverIsOnScreen()
        {
            RectTransform traitRectTransform = _lastHoveredTrait.transform as RectTransform;
            // position.x is taken as the left edge and sizeDelta.x as the width in screen pixels.
            // At x = 1800, width 200 and screen 1920, the overshoot is 80 and the hover moves to
            // 1720. An overshoot of zero or less leaves it in place.
            float endPosX = traitRectTransform.position.x + traitRectTransform.sizeDelta.x - Screen.width;
            if (endPosX <= 0f) return;
            Vector3 pos = traitRectTransform.position;
            pos.x -= endPosX;
            traitRectTransform.position = pos;
        }
        public void DisposeTraits()
        {
            for (int i = 0; i < _traits.Count; i++)
                _traits[i].Dispose();
            // Clearing the list makes the next PopulateTraits collect the slots again.
            _traits.Clear();

            for (int i = 0; i < _traitHovers.Count; i++)
                _traitHovers[i].Dispose();
            _traitHovers.Clear();

            traitsParent.gameObject.SetActive(false);


            if (_lastHoveredTrait != null)
            {
                _lastHoveredTrait.Dispose();
                _lastHoveredTrait = null;
            }
        }
    }
}
