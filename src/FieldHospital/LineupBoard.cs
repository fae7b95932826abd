/*
 * Runs a board of doctor rows on a hospital admission table. It keeps per-ward lists of doctors,
 * fills the rows with the current ward's doctors, and lets directional input move a selection over
 * rows and their contents to pick up and drop patient cards or a doctor's rest marker. It also
 * scrolls a separate list of pending cards handed in through SetFocus, and Update repositions them
 * only when a dirty flag is set. Selection is two indices where -1 means none, plus a picked card
 * or marker. Initialize must run first; it subscribes to actor-enter events, and Dispose, called
 * on disable, unsubscribes.
 */
using System.Collections.Generic;

using UnityEngine;

using Base;

namespace FieldHospital
{
    public class LineupBoard : WSUISelectable
    {
    #region Variables

        /// <summary>
        /// Rows are filled from index 0 upward, and CountActiveDoctors treats the leading run of
        /// filled rows as the active doctors.
        /// </summary>
        [SerializeField] private DoctorRow[] doctorRows;
        
        /// <summary>
        /// These two anchors bound the visible pending-card area; GetMaxScrollOffset uses their
        /// vertical distance as the visible height.
        /// </summary>
        [SerializeField] private Transform topCardPosition, bottomCardPosition;

        /// <summary>
        /// Keyed by ward type, "physical", "chemical" or "psychological"; PopulateDoctorsList
        /// always creates all three keys.
        /// </summary>
        private Dictionary<string, List<ActorHuman>> _doctors;
        /// <summary>
        /// Pending cards passed to SetFocus; OnDisable sets this to null, and the scroll and lookup
        /// methods return early while it is null.
        /// </summary>
        private List<PatientCard> _cards;


        /// <summary>
        /// After ClampScrollOffset this stays between -GetMaxScrollOffset() and 0, and it moves in
        /// steps of _singleCardHeight.
        /// </summary>
        private float _scrollOffset;
        /// <summary>
        /// Dirty flag that Update consumes; setting it asks for one reposition on the next frame.
        /// </summary>
        private bool  _refreshCardsPosition;
        /// <summary>
        /// Measured once from the first non-empty card list, so it stays 0 until SetFocus receives
        /// at least one card.
        /// </summary>
        private float _singleCardHeight;

        /// <summary>
        /// Index into doctorRows, or -1 when no row is selected.
        /// </summary>
        private int _selectedDoctorID;
        /// <summary>
        /// Index into the selected row's contents, where -1 means the row itself rather than any
        /// card or marker.
        /// </summary>
        private int _selectedLineupContent;

        /// <summary>
        /// Set when OnAction picks up a patient card; cleared on drop, cancel, or when moving back
        /// to the row head.
        /// </summary>
        private AdmissionPatientCard       _pickedCard;
        private DoctorRestMarker _pickedRestMarker;

        /// <summary>
        /// Returns a card only when the selected content is a PatientCardDrag; a rest marker or no
        /// selection gives null.
        /// </summary>
        public PatientCard LastCycledCard()
        {
            if (SelectedDraggable is PatientCardDrag cardDrag) return cardDrag.Card;

            return null;
        }

        public DoctorRow[] DoctorRows => doctorRows;

        public bool Focused { get; private set; }

        public DoctorRow SelectedDoctor =>
            _selectedDoctorID == -1 ? null : doctorRows[_selectedDoctorID];

        private AdmissionPatientCard SelectedPatient => 
            SelectedDraggable is AdmissionPatientCardDrag cardDrag ? cardDrag.PatientCard : null;

        /// <summary>
        /// The row index is clamped, so a -1 row with a content index set reads from row 0 instead
        /// of indexing out of range.
        /// </summary>
        private WSUIDraggable SelectedDraggable =>
            _selectedLineupContent == -1 ? null : doctorRows[Mathf.Clamp(_selectedDoctorID, 0, doctorRows.Length - 1)].GetContentAt(_selectedLineupContent);

        /// <summary>
        /// Prefers the explicitly picked card; otherwise uses the focused pending card, but only if
        /// it is an AdmissionPatientCard.
        /// </summary>
        public AdmissionPatientCard HeldCardToDrop => _pickedCard ? _pickedCard : FindFocusedPendingCard() as AdmissionPatientCard;

        public bool HoldingACardToDrop => HeldCardToDrop != null;

