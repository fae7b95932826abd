/*
 * Abstract base for a patient card on the admission table. It ties an ActorHuman to a card held in
 * one PatientCardBox and moved through a PatientCardDrag found among its parents. Subclasses
 * decide when a card is finished; Update then removes it from its box, clears it and returns the
 * drag object to the pool. Box assignment asks the target box to accept the card first, and only
 * then leaves the old box and notifies subclasses. Focusing a card raises a UI event and switches
 * the admission resource display to the ward that suits the patient's first healable injury.
 */
using System;
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Base.GameData;

namespace FieldHospital
{
    /// <summary>
    /// Base class for patient card.
    /// </summary>
    public abstract class PatientCard : MonoBehaviour
    {
        // Constants
        private static readonly Color PICKED_CARD_COLOR = new Color(0.1f, 0.8f, 0.6f);

        // Properties
        protected abstract bool ShouldBeDisposed { get; }
        public ActorHuman Patient { get; private set; }
        /// <summary>
        /// True while the patient holds an Operate behaviour, checked with the flag true, and its
        /// current behaviour is Carry.
        /// </summary>
        public bool IsBeingCarriedToOperation => Patient.HasBehaviourOfType(BehaviourType.Operate, true) && Patient.IsCurrentBehaviour(BehaviourType.Carry);
        public bool IsFocused { get; private set; }
        public PatientCardBox CurrentBox { get; set; }
        public PatientCardDrag CardDrag { get; private set; }
        public MeshRenderer ActiveBackground { get; private set; }

        // Methods
        public abstract float GetCardWidth();

        protected virtual void Awake()
        {
            // Outlines, height and the box code all reach the card through this component. Because
            // of that, a card must sit under a PatientCardDrag.
            CardDrag = GetComponentInParent<PatientCardDrag>();
        }

        /// <summary>
        /// Assign patient to card.
        /// </summary>
        public virtual void AssignPatient(ActorHuman patient)
        {
            Patient = patient;
        }

        protected virtual void Update()
        {
            // If there is no patient assigned, automatically exit method
            if (Patient == null)
            {
                return;
            }

            // CurrentBox must be set by the time this runs. Dispose clears Patient, so the early
            // return above stops this block from running again on later frames.
            if (ShouldBeDisposed)
            {
                CurrentBox.RemoveCard(this);
                Dispose();
                ObjectPool.ReturnToPool(CardDrag);
            }
        }

        /// <summary>
        /// Method checks if patient can fit into a given card box, and with given params adds it into a given box.
        /// </summary>
        public bool TryAssignBox(PatientCardBox box, bool force = false, bool refreshCounters = true)
        {
            // The box inserts the card during TryAddCard, before OnAssignBox runs. A refused card
            // stays in its old box. Re-adding a card to the box that already holds it is refused,
            // because the list contains it.
            if (!box.TryAddCard(this, force))
            {
                return false;
            }

            OnAssignBox(box, refreshCounters);
            return true;
        }

        /// <summary>
        /// Method moves the card out of its previous box into the given one, and notifies about the change if there was a previous box.
        /// </summary>
        protected virtual void OnAssignBox(PatientCardBox box, bool refreshCounters = true)
        {
            bool wasInBox = CurrentBox != null;
            PatientCardBox previousBox = null;
            if (wasInBox)
            {
                previousBox = CurrentBox;
                CurrentBox.RemoveCard(this);
            }

            // Focus is dropped on every move, so a card never arrives focused in its new box.
            if (IsFocused)
            {
                Defocus();
            }

            CurrentBox = box;

            // Runs only when moving from one box to another, not on a card's first placement.
            if (wasInBox)
            {
                OnChangeAssignedBox(box, previousBox);
            }
        }

        /// <summary>
        /// Virtual method - called when switching card boxes.
        /// </summary>
        protected virtual void OnChangeAssignedBox(PatientCardBox box, PatientCardBox previousBox)
        {
        }

        public virtual void Focus()
        {
            IsFocused = true;
            SetWard();
            Events.UI.Other.OnCardFocusChange.Invoke(this);
        }

