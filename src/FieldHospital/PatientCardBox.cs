using System.Collections.Generic;
using Base;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// Base class for all regular patient card boxes on admission table.
    /// </summary>
    public abstract class PatientCardBox : WSUISelectable
    {
        public const float CARD_PADDING = 0.006f;

        [SerializeField] protected Transform cardHolder;
        [SerializeField] protected Transform cardHolderEnd;
        [SerializeField] private Transform textRoot;

        // Variables
        private int _currentCard;

        // Properties
        public List<PatientCard> Cards { get; private set; }

        /// <summary>
        /// Returns null whenever the index is -1 or past the end, for example after cards have been
        /// removed.
        /// </summary>
        public PatientCard CurrentCard
        {
            get
            {
                if (_currentCard < 0 || Cards.Count == 0 || _currentCard >= Cards.Count)
                {
                    return null;
                }

                return Cards[_currentCard];
            }
        }

        public Vector3 TextRootPosition => textRoot.position;

        protected bool IsSelected { get; private set; }

        // Methods
        public override void Awake()
        {
            base.Awake();
            Cards = new List<PatientCard>();
            IsSelected = false;
            // -1 means no card has been cycled to yet.
            _currentCard = -1;
        }

        /// <summary>
        /// Add card to a box.
        /// </summary>
        public virtual bool TryAddCard(PatientCard card, bool force = true)
        {
            // Duplicates are rejected before the subclass's CanAddCard runs.
            if (Cards.Contains(card))
            {
                return false;
            }

            if (!CanAddCard(card, force))
            {
                return false;
            }

            // The base insert adds the card only when it sorts before an existing card. Otherwise
            // the check below appends it at the end.
            InsertCardIntoRightPlace(card);
            if (!Cards.Contains(card))
            {
                Cards.Add(card);
            }

            // The virtual parent is set after the card has its list position and before
            // OnCardAdded, so subclasses see the final order.
            card.CardDrag.VirtualParent = transform;

            OnCardAdded(card);
            return true;
        }

        /// <summary>
        /// Method inserts card into `Cards` list on the right spot, using sorting rules fron inheriting classes.
        /// </summary>
        public virtual void InsertCardIntoRightPlace(PatientCard card)
        {
            // The card is inserted at the first index where it should come before the existing
            // card. An empty list inserts nothing.
            for (int i = 0; i < Cards.Count; i++)
            {
                if (card.ShouldBeBefore(Cards[i], this))
                {
                    Cards.Insert(i, card);
                    return;
                }
            }
        }

        /// <summary>
        /// Get the focused card.
        /// </summary>
        public PatientCard GetFocusedCard()
        {
            foreach (PatientCard card in Cards)
            {
                if (card.IsFocused)
                {
                    return card;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the hovered card.
        /// </summary>
        public PatientCard GetHoveredCard()
        {
            foreach (PatientCard card in Cards)
            {
                if (card.CardDrag.Selection.IsHovered)
                {
                    return card;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the last card which was selected (or `null` if none).
        /// </summary>
        public virtual PatientCard GetLastCycledCard()
        {
            if (_currentCard >= 0 && _currentCard < Cards.Count)
            {
                return Cards[_currentCard];
            }

            return null;
        }

        /// <summary>
        /// Removes card from the list and keeps the current card index in bounds.
        /// </summary>
        public virtual void RemoveCard(PatientCard card)
        {
            // Only the current card is defocused. Removing another card keeps the current focus.
            if (CurrentCard == card)
            {
                card.Defocus();
            }

            Cards.Remove(card);

            OnCardRemoved(card);

            // A -1 index stays -1. Otherwise it is clamped; once the list is empty, Mathf.Clamp(x,
            // 0, -1) returns -1.
            if (_currentCard < 0)
            {
                return;
            }

            _currentCard = Mathf.Clamp(_currentCard, 0, Cards.Count - 1);
        }

        /// <summary>
        /// Get a desired card position for a given card.
        /// </summary>
        public virtual Vector3 GetCardPosition(PatientCard card)
        {
            int index = Cards.IndexOf(card);
            // Positions are spread as index/max with max at least 10. With 3 cards, index 2 sits
            // 0.2 of the way to cardHolderEnd; with 20 cards, index 10 sits at 0.5. The last card
            // never reaches the end point.
            int max = Mathf.Max(Cards.Count, 10); // but at least 10
            float frac = (float) index / max;
            return Vector3.Lerp(cardHolder.position, cardHolderEnd.position, frac);
        }

        /// <summary>
        /// Get a desired card scale for a given card.
        /// </summary>
        public virtual float GetCardScale(PatientCard card)
        {
            return transform.localScale.x; // transform scale is similar to scale on 3 axis in this object
        }

        public override void OnSelect()
        {
            if (IsSelected || !CanBeSelected())
            {
                return;
            }

            IsSelected = true;
            // With a gamepad, some card must be focused. -1 reuses the remembered index.
            if (PlayerAgentBase.GamepadInUse && GetFocusedCard() == null)
            {
                SelectCardById(-1);
            }

            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Selection.ClearSelection();
        }

        /// <summary>
        /// Focus and hover the given card, if it is in the box.
        /// </summary>
        public void SelectCard(PatientCard card)
        {
            int id = Cards.IndexOf(card);
            if (id == -1)
            {
                return;
            }

            SelectCardById(id);
        }

        /// <summary>
        /// Hover the card at the given index and make sure all other
        /// cards are deselected. If the index is outside of the 
        /// cards list, nothing changes.
        /// </summary>
        public void SelectCardById(int id = -1)
        {
            if (id < 0)
            {
                // -1 becomes the remembered index clamped into the list. On an empty list it still
                // falls out of range below, and nothing changes.
                id = Mathf.Clamp(_currentCard, 0, Cards.Count - 1);
            }

            if (id < 0 || id >= Cards.Count)
            {
                return;
            }

            _currentCard = id;
            PatientCard card = Cards[id];
            card.Focus();
            card.CardDrag.Selection.Hover();

            foreach (PatientCard otherCard in Cards)
            {
                if (otherCard == card)
                {
                    continue;
                }

                otherCard.Defocus();
                otherCard.CardDrag.Selection.Dehover();
            }
        }

        public override void OnDeselect()
        {
        }

        public override void OnHover()
        {
        }

        public override void OnDehover()
        {
        }

        /// <summary>
        /// Deselects the box and dehovers the current card.
        /// </summary>
        public void Deselect()
        {
            if (!IsSelected)
            {
                return;
            }

            IsSelected = false;

            // IsSelected is cleared even when the subclass blocks the rest of the deselection.
            if (!ShouldDeselect())
            {
                return;
            }

            if (CurrentCard != null)
            {
                CurrentCard.CardDrag.Selection.Dehover();
            }

            _currentCard = -1;

            Selection.Deselect();

            PostDeselect();
        }

        /// <summary>
        /// Hover over the next card based on given value. Negative value
        /// means next card towards the beginning of the line and positive
        /// means following card towards the end.
        /// </summary>
        public void CycleCards(float value)
        {
            if (Mathf.Approximately(value, 0f))
            {
                return;
            }

            // A negative value moves to the next higher index and a positive one to the lower
            // index. Both ends wrap, so from -1 a positive value lands on the last card.
            int id = value < 0f ? _currentCard + 1 : _currentCard - 1;

            // Keep the id in bounds of the card list 
            if (id < 0)
            {
                id = Cards.Count - 1;
            }
            else if (id >= Cards.Count)
            {
                id = 0;
            }

            if (CurrentCard != null)
            {
                CurrentCard.CardDrag.Selection.Dehover();
            }

            _currentCard = id;
            if (CurrentCard != null)
            {
                CurrentCard.CardDrag.Selection.Hover();
            }
        }

        /// <summary>
        /// Dispose the current box.
        /// </summary>
        public virtual void Dispose()
        {
            Deselect();
            DisposeCards();
        }

        /// <summary>
        /// Dispose all the patient cards on the line and remove all.
        /// </summary>
        public virtual void DisposeCards(bool immediate = true)
        {
            // The box's decision is applied while the card still holds its patient, because the
            // card's Dispose clears Patient. Deferred disposal leaves cleanup to the drag object.
            for (int i = 0; i < Cards.Count; i++)
            {
                CarryOutDecision(Cards[i].Patient);
                Cards[i].CardDrag.Selection.Dehover();

                if (immediate)
                {
                    Cards[i].Dispose();
                    ObjectPool.ReturnToPool(Cards[i].CardDrag.Poolable);
                }
                else
                {
                    Cards[i].CardDrag.StartDispose();
                }
            }

            Cards.Clear();
            // After clearing, the index is 0 rather than -1. CurrentCard still returns null
            // because the list is empty.
            _currentCard = 0;
        }

        /// <summary>
        /// Check if the given patient is in one of the cards.
        /// </summary>
        public bool HasPatient(ActorHuman patient)
        {
            foreach (PatientCard card in Cards)
            {
                if (card.Patient == patient)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Call the refreshing of the connected panel.
        /// </summary>
        public abstract void RefreshCardsList();

        /// <summary>
        /// Box method - updating cards after a given card is added to a box.
        /// </summary>
        protected abstract void OnCardAdded(PatientCard card);

        /// <summary>
        /// Box method - checking if a given card can be added into a current box.
        /// Can be forced.
        /// </summary>
        public abstract bool CanAddCard(PatientCard card, bool force = false);

        /// <summary>
        /// Box method - updating cards after a given card is removed from a box.
        /// </summary>
        protected abstract void OnCardRemoved(PatientCard card);

        /// <summary>
        /// Returns if list can be selected.
        /// </summary>
        protected abstract bool CanBeSelected();

        /// <summary>
        /// Returns if list should be deselected.
        /// </summary>
        protected abstract bool ShouldDeselect();

        /// <summary>
        /// Post-deselection function.
        /// </summary>
        protected abstract void PostDeselect();

        /// <summary>
        /// Carry out the decision from list on given patient.
        /// </summary>
        protected abstract void CarryOutDecision(ActorHuman patient);

        /// <summary>
        /// Update position of cards inside a given list, with addition of scroll offset (if any given).
        /// </summary>
        /// <param name="cards">Cards to be updated.</param>
        /// <param name="topCardPosition">Top card end in the world.</param>
        /// <param name="bottomCardPosition">Bottom card end in the world.</param>
        /// <param name="scrollOffset">Offset, by which the cards should accumulatively translate from their starting position.</param>
        /// <param name="bottomCardsAtZero">Should the cards that have gone past the bottom end be placed at zero on the y-axis, instead of being offset by their position?</param>
        public static void UpdateCardsPosition(IEnumerable<PatientCard> cards, Transform topCardPosition, Transform bottomCardPosition, float scrollOffset, bool bottomCardsAtZero = false)
        {
            if (cards == null)
            {
                return;
            }

            // Cards are laid out by adding up their heights from the scroll offset. The padding
            // stays 0.
            float position = 0.0f + scrollOffset;

            float padding = 0f;
            foreach (PatientCard card in cards)
            {
                // Each step adds CARD_PADDING (0.006) to the unscaled card height.
                float cardHeight = card.GetCardHeight(false) + CARD_PADDING;
                PatientCardDrag cardDragData = card.CardDrag;
                Vector3 position3 = topCardPosition.transform.position - topCardPosition.transform.up * position;
                Vector3 positionTopLocal = topCardPosition.InverseTransformPoint(position3);
                Vector3 positionBottomLocal = bottomCardPosition.InverseTransformPoint(position3);

                // Cards scrolled more than a thousandth of their height above the top end are
                // folded onto the top plane with their colliders off.
                if (positionTopLocal.y > cardHeight / 1000)
                {
                    // For example, a local y of 0.3 gives z -0.1 and x 0.075.
                    positionTopLocal.z = -positionTopLocal.y / 3f;
                    positionTopLocal.x = -positionTopLocal.z * 0.75f;
                    positionTopLocal.y = 0f;

                    position3 = topCardPosition.TransformPoint(positionTopLocal);
                    cardDragData.Collider.enabled = false;
                }
                else if (positionBottomLocal.y < -cardHeight / 2)
                {
                    // Cards more than half a height below the bottom end fold the same way. Their
                    // y is either 0 or -position/10.
                    positionBottomLocal.z = positionBottomLocal.y / 3f;
                    positionBottomLocal.x = -positionBottomLocal.z * 0.75f;
                    positionBottomLocal.y = bottomCardsAtZero ? 0 : -position / 10;
                    position3 = bottomCardPosition.TransformPoint(positionBottomLocal);
                    cardDragData.Collider.enabled = false;
                }
                else
                {
                    // A dragged card's collider is left as it is, so layout never re-enables it
                    // mid-drag.
                    if (!cardDragData.IsDragged)
                    {
                        cardDragData.Collider.enabled = true;
                    }

                    position3 -= topCardPosition.transform.up * padding;
                }

                // Every card uses the top anchor's local rotation, including cards folded at the
                // bottom.
                cardDragData.OverrideTransform(position3, topCardPosition.localRotation);
                position += cardHeight;
            }
        }
    }
}