        public bool RestMarkerIsSelected => SelectedDraggable != null && SelectedDraggable is DoctorRestMarker;
        
    #endregion

    #region Core

        /// <summary>
        /// Doctor lists are built before rows are assigned. Rows then stay inert until
        /// SetFocus(true) enables their selection and colliders.
        /// </summary>
        public void Initialize()
        {
            PopulateDoctorsList();
            AssignDoctors();

            Events.ActorsHolder.OnEnter += OnActorEnter;
            foreach (DoctorRow doctorRow in doctorRows)
            {
                doctorRow.Selection.enabled = false;
                doctorRow.Collider.enabled  = false;
            }
        }

        private void OnEnable()
        {
            _selectedDoctorID       = -1;
            _selectedLineupContent  = -1;
        }

        /// <summary>
        /// Dropping the card list stops further scroll and reposition work. Dispose removes the
        /// event handler that Initialize added.
        /// </summary>
        private void OnDisable()
        {
            _cards = null;
            Dispose();
        }

        private void Update()
        {
            // The flag is cleared before the inspection check, so a refresh skipped while
            // inspecting waits for the next call that sets the flag.
            if (!_refreshCardsPosition) return;
            _refreshCardsPosition = false;

            if (MonoSingleton<AdmissionTableManager>.Instance.CurrentlyInspecting) return;

            PatientCardBox.UpdateCardsPosition(_cards, topCardPosition, bottomCardPosition, _scrollOffset, true);
        }

        /// <summary>
        /// Switches input between the board as a whole and its rows. While focused, rows take
        /// selection and the board's own selectable and collider are off; unfocusing reverses this.
        /// The scroll always resets to the top.
        /// </summary>
        public void SetFocus(bool state, List<PatientCard> cards)
        {
            // If there were cards before, lock them in position for a nice animation
            if (_cards != null) 
                foreach (var card in _cards) 
                    card.CardDrag.OverrideTransform(new Vector3(), new Quaternion());

            Focused       = state;
            _cards           = cards;
            _scrollOffset    = 0;
            _refreshCardsPosition = true;

            foreach (DoctorRow doctorRow in doctorRows)
            {
                doctorRow.Selection.enabled = state;
                doctorRow.Collider.enabled  = state;
            }
            
            // Example: a card height of 0.1 gives a scroll step of 0.106. The value is kept for
            // later calls, even when the card list changes.
            if (Mathf.Approximately(_singleCardHeight, 0) && cards != null && cards.Count > 0) 
                _singleCardHeight  = cards[0].GetCardHeight(true) + 0.006f;

            Selection.enabled = !state;
            Collider.enabled = !state;
        }

        public void MakeCardPositionsDirty()
        {
            if (_cards == null) return;
            // With a gamepad, the scroll follows the focused card. Mouse input only requests a
            // reposition at the current offset.
            if (PlayerAgentBase.GamepadInUse)
            {
                int focusedCardIndex = -1;

                for (int i = 0; i < _cards.Count; i++)
                {
                    if (_cards[i].IsFocused)
                    {
                        focusedCardIndex = i;
                        break;
                    }
                }

                if (focusedCardIndex != -1) //This way it doesnt make any change if there are no cards focused
                {
                    float scroll = _scrollOffset;
                    // The number of card steps scrolled so far. Example: offset -0.2 with step 0.1
                    // gives 2.
                    int bottomVisibleCardIndex = -Mathf.RoundToInt(_scrollOffset / _singleCardHeight);

                    // Example with the leading index 2: a focused card at 6 moves it to 3; a
                    // focused card at 2 or below moves it to one before the focused card; a
                    // focused card from 3 to 5 leaves the scroll unchanged.
                    if ((focusedCardIndex - bottomVisibleCardIndex) > 3)
                    {
                        scroll = -(focusedCardIndex - 3) * _singleCardHeight;
                    }
                    else if (bottomVisibleCardIndex - focusedCardIndex > -1) //we are 1 card behind
                    {
                        scroll = -(focusedCardIndex - 1) * _singleCardHeight;
                    }

                    _scrollOffset = scroll;

                    ClampScrollOffset();
                }
            }

            _refreshCardsPosition = true;
        }

        public void ScrollPendingCardPositions(float delta)
        {
            if (_cards == null || _cards.Count == 0) return;

            _refreshCardsPosition = true;

            // Only the sign of delta counts, so each call scrolls exactly one card step, and a
            // delta of 0 counts as -1.
            delta = delta > 0 ? 1 : -1;
            _scrollOffset += delta * _singleCardHeight;

            ClampScrollOffset();
        }