        private void SetWard()
        {
            ActorStateInjury injury = Patient.GetFirstHealableState();
            // With no healable injury the resource display keeps its current ward.
            if (injury == null) return;
            string wardType;
            // "disease" maps to the chemical ward, just like "chemical". Any unlisted type maps to
            // the physical ward.
            switch (Injuries[injury.StateID].type)
            {
                case "psychological":
                    wardType = "psychological";
                    break;
                case "chemical":
                    wardType = "chemical";
                    break;
                case "disease":
                    wardType = "chemical";
                    break;
                default:
                    wardType = "physical";
                    break;
            }

            MonoSingleton<AdmissionTableManager>.Instance.ResourceDisplay.OnWardChange(wardType);
        }

        public virtual void Defocus()
        {
            IsFocused = false;
        }

        public virtual void ChangeOutlineToFocused()
        {
            CardDrag.Selection.ForceOutline(PICKED_CARD_COLOR);
        }

        public virtual void ResetOutline()
        {
            CardDrag.Selection.RemoveForcedOutline();
        }

        /// <summary>
        /// Method is used for sorting cards - should the current card be placed before the checked card?
        /// </summary>
        public virtual bool ShouldBeBefore(PatientCard other, PatientCardBox box)
        {
            // With the box's insertion loop, a new VIP card goes in front of the first card it is
            // compared with, which is the head of the list. For example, adding a VIP to [A, B]
            // gives [VIP, A, B]. A non-VIP card matches no slot and is appended at the end.
            if (Patient.GetParam("vip") > 0f)
            {
                return true;
            }

            return false;
        }

        public float GetCardHeight(bool useScale = true)
        {
            // The height comes from the drag object's BoxCollider size. With useScale it is
            // multiplied by the drag's local y scale, so a size of 0.1 at scale 0.5 gives 0.05.
            float height = (CardDrag.Collider as BoxCollider).size.y;
            if (useScale)
            {
                height *= CardDrag.transform.localScale.y;
            }

            return height;
        }

        public virtual void Dispose()
        {
            // Only the references are cleared. Removing the card from its box is left to the
            // caller, as Update does first.
            Patient = null;
            CurrentBox = null;
        }

        /// <summary>
        /// Base struct for a patient card part that should be bordered with a big letter, indicating the patient's category.
        /// </summary>
        [Serializable]
        public struct Watermark
        {
            [SerializeField] private TMP_Text text;
            [SerializeField] private TMP_Text desc;
            [SerializeField] private MeshRenderer renderer;
            [SerializeField] private Image rendererImage;
            [SerializeField] private MeshRenderer rankStamp;
            [SerializeField] private Image rankStampImage;

            public bool IsTextValid => text != null;
            /// <summary>
            /// Valid needs the text plus at least one background, either a mesh renderer or an
            /// image.
            /// </summary>
            public bool IsValid => IsTextValid && ((renderer != null) || (rendererImage != null));
            /// <summary>
            /// Uses the mesh renderer's transform when one is set, otherwise the image's.
            /// </summary>
            public Transform Renderer => renderer != null ? renderer.transform : rendererImage.transform;
            public Transform StampPos => text.transform;

            public void SetData(string rank, Color color, string desc = "")
            {
                if (renderer)
                {
                    // The background and the stamp use the mesh renderer when both forms are set.
                    // Both use the color darkened by 0.6, while the texts use 0.88.
                    renderer.material.color = color.Darken(0.6f);
                }
                else if (rendererImage)
                {
                    rendererImage.color = color.Darken(0.6f);
                }

                if (rankStamp)
                {
                    rankStamp.material.color = color.Darken(0.6f);
                }
                else if (rankStampImage)
                {
                    rankStampImage.color = color.Darken(0.6f);
                }

                text.SetText(rank);
                text.color = color.Darken(0.88f);
                // Without a non-empty desc, or with no desc field, the old description text and
                // color stay as they were.
                if (!string.IsNullOrEmpty(desc) && this.desc != null)
                {
                    this.desc.SetText(desc);
                    this.desc.color = color.Darken(0.88f);
                }
            }
        }
    }
}