        private void ClampScrollOffset()
        {
            // Example: if the max offset is 0.56, the offset is kept between -0.56 and 0.
            float minOffset = -GetMaxScrollOffset();
            _scrollOffset = Mathf.Clamp(_scrollOffset, minOffset, 0f);
        }
        
        /// <summary>
        /// Only the first row in array order that has a focused card scrolls, by one step whose
        /// sign comes from delta.
        /// </summary>
        public void ScrollLineupCardPositions(float delta)
        {
            foreach (DoctorRow row in doctorRows)
            {
                if (row.GetFocusedCard() != null)
                {
                    row.Scroll(delta > 0 ? 1 : -1);
                    break;
                }
            }
        }
        
        /// <summary>
        /// The total stacked height minus the visible span between the anchors. Example: 10 cards
        /// at 0.106 with a span of 0.5 gives 0.56; when the cards fit, the result is 0 and no
        /// scrolling is possible.
        /// </summary>
        private float GetMaxScrollOffset()
        {
            float offset = 0f;
            foreach (PatientCard card in _cards)
                offset += _singleCardHeight;

            Vector3 topPosition = topCardPosition.InverseTransformPoint(bottomCardPosition.position);
            offset -= Mathf.Abs(topPosition.y);

            if (offset < 0f) return 0f;
            return offset;
        }

        /// <summary>
        /// Selecting the board hands control to the admission table manager, which opens the
        /// pending box.
        /// </summary>
        public override void OnSelect() => MonoSingleton<AdmissionTableManager>.Instance.SelectPendingBox();

        public override void OnDeselect() { }

        public override void OnHover() { }

        public override void OnDehover() { }

    #endregion



    #region Input Cases

        /// <summary>
        /// Returns the focused card of the first row in array order that has one.
        /// </summary>
        public PatientCard GetFocusedCard()
        {
            foreach (var box in doctorRows)
            {
                var focusedCard = box.GetFocusedCard();
                if (focusedCard) return focusedCard;
            }

            return null;
        }

        /// <summary>
        /// Returns the first focused card in list order, or null when no list is set or no card is
        /// focused.
        /// </summary>
        public PatientCard FindFocusedPendingCard()
        {
            if (_cards == null) return null;
            PatientCard focusedCard = null;

            foreach (PatientCard card in _cards)
            {
                if (!card.IsFocused) continue;

                focusedCard = card;
                break;
            }

            return focusedCard;
        }

        public void SelectDoctorRows(bool targetLast = false)
        {
            // An empty first row means the board has no active doctors, so nothing is selected.
            if (doctorRows[0].Doctor == null) return;

            _selectedDoctorID = 0;
            // The scan stops at index 1, so row 0 stays selected when no later row has a doctor.
            if (targetLast) for (int i = doctorRows.Length - 1; i > 0; i--)
            {
                if (doctorRows[i].Doctor)
                {
                    _selectedDoctorID = i;
                    break;
                }
            }
            
            SelectedDoctor.Selection.Hover();
            var focusedCard = FindFocusedPendingCard();
            // The pending card in hand switches to the focused outline while rows are being
            // browsed.
            if (focusedCard) focusedCard.ChangeOutlineToFocused();
        }
        public void DeselectDoctorRows()
        {
            if (_selectedDoctorID == -1) return;

            // These resets need SelectedDoctor, so they must run before the indices are cleared.
            ResetPickedPatient();
            ResetDoctorHover();

            // The row is cached because SelectedDoctor becomes null once _selectedDoctorID is set
            // to -1.
            DoctorRow selectedDoctor = SelectedDoctor;

            _selectedDoctorID       = -1;
            _selectedLineupContent  = -1;

            // An abandoned marker move is reverted on the cached row before the marker loses its
            // outline.
            if (_pickedRestMarker)
            {
                selectedDoctor.UpdateDoctorRestMarker(true);
                
                _pickedRestMarker.ResetOutline();

                _pickedRestMarker = null;
            }

            var focusedCard = FindFocusedPendingCard();
            if (focusedCard) focusedCard.ResetOutline();
        }

        public void ResetDoctorHover()
        {
            if (_selectedDoctorID == -1) return;

            // Reset the hovered content's hover state & stop it from being the focus of the scroll
            if (_selectedLineupContent  != -1) 
            {
                // Every card in the row is dehovered, not just the selected one, so no card keeps
                // the hover that drives the row's scroll.
                foreach (var card in SelectedDoctor.Cards) card.CardDrag.Selection.Dehover();
            }

            SelectedDoctor.Selection.Dehover();
            SelectedDoctor.ResetScroll();
            
            // Content selection falls back to the row head, but the row itself stays selected.
            SelectedDoctor.RestMarker.Selection.Dehover();

            _selectedLineupContent = -1;
        }

        /// <summary>
        /// Fetch the patient that's currently hovered by the lineup board.
        /// If it's not hovering any patient, it classifies it as an assignment to the last position in the doctor's queue.
        /// </summary>
        public void OnAssignToDoctor(AdmissionPatientCard focusedCard = null)
        {
            // With no argument, the focused pending card is used; this assumes one exists and is
            // an AdmissionPatientCard.
            if (focusedCard == null) focusedCard = FindFocusedPendingCard() as AdmissionPatientCard;

            focusedCard.ResetOutline();

            // In case a patient is hovered, insert the patient into the position that the hovered patient is in
            // In case a patient is not hovered, insert the patient to the last position of the doctor's queue

            if (SelectedPatient)
            {
                int desiredIndex = SelectedDoctor.Cards.IndexOf(SelectedPatient);
                // The stored target is one past the hovered card's index. Example: hovering index
                // 2 stores 3, and with no hover in a row of 4 cards, 5 is stored.
                focusedCard.Patient.SetParamModifier("temp_target_pos", desiredIndex + 1); // Mettre au prochaine position de la file d'attente
            }
            else focusedCard.Patient.SetParamModifier("temp_target_pos", SelectedDoctor.Cards.Count + 1); // Mettre à la fin de la file d'attente

            // TryAssignBox is attempted only when the card moves to a different row; reordering
            // within the same row is done by OnAction.
            if (focusedCard.CurrentBox != SelectedDoctor && focusedCard.TryAssignBox(SelectedDoctor))
            {
                focusedCard.CardDrag.OverrideTransform(new Vector3(), new Quaternion());
                focusedCard.CardDrag.Selection.Dehover();

                SelectedDoctor.DisposeDragDropGhost();
            }

            // When called from OnAction, _pickedCard is still set, so the row selection survives
            // for the rest of the drop.
            if (_pickedCard == null) DeselectDoctorRows();
        }

        /// <summary>
        /// Clears hover on every row and its contents, then hovers only the current row and
        /// content, so exactly the selection shows as hovered.
        /// </summary>
        public void RefreshHovers()
        {
            foreach (var box in doctorRows)
            {
                box.Selection.Dehover();

                for (int i = 0; i < box.ContentsCount; i++)
                {
                    var cardDrag = box.GetContentAt(i);
                    cardDrag.Selection.Dehover();
                }
            }

            var content = SelectedDraggable;
            if (content) content.Selection.Hover();

            var box_ = SelectedDoctor;
            if (box_) box_.Selection.Hover();
        }

        public void CycleDoctorRows(Vector2 delta)
        {
            if (delta == Vector2.zero) return;

            // Horizontal input - we select pending patients within the rows
            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            {
                // Horizontal movement changes the content index; -1 is the row head and size - 1
                // is the last content.
                int dir = delta.x > 0 ? 1 : -1;
                int index = _selectedLineupContent + dir;

                // While something is held, the marker's slot is skipped, so the selection jumps
                // over it in the direction of travel.
                if (_pickedCard || _pickedRestMarker) // Lever ou placer une carte
                {
                    int checkpointIndex = SelectedDoctor.GetRestMarkerPositionID();
                    if (index == checkpointIndex) index += dir; // Ignorer un index dans le lineup board si c'est l'index du marker
                }

                int size = SelectedDoctor.ContentsCount;

                // Wrapping from the head to the last content happens only while a marker is held.
                // Otherwise moving left from -1 gives -2, which triggers OnCancel below.
                if (index < -1 && _pickedRestMarker) index = size - 1;
                // Moving right past the last content returns to the row head.
                if (index >= size) index = -1;
                
                if (index == _selectedLineupContent) return;
                _selectedLineupContent = index;
 
                // Dans le cas où le player peut déplacer le marker du doctor
                if (_pickedRestMarker)
                {
                    // The marker ghost goes just after the hovered patient, or to position 0 at
                    // the row head; on any other content, such as the marker itself, the ghost is
                    // removed.
                    int insertID = -1;

                    AdmissionPatientCard patientCard = SelectedPatient;
                    if (patientCard) insertID = SelectedDoctor.Cards.IndexOf(patientCard) + 1;
                    else if (_selectedLineupContent == -1) insertID = 0;

                    if (insertID > -1)
                    {
                        SelectedDoctor.MoveRestMarkerGhost(SelectedDoctor.GetMarkerPosByID(insertID));
                    }
                    else SelectedDoctor.DisposeRestMarkerGhost();
                
                }

                // If actually hovering something
                if (_selectedLineupContent != -1) // Au minimum, il doit y avoir une position de selectionnée
                {
                    if (_selectedLineupContent < -1)
                    {
                        // Once it has deselect both, cancel it
                        OnCancel();
                        return;
                    }
                    else if (HoldingACardToDrop)
                    {
                        if (SelectedDraggable is DoctorRestMarker) SelectedDoctor.DisposeDragDropGhost();
                        else
                        {
                            // Content indices at or past GetRestMarkerPositionID() + 1 are shifted
                            // down by one before the ghost moves. Example: if that call returns 2,
                            // content 3 maps to 2.
                            int insertID = _selectedLineupContent;
                            int markerID = SelectedDoctor.GetRestMarkerPositionID() + 1;

                            if (insertID >= markerID) insertID--;

                            SelectedDoctor.MoveDragDropGhost(insertID);
                        }
                    }
                }
                else if (_selectedLineupContent == -1 && _pickedCard != null)
                {
                    SelectedDoctor.DisposeDragDropGhost();
                    _pickedCard.ResetOutline();
                    _pickedCard = null;
                }
                
                // Keeps the newly selected content in view within the row's own scroll.
                SelectedDoctor.EnsureCardVisibility(_selectedLineupContent);
            }
            // Vertical input - we select doctors
            else if (_pickedRestMarker == null)
            {
                // Up moves to a lower row index. Rows are browsed only while no marker is held,
                // because a marker belongs to one doctor.
                int dir    = delta.y > 0 ? -1 : 1;
                int index  = _selectedDoctorID + dir;
                // Wrapping uses only the leading filled rows. Example: with 3 active doctors,
                // moving up from 0 gives -1, which wraps to 2.
                int length = CountActiveDoctors();

                while (index < 0)      index += length;
                while (index >= length) index -= length;
                
                if (index == _selectedDoctorID) return;
                
                // Ghosts are removed from the old row before the selection moves, so none stays
                // behind.
                SelectedDoctor.DisposeRestMarkerGhost();
                SelectedDoctor.DisposeDragDropGhost();

                _selectedDoctorID = index;

                // Keeps the content index inside the new row's range, which may be shorter than
                // the old one.
                _selectedLineupContent = Mathf.Clamp(_selectedLineupContent, -1, SelectedDoctor.ContentsCount - 1);

                if (_pickedCard && SelectedDoctor.ContentsCount > 1)
                {
                    // If a held card would land on the marker slot, the selection is moved one
                    // step: forward when at 0, otherwise back.
                    int checkpointIndex = Mathf.Clamp(SelectedDoctor.GetRestMarkerPositionID() + 1, 0, SelectedDoctor.ContentsCount - 1);
                    if (_selectedLineupContent == checkpointIndex)
                    {
                        _selectedLineupContent += _selectedLineupContent == 0 ? 1 : -1;
                    }
                }

                if (HoldingACardToDrop)
                {
                    int insertID = _selectedLineupContent;
                    int markerID = SelectedDoctor.GetRestMarkerPositionID();

                    // Here the comparison uses the marker position without the +1 that the
                    // horizontal branch adds.
                    if (insertID >= markerID) insertID--;

                    SelectedDoctor.MoveDragDropGhost(insertID);
                }
            }

            RefreshHovers();
        }

        public bool IsLastDoctorSelected() => _selectedDoctorID == CountActiveDoctors() - 1;

        public bool IsFirstDoctorSelected() => _selectedDoctorID == 0;

        /// <summary>
        /// Handles one of three cases in priority order: drop a held marker, drop a held card, or
        /// pick up the selected content.
        /// </summary>
        public void OnAction()
        {
            // Drop the picked card in the position (if there's an ongoing drop)
            if (_pickedRestMarker != null)
            {
                // The marker moves only when a patient or the row head is selected; a null
                // SelectedPatient at the row head is passed through as is.
                if (SelectedPatient != null || _selectedLineupContent == -1) SelectedDoctor.OverrideDoctorRestMarkerPosition(SelectedPatient);
                SelectedDoctor.DisposeRestMarkerGhost();

                _pickedRestMarker.ResetOutline();
                _pickedRestMarker = null;
            }
            else if (_pickedCard != null)
            {
                SelectedDoctor.DisposeDragDropGhost();
                var oldBox = _pickedCard.CurrentBox;

                OnAssignToDoctor(_pickedCard);

                _pickedCard.ResetOutline();

                // OnAssignToDoctor skips TryAssignBox within the same row, so a same-row drop
                // reorders the card here and then rebuilds the list.
                if (SelectedDoctor == oldBox)
                {
                    SelectedDoctor.InsertCardIntoRightPlace(_pickedCard);
                    SelectedDoctor.RefreshCardsList();
                }

                // After the drop, selection moves to the content one past the card's index in
                // Cards.
                _selectedLineupContent = SelectedDoctor.Cards.IndexOf(_pickedCard) + 1;
                _pickedCard            = null;
            }
            // Otherwise, see if we're hovering a card to pick it up
            else if (_selectedLineupContent > -1)
            {
                var content = SelectedDraggable;

                if (content is AdmissionPatientCardDrag cardPatientDrag)
                {
                    _pickedCard = cardPatientDrag.PatientCard;
                    _pickedCard.ChangeOutlineToFocused();
                }
                else if (content is DoctorRestMarker restMarker)
                {
                    _pickedRestMarker = restMarker;
                    
                    // The ghost starts at the marker's current content position.
                    SelectedDoctor.MoveRestMarkerGhost(SelectedDoctor.GetMarkerPosByID(_selectedLineupContent));

                    _pickedRestMarker.ChangeOutlineToSelected();
                }
            }

            RefreshHovers();
        }
        
        /// <summary>
        /// Reverts whatever is held and removes its ghost, but keeps the row and content selection.
        /// </summary>
        public void OnCancel()
        {
            //Undo changes of config state changes
            if (_pickedRestMarker)
            {
                SelectedDoctor.UpdateDoctorRestMarker(true);

                SelectedDoctor.DisposeRestMarkerGhost();
                _pickedRestMarker.ResetOutline();

                _pickedRestMarker = null;
            }

            if (_pickedCard)
            {
                SelectedDoctor.DisposeDragDropGhost();
                _pickedCard.ResetOutline();
                _pickedCard.CardDrag.Selection.Dehover();

                _pickedCard = null;
            }

            RefreshHovers();
        }

        public void OnOtherAction()
        {
            // Acts only on a selected row that has at least one card.
            if (_selectedDoctorID > -1 && SelectedDoctor.Cards.Count > 0)
            {
                if (_pickedCard != null)
                {
                    // A held card is sent back to the pending box. On success its DoctorToOperate
                    // parameter is reset to 0 and the content index is clamped to the shorter row.
                    if (_pickedCard.TryAssignBox(MonoSingleton<AdmissionTableManager>.Instance.PendingBox))
                    {
                        _pickedCard.Patient.SetParamModifier("DoctorToOperate", 0);
                        _pickedCard.ResetOutline();
                        _pickedCard.CardDrag.Selection.Dehover();

                        _pickedCard = null;

                        if (_selectedLineupContent >= SelectedDoctor.ContentsCount)
                        {
                            _selectedLineupContent = SelectedDoctor.ContentsCount - 1;
                        }
                    }
                }
                else if (SelectedPatient != null) SelectedPatient.ToggleSpecialOperation();
            }

            RefreshHovers();
        }

        public bool IsAnyDoctorSelected() => _selectedDoctorID > -1;
        
        public bool IsAnyPatientSelected()
        {
            if (!IsAnyDoctorSelected()) return false;
            return SelectedPatient != null;
        }
        
        public bool IsAnythingPicked() => _pickedCard != null || _pickedRestMarker != null;

        public AdmissionPatientCard GetPickedPatient() => _pickedCard;
        
        public AdmissionPatientCard GetFocusedOrHoveredPatient()
        {
            // A focused card takes precedence over a hovered one in the selected row.
            if (_selectedDoctorID < 0) return null;

            DoctorRow row = DoctorRows[_selectedDoctorID];

            var patient = row.GetFocusedCard() as AdmissionPatientCard;
            if (patient == null) patient = row.GetHoveredCard() as AdmissionPatientCard;

            return patient;
        }

        //return if the rest marker is picked or not
        public bool IsRestMarkerPicked() => _pickedRestMarker != null;
        

        public void ResetPickedPatient()
        {
            if (_pickedCard == null) return;

            _pickedCard.ResetOutline();
            _pickedCard.CardDrag.Selection.Dehover();
            _pickedCard = null;
            
            // Selection steps back one content, but not below 0; an empty row goes to the row head
            // instead.
            if (SelectedDoctor != null) // Si le player annule, on retourne sur le content d'avant
            {
                if (SelectedDoctor.Cards.Count == 0)
                {
                    _selectedLineupContent = -1;
                    return;
                }

                _selectedLineupContent--;
                if (_selectedLineupContent < 0) _selectedLineupContent = 0;
                
                SelectedDraggable.Selection.Hover();
            }
        }

    #endregion

    #region Doctors List

        /// <summary>
        /// Rebuilds the ward lists from all doctors of player 0, skipping unhealthy, in-rehab and
        /// civilian ones.
        /// </summary>
        private void PopulateDoctorsList()
        {
            // Initialize a new lineups list & populating it with the existing doctors
            if (_doctors == null) _doctors = new Dictionary<string, List<ActorHuman>>();
            else _doctors.Clear();

            // The pooled list is filled by reference and returned at the end, so it must not be
            // kept after this method.
            List<ActorHuman> doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsWithJob("doctor", ref doctors);

            // All three wards are always created, so every GetDoctorType result is a valid key.
            _doctors["physical"]      = new List<ActorHuman>();
            _doctors["chemical"]      = new List<ActorHuman>();
            _doctors["psychological"] = new List<ActorHuman>();

            foreach (ActorHuman doctor in doctors)
            {
                if (doctor.UnhealthyOrInRehab || doctor.ConsideredCivilian) continue;

                string type = GetDoctorType(doctor);
                _doctors[type].Add(doctor);
            }

            ObjectPool.ReturnToGenericPool(doctors);
        }

        /// <summary>
        /// Moves a doctor into the list that matches its current specialty and removes it from any
        /// other list. Rows change only when the affected list is the current ward, or is the
        /// physical list while the doctor's specialty ward room does not exist.
        /// </summary>
        private void AddToDoctorList(ActorHuman doctor)
        {
            if (doctor == null) return;
            
            // When a doctor finished configurating in the doctor's offsite lodging, it adds the actor into the dictionary if it has the right job & isn't from another
            if (!ActorMovable.IsJobCompatible(doctor.Job, "doctor")) return;

            string doctorType = GetDoctorType(doctor);
            bool notConfigured = false;

            // Without the matching ward room a specialist is flagged, and that flag brings the
            // physical list into the row-update rule.
            PlayerHuman human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            if (doctorType == "chemical" && human.Actors.FindBuildingRoom("hospital_chemical_ward") == null) notConfigured = true;
            else if (doctorType == "psychological" && human.Actors.FindBuildingRoom("hospital_psychological_ward") == null) notConfigured = true;
            
            foreach (var list in _doctors)
            {
                if (list.Value.Contains(doctor) && list.Key != doctorType)
                {
                    list.Value.Remove(doctor);
                    if (MonoSingleton<AdmissionTableManager>.Instance.CurrentWard == list.Key || (list.Key == "physical" && notConfigured)) RemoveFromDoctorBoxes(doctor);
                }
                else if (list.Key == doctorType && !list.Value.Contains(doctor))
                {
                    _doctors[doctorType].Add(doctor);
                    if (MonoSingleton<AdmissionTableManager>.Instance.CurrentWard == list.Key || (list.Key == "physical" && notConfigured))
                    {
                        foreach (DoctorRow row in doctorRows)
                        {
                            // An earlier row already holding this doctor stops the search;
                            // otherwise the doctor takes the first empty row.
                            if (row.Doctor == doctor) break;

                            if (row.Doctor == null)
                            {
                                row.AssignDoctor(doctor);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only holders whose building type contains "hospital" or is compatible with staff lodging
        /// cause a doctor-list update.
        /// </summary>
        private void OnActorEnter(ActorHolder holder, ActorHuman human) 
        {
            var room = holder.Building;
            if (room == null) return;

            if (room.Type.Contains("hospital") || ActorBuilding.IsTypeCompatible(room.Type, "staff_lodging"))
            {
                AddToDoctorList(human); 
            }
        }

        /// <summary>
        /// Any job other than the two specialist jobs counts as physical.
        /// </summary>
        private string GetDoctorType(ActorHuman doctor)
        {
            string type;

            switch (doctor.JobNoTier) 
            {
                case "doctor_spec_chemical": 
                    type = "chemical"; 
                    break;

                case "doctor_spec_psychological": 
                    type = "psychological"; 
                    break;

                default: 
                    type = "physical"; 
                    break;
            }

            return type;
        }

        /// <summary>
        /// One pass that disposes the doctor's row and pulls the next doctor, with its cards, into
        /// each gap. Example: rows A, B, C with A removed become B, C, empty.
        /// </summary>
        private void RemoveFromDoctorBoxes(ActorHuman doctor)
        {
            // Shift any empty doctor slot so they all progress forward
            for (int i = 0; i < doctorRows.Length; i++) 
            {
                var row = doctorRows[i];

                // If we find a doctor we need to dispose, dispose it :)
                if (doctor != null && doctor == row.Doctor) row.Dispose();

                // If this is an empty space, fetch the right-most doctor & initiate the assignment sequence
                if (row.Doctor == null && i + 1 < doctorRows.Length)
                {
                    var replacement = doctorRows[i + 1];
                    // An empty next row leaves the gap in place; the scan still moves on to later
                    // rows.
                    if (replacement.Doctor == null) continue;

                    row.AssignDoctor(replacement.Doctor);

                    foreach (PatientCard card in replacement.Cards) ((AdmissionPatientCard)card).TryAssignBox(row);

                    replacement.Dispose();
                }
            }
        }

    #endregion

    #region Doctor Management

        public void AssignDoctors()
        {
            // Uses the list for the ward the admission table currently shows; the ward must be one
            // of the three keys.
            string ward    = MonoSingleton<AdmissionTableManager>.Instance.CurrentWard;
            AssignDoctors(_doctors[ward]);

            foreach (var row in doctorRows) if (row.Doctor != null) return;
        }

        private void AssignDoctors(List<ActorHuman> doctors)
        {
            // Doctors go into empty rows in array order and list order; doctors beyond the free
            // rows are left out.
            if (doctors.Count == 0) return;

            var availableBoxes = ObjectPool.GetFromGenericPool<Queue<DoctorRow>>();

            foreach (DoctorRow item in doctorRows) if (item.Doctor == null) availableBoxes.Enqueue(item);

            foreach (ActorHuman doctor in doctors)
            {
                if (availableBoxes.Count == 0) break;
                
                DoctorRow row = availableBoxes.Dequeue();
                row.AssignDoctor(doctor);
            }

            // The pooled queue is emptied before it is returned, so the next user receives it
            // empty.
            if (availableBoxes.Count > 0) availableBoxes.Clear();

            ObjectPool.ReturnToGenericPool(availableBoxes);
        }

        public void DisposeDoctors()
        {
            foreach (var row in doctorRows)
            {
                row.DisposeDoctor();
            }
        }

    #endregion

    #region Count

        /// <summary>
        /// True if any row holds the patient.
        /// </summary>
        public bool HasPatient(ActorHuman patient)
        {
            foreach (DoctorRow row in doctorRows)
            {
                if (row.HasPatient(patient)) return true;
            }

            return false;
        }

        //return the number of doctor in the lineup board without counting new doctors
        public int CountActiveDoctors()
        {
            // Counts only the leading run of filled rows, e.g. filled, filled, empty, filled gives
            // 2; RemoveFromDoctorBoxes shifts doctors forward to keep this run unbroken.
            for (int i = 0; i < doctorRows.Length; i++)
            {
                if (doctorRows[i].Doctor == null) return i;
            }

            return doctorRows.Length;
        }

        //return the number of doctors in the given ward
        public int CountDoctorsInWard(string ward)
        {
            // The ward must be one of the three keys that PopulateDoctorsList creates.
            return _doctors[ward].Count;
        }

    #endregion

        public void Dispose()
        {
            // Called from OnDisable, so the board stops reacting to actor arrivals while inactive.
            Events.ActorsHolder.OnEnter -= OnActorEnter;
        }
    }
}
