/*
 * Runs the rehab table interior. Activate collects the actors that player 0's container returns
 * for the "rehab" state and keeps those whose building, or the building their enter/leave
 * behaviour targets, is a rehab tent. It spawns a pooled card for each of these into one of four
 * boxes, and Deactivate disposes them. Selection works on two levels: a highlighted box and, once
 * that box is opened, its card list. OnNavigationInput, OnAction and OnCancel move between these
 * levels and carry a picked card to another box. Card layout is deferred through a flag that
 * Update consumes, using a clamped scroll offset, and a separate emergency path prepares, shows
 * and dismisses cards in every box at once.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class RehabTableManager : Base.MonoSingleton<RehabTableManager>
    {
        /// <summary>
        /// Type of a box; GetFocusName maps the first four values to the focus strings, and Any or
        /// any other value to DEFAULT_FOCUS.
        /// </summary>
        public enum CardBoxType : int
        {
            Pending,
            Trenches,
            HQ,
            ReleaseFromDuty,
            Any
        }

        #region CONSTANTS

        /// <summary>
        /// Focus names sent with the OnInteriorFocus events and kept in _lastFocus; the
        /// CurrentFocusIs properties and GetFocusedBox compare against them.
        /// </summary>
        public const string PENDING_FOCUS = "pending";
        public const string TRENCHES_FOCUS = "trenches";
        public const string HQ_FOCUS = "hq";
        public const string RELASE_FOCUS = "relaseFromDuty";
        public const string DEFAULT_FOCUS = "table";

        #endregion

        public bool IsActive { get; private set; }
        public ISelectable Selected { get; private set; }

        [SerializeField] private string patientCardPool;

        [SerializeField] private RehabPatientCardBox pendingBox;
        [SerializeField] private RehabPatientCardBox trenchesBox;
        [SerializeField] private RehabPatientCardBox hqBox;
        [SerializeField] private RehabPatientCardBox releaseBox;

        [SerializeField] private Transform topCardPosition;
        [SerializeField] private Transform bottomCardPosition;
        [SerializeField] private Color selectedBoxColor;

        [SerializeField] private PatientInspect inspect;

        public PatientInspect PatientInspect { get { return inspect; } }

        public RehabPatientCardBox PendingBox { get { return pendingBox; } }
        public RehabPatientCardBox TrenchesBox { get { return trenchesBox; } }
        public RehabPatientCardBox HQBox { get { return hqBox; } }
        public RehabPatientCardBox ReleaseBox { get { return releaseBox; } }

        /// <summary>
        /// Requests a layout of _cards; Update clears it and lays the cards out once, so several
        /// requests in one frame cost a single pass.
        /// </summary>
        private bool _refreshCardsPosition;
        /// <summary>
        /// Cards of the currently opened box, taken from its Cards in SetOpened; null when no box
        /// is open or after ResetCachedCards.
        /// </summary>
        private List<PatientCard> _cards;

        /// <summary>
        /// Card chosen to move into another box; set by OnAction or by the gamepad auto-pick, and
        /// moved by the next OnAction on a different box.
        /// </summary>
        private RehabPatientCard PickedCard;
        public bool IsCardPickedUp => PickedCard != null;

        /// <summary>
        /// After clamping this lies between minus GetMaxScrollOffset and zero; a more negative
        /// value means the list is scrolled further down.
        /// </summary>
        private float _scrollOffset;
        /// <summary>
        /// Height of one card plus a small gap, measured from the first card opened and reused as
        /// the scroll step.
        /// </summary>
        private float _singleCardHeight;

        /// <summary>
        /// True while a box's card list is open for browsing, not just highlighted.
        /// </summary>
        private bool _cardsOpened;
        public bool CurrentFocusIsPending => _lastFocus == PENDING_FOCUS;
        public bool CurrentFocusIsTrenches => _lastFocus == TRENCHES_FOCUS;
        public bool CurrentFocusIsHQ => _lastFocus == HQ_FOCUS;
        public bool CurrentFocusIsRelease => _lastFocus == RELASE_FOCUS;

        public const int timeToIncludePatient = 75;

        #region CORE

        /// <summary>
        /// Built once in Activate in the order pending, trenches, HQ, release; this order drives
        /// left/right navigation and decides which box FocusFirstNonEmptyBox prefers.
        /// </summary>
        private RehabPatientCardBox[] boxes;
        /// <summary>
        /// Reused three-slot buffer filled by GetTargettableBoxes.
        /// </summary>
        private RehabPatientCardBox[] targettableBoxes;

        /// <summary>
        /// Must be paired with Deactivate: each call subscribes the controller and language
        /// handlers, and Deactivate removes them.
        /// </summary>
        public void Activate()
        {
            inspect.HideDetails();
            IsActive = true;

            if (boxes == null)
            {
                boxes = new RehabPatientCardBox[]
                {
                    pendingBox,
                    trenchesBox,
                    hqBox,
                    releaseBox
                };

                targettableBoxes = new RehabPatientCardBox[boxes.Length - 1];
            }

            // Pooled list borrowed here and returned after the loop.
            var rehabPatients = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

            // Stored in the field so RefreshPreparedCards can use it later.
            player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            player.Actors.GetAllActorsWithJobAndState("", "rehab", ref rehabPatients);

            foreach (var actor in rehabPatients)
            {
                var building = actor.ActorContaining as ActorBuilding;

                // An actor walking in or out is not contained by the building yet, so the target
                // building of its behaviour is used instead.
                if (building == null)
                {
                    var holder = actor.CurrentBehaviour as AIBehaviourLeaveEnterHolder;

                    if (holder != null)
                    {
                        building = holder.Building;
                    }
                }

                if (building == null)
                {
                    continue;
                }

                if (!building.IsType("rehab_tent"))
                {
                    continue;
                }

                SpawnPatientCard(actor);
            }

            ObjectPool.ReturnToGenericPool(rehabPatients);

            FocusFirstNonEmptyBox();

            Base.Events.Generic.OnControllerStateChange += OnControllerStateChange;
            Base.Events.Generic.OnLanguageChanged += RefreshCards;
            Events.UI.Other.OnInteriorOpen.Invoke("rehab", true);
        }

        /// <summary>
        /// Unsubscribes the handlers Activate added, disposes the inspect panel and all four boxes,
        /// and forgets the open list and focus name so the next Activate starts over.
        /// </summary>
        public void Deactivate()
        {
            Dispose();
            inspect.Dispose();

            IsActive = false;

            pendingBox.Dispose();
            trenchesBox.Dispose();
            hqBox.Dispose();
            releaseBox.Dispose();

            _cards = null;
            _lastFocus = null;

            Events.UI.Other.OnInteriorOpen.Invoke("rehab", false);
        }

        private void Dispose()
        {
            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;
            Base.Events.Generic.OnLanguageChanged -= RefreshCards;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _cards = null;
        }

        /// <summary>
        /// Switching to gamepad makes sure a box is highlighted, or drops the box outlines while a
        /// list is open. It then focuses the first card of the focused box, and a box with exactly
        /// one card has that card picked at once. Switching to mouse drops the pick and deselects
        /// the cards of the selected box.
        /// </summary>
        private void OnControllerStateChange()
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                if (!_cardsOpened)
                {
                    FocusFirstNonEmptyBox();
                }
                else
                {
                    for (int i = 0; i < boxes.Length; i++)
                    {
                        boxes[i].Selection.RemoveForcedOutline();
                    }
                }

                if (_cards != null && _cards.Count > 0)
                {
                    var box = GetFocusedBox();
                    box.SelectCardById(0);
                    if (box.Cards.Count == 1)
                    {
                        PickedCard = box.Cards[0] as RehabPatientCard;
                        SetSelected(box);
                    }
                }
            }
            else
            {
                if (PickedCard)
                {
                    PickedCard.CardDrag.Selection.Deselect();
                }
                PickedCard = null;
                if (Selected is RehabPatientCardBox box)
                {
                    box.Selection.RemoveForcedOutline();
                    foreach (var card in box.Cards)
                    {
                        card.CardDrag.Selection.Deselect();
                    }
                }
            }
        }

        /// <summary>
        /// Called on language change to refresh each card's details and the inspect panel; every
        /// card in the boxes must be a RehabPatientCard or the cast throws.
        /// </summary>
        private void RefreshCards()
        {
            for (int i = 0; i < boxes.Length; i++)
            {
                foreach (var card in boxes[i].Cards)
                {
                    ((RehabPatientCard)card).Details.RefreshData();
                }
            }
            if (this.PatientInspect) this.PatientInspect.RefreshData();
        }

        /// <summary>
        /// Maps _lastFocus back to its box; returns null when _lastFocus is null or holds the
        /// default name.
        /// </summary>
        private RehabPatientCardBox GetFocusedBox()
        {
            if (CurrentFocusIsPending)
                return PendingBox;

            if (CurrentFocusIsTrenches)
                return trenchesBox;

            if (CurrentFocusIsHQ)
                return hqBox;

            if (CurrentFocusIsRelease)
                return releaseBox;

            return null;
        }

        public void OnInspectScroll(float dir)
        {
            this.inspect.SetScrollDir(dir);
        }

        /// <summary>
        /// Does nothing when a mouse is in use or every box is empty. Otherwise it highlights the
        /// first box with cards through SetSelected, which also redraws the red blocked-box
        /// outlines for the picked card.
        /// </summary>
        public void FocusFirstNonEmptyBox()
        {
            var node = FindFirstNonEmptyBox();

            if (PlayerAgentBase.GamepadInUse && node)
            {
                SetSelected(node);
            }
        }

        /// <summary>
        /// Clears the pick and closes any open list through SetOpened(null), which also resets the
        /// cached cards and all outlines.
        /// </summary>
        public void ResetSelection()
        {
            PickedCard = null;

            inspect.HideDetails();
            _cardsOpened = false;
            this.SetOpened(null, false, false);
        }

        /// <summary>
        /// Fills and returns the same shared array on every call with the boxes other than
        /// Selected. It expects Selected to be one of the four boxes, because only three slots
        /// exist.
        /// </summary>
        public RehabPatientCardBox[] GetTargettableBoxes()
        {
            int i = 0;

            foreach (var box in boxes)
            {
                if (Selected as RehabPatientCardBox != box)
                {
                    targettableBoxes[i++] = box;
                }
            }

            return targettableBoxes;
        }

        private RehabPatientCardBox FindFirstNonEmptyBox()
        {
            foreach (var box in boxes)
            {
                if (box.Cards.Count > 0)
                {
                    return box;
                }
            }

            return null;
        }

        /// <summary>
        /// Outline order matters: all forced outlines are cleared first, then boxes that reject
        /// PickedCard turn red, and the selected box is painted last so its colour wins even when
        /// it is also blocked.
        /// </summary>
        public void SetSelected(ISelectable selectable)
        {
            Selected = selectable;

            foreach (var box in boxes)
            {
                box.Selection.RemoveForcedOutline();
            }

            ToggleHighlightBlockedBoxes(true, PickedCard);

            if (selectable is RehabPatientCardBox selectedBox)
            {
                selectedBox.Selection.ForceOutline(selectedBoxColor);
            }
        }

        /// <summary>
        /// Focus name of the most recently opened box; null before any box is opened.
        /// </summary>
        private string _lastFocus;

        /// <summary>
        /// Set between ShowAllCards and HideAllCards; RefreshPreparedCards acts only while it is
        /// true.
        /// </summary>
        private bool emergencyPreparing = false;
        /// <summary>
        /// Threshold reported by the player's actors for the current emergency; zero means no
        /// emergency is being prepared.
        /// </summary>
        private Vector2 rehabTreshold = Vector2.zero;

        /// <summary>
        /// Opens selectable as the browsed box, or stops browsing when it is null. The previous
        /// list's cards get default values passed to OverrideTransform, and every card is dehovered
        /// before the new list is taken. The previous focus name goes out with OnInteriorFocusEnter
        /// before _lastFocus changes, and the new one with OnInteriorFocusExit afterwards. With
        /// forceSelectFirstCard, the first card is picked and a box is re-highlighted; otherwise a
        /// gamepad only focuses the first card.
        /// </summary>
        public void SetOpened(ISelectable selectable, bool forceSelectFirstCard = false, bool allowFocusFirstCard = true)
        {
            Selected = selectable;
            _refreshCardsPosition = true;

            if (_cards != null && _cards.Count > 0)
            {
                ResetCachedCards();
            }

            foreach (var box in boxes)
            {
                box.Selection.RemoveForcedOutline();

                foreach (var card in box.Cards)
                {
                    card.CardDrag.Selection.Dehover();
                }
            }
            if (selectable is RehabPatientCardBox selectedBox)
            {
                _cards = selectedBox.Cards;

                if (!string.IsNullOrEmpty(_lastFocus)) Events.UI.Other.OnInteriorFocusEnter.Invoke("rehab", _lastFocus);
                _lastFocus = GetFocusName(selectedBox.Type);
                Events.UI.Other.OnInteriorFocusExit.Invoke("rehab", _lastFocus);

                if (Mathf.Approximately(_singleCardHeight, 0) && _cards != null && _cards.Count > 0)
                {
                    // Measured only once; 0.006 is added as spacing, so a card 0.1 high gives a
                    // 0.106 scroll step.
                    _singleCardHeight = _cards[0].GetCardHeight(true) + 0.006f;
                }

                if (forceSelectFirstCard)
                {
                    if (selectedBox.Cards.Count > 0)
                    {
                        PickedCard = selectedBox.Cards[0] as RehabPatientCard;
                    }
                    this.FocusFirstNonEmptyBox();
                }

                if (PickedCard)
                {
                    PickedCard.CardDrag.Selection.Hover();
                }
                else if (allowFocusFirstCard && selectedBox.Cards.Count > 0 && PlayerAgentBase.GamepadInUse)
                {
                    selectedBox.SelectCardById(0);
                }
            }
            _cardsOpened = Selected != null;
        }

        /// <summary>
        /// Lays cards out at most once per frame, and only when something has set
        /// _refreshCardsPosition.
        /// </summary>
        private void Update()
        {
            if (!_refreshCardsPosition)
            {
                return;
            }

            _refreshCardsPosition = false;
            RefreshCardPositions();
        }

        /// <summary>
        /// Places the open list between the top and bottom anchors, shifted by _scrollOffset; when
        /// no box is selected it resets the cached cards instead.
        /// </summary>
        public void RefreshCardPositions()
        {
            if (Selected is RehabPatientCardBox box)
            {
                PatientCardBox.UpdateCardsPosition(_cards, topCardPosition, bottomCardPosition, _scrollOffset);
            }
            else
            {
                ResetCachedCards();
            }
        }

        /// <summary>
        /// Starts emergency preparation. Every box prepares its cards against the threshold the
        /// player's actors report for this type, then lays out the prepared cards between that
        /// box's own anchors. The type and threshold are kept so RefreshPreparedCards can repeat
        /// this.
        /// </summary>
        public void ShowAllCards(PlayerActorsContainer.EmergencyType type)
        {
            emergencyType = type;
            emergencyPreparing = true;
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            rehabTreshold = player.Actors.GetRehabEmergencyTreshold(type);

            foreach (var box in boxes)
            {
                box.PrepareCardsForEmergency(player, type, rehabTreshold);

                PatientCardBox.UpdateCardsPosition(box.PrepardCards, box.topPosition, box.bottomPosition, _scrollOffset);
            }
        }

        /// <summary>
        /// Ends emergency preparation. Each box unprepares its cards, and its card list is then
        /// routed through ResetCachedCards so every card gets default values passed to
        /// OverrideTransform; _cards ends up null.
        /// </summary>
        public void HideAllCards()
        {
            this.emergencyPreparing = false;
            rehabTreshold = Vector2.zero;

            ResetCachedCards();
            foreach (var box in boxes)
            {
                box.UnprepareCardsForEmergency();

                this._cards = box.Cards;

                ResetCachedCards();
            }

            _cards = null;
        }

        /// <summary>
        /// Sends each box's prepared cards toward its out anchor instead of its bottom one, then
        /// has the box dispose them; emergencyPreparing stays set.
        /// </summary>
        public void OnEmergencyMeasure()
        {
            foreach (var box in boxes)
            {
                PatientCardBox.UpdateCardsPosition(box.PrepardCards, box.topPosition, box.outPosition, _scrollOffset);

                box.DisposePreparedCards();
            }
        }

        /// <summary>
        /// Repeats the preparation using the stored type and threshold and the player field set in
        /// Activate; returns early outside preparation or when the threshold is zero.
        /// </summary>
        public void RefreshPreparedCards()
        {
            if (!this.emergencyPreparing || rehabTreshold == Vector2.zero)
            {
                return;
            }

            foreach (var box in boxes)
            {
                box.PrepareCardsForEmergency(player, emergencyType, rehabTreshold);

                this._cards = box.Cards;

                ResetCachedCards();

                PatientCardBox.UpdateCardsPosition(box.PrepardCards, box.topPosition, box.bottomPosition, _scrollOffset);
            }
        }

        /// <summary>
        /// Passes default position and rotation to OverrideTransform on each cached card, then
        /// drops the list reference; does nothing when no list is cached.
        /// </summary>
        private void ResetCachedCards()
        {
            if (_cards == null)
            {
                return;
            }

            foreach (PatientCard card in _cards)
            {
                card.CardDrag.OverrideTransform(default(Vector3), default(Quaternion));
            }

            _cards = null;
        }

        /// <summary>
        /// A positive delta raises the offset one card step toward zero; any other value, zero
        /// included, lowers it one step, e.g. by 0.106 per tick, until the clamp stops it.
        /// </summary>
        public void ScrollPendingCardPositions(float delta)
        {
            if (_cards == null || _cards.Count == 0)
            {
                return;
            }

            _refreshCardsPosition = true;

            delta = delta > 0 ? 1 : -1;
            _scrollOffset += (delta * _singleCardHeight);

            ClampScrollOffset();
        }

        private void ClampScrollOffset()
        {
            float minOffset = -GetMaxScrollOffset();
            _scrollOffset = Mathf.Clamp(_scrollOffset, minOffset, 0);
        }

        /// <summary>
        /// Total list height minus the visible span between the anchors, measured in the top
        /// anchor's local space and floored at zero. Example: 6 cards at a 0.1 step give 0.6, and a
        /// 0.4 span leaves 0.2, so the offset may range from -0.2 to 0.
        /// </summary>
        private float GetMaxScrollOffset()
        {
            float maxOffset = 0;

            foreach (var card in _cards)
            {
                maxOffset += _singleCardHeight;
            }

            var diff = topCardPosition.InverseTransformPoint(this.bottomCardPosition.position);

            maxOffset -= Mathf.Abs(diff.y);

            if (maxOffset < 0)
            {
                return 0;
            }
            return maxOffset;
        }
        #endregion

        #region ADDONS
        /// <summary>
        /// With a gamepad it first keeps the focused card in view, then requests a layout; does
        /// nothing when no list is open.
        /// </summary>
        public void CheckCardPositions()
        {
            if (_cards == null)
            {
                return;
            }

            if (PlayerAgentBase.GamepadInUse)
            {
                CheckScrollOffset();
            }

            _refreshCardsPosition = true;
        }

        /// <summary>
        /// currentScroll counts the cards scrolled past. Example with a 0.1 step and an offset of
        /// -0.2 (currentScroll 2): focused card 6 is four below, so the offset jumps to -0.3 and
        /// card 6 becomes the fourth visible. Focused card 2 gives -0.1 so one card shows above it,
        /// and card 3 leaves the offset unchanged. A focused first card yields +0.1, which the
        /// clamp turns into 0.
        /// </summary>
        public void CheckScrollOffset()
        {
            int focusedIndex = -1;
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i].IsFocused)
                {
                    focusedIndex = i;
                    break;
                }
            }

            if (focusedIndex != -1)
            {
                float resultOffset = _scrollOffset;

                int currentScroll = -Mathf.RoundToInt(this._scrollOffset / _singleCardHeight);

                 if (focusedIndex - currentScroll > 3)
                {
                    resultOffset = -(focusedIndex - 3) * _singleCardHeight;
                }
                else if (currentScroll - focusedIndex > -1)
                {
                    resultOffset = -(focusedIndex - 1) * _singleCardHeight;
                }

                this._scrollOffset = resultOffset;
                this._scrollOffset = ClampScrollOffset(this._scrollOffset, -GetMaxScrollOffset());
            }
        }

        /// <summary>
        /// Clamps between the given lower bound, passed in as a negative number, and zero.
        /// </summary>
        public float ClampScrollOffset(float scrollOffset, float maxOffset)
        {
            return Mathf.Clamp(scrollOffset, maxOffset, 0f);
        }
        #endregion

        #region USER INPUT
        /// <summary>
        /// Mostly horizontal input moves the highlight to the neighbouring box with wrap-around,
        /// e.g. right from release at index 3 goes to pending at 0. It does so only while no list
        /// is open or a card is picked. With a list open and nothing picked, vertical input cycles
        /// the cards instead. Returns true only in that second case.
        /// </summary>
        public bool OnNavigationInput(Vector2 delta)
        {
            if (Selected is RehabPatientCardBox box)
            {
                if ((Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) && (!_cardsOpened || PickedCard != null))
                {
                    int i = System.Array.IndexOf(boxes, box) + (delta.x > 0 ? 1 : -1);

                    while (i >= boxes.Length) { i -= boxes.Length; }
                    while (i < 0) { i += boxes.Length; }
                    var targetBox = boxes[i];

                    this.SetSelected(targetBox);
                }
                else if (_cardsOpened && PickedCard == null) 
                {
                    box.CycleCards(delta.y);
                    CheckCardPositions();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backs out one level. It drops a picked card and reopens that card's box when the list
        /// holds more than one card; otherwise it closes an open list but keeps its box
        /// highlighted. With nothing open, it toggles the RehabInterior camera state.
        /// </summary>
        public void OnCancel()
        {
            if (PickedCard != null && _cards.Count > 1)
            {
                SetOpened(PickedCard.CurrentBox, false);

                PickedCard.ResetOutline();
                PickedCard = null;
            }
            else if (_cardsOpened)
            {
                PickedCard = null;

                // Captured first because SetOpened(null) overwrites Selected.
                var focusedBox = Selected;

                SetOpened(null);
                SetSelected(focusedBox);
                inspect.HideDetails();
                _cardsOpened = false;
            }
            else
            {
                RTSCamera.ToggleCustomState("RehabInterior");
            }
        }

        /// <summary>
        /// With a picked card, it moves the card to the selected box, then reopens the source box
        /// if cards remain or highlights the first non-empty box if not. Without a pick, it opens a
        /// closed non-empty box, or in an open list picks the focused card so the next action can
        /// move it.
        /// </summary>
        public void OnAction()
        {
            if (!(Selected is RehabPatientCardBox targetBox))
            {
                return;
            }

            if (PickedCard != null)
            {
                var pickedBox = PickedCard.CurrentBox;

                if (pickedBox == targetBox)
                {
                    return;
                }

                if (!TryAssignPickedCardToBox(targetBox))
                {
                    return;
                }

                PickedCard.ResetOutline();
                PickedCard = null;

                // A box left with a single card reopens with that card picked at once.
                if (pickedBox.Cards.Count > 0)
                {
                    this._cardsOpened = true;
                    this.SetOpened(pickedBox, forceSelectFirstCard: pickedBox.Cards.Count == 1);
                }
                else
                {
                    this._cardsOpened = false;
                    this.SetOpened(null);
                    FocusFirstNonEmptyBox();
                }
            }
            else
            {
                if (!_cardsOpened)
                {
                    if (targetBox.Cards.Count == 0)
                        return;

                    SetOpened(targetBox, forceSelectFirstCard: targetBox.Cards.Count == 1);

                    _cardsOpened = true;
                    return;
                }
                else
                {
                    foreach (var card in targetBox.Cards)
                    {
                        if (card.IsFocused && card is RehabPatientCard wsard)
                        {
                            PickedCard = wsard;
                            // Re-highlights the first box with cards so a gamepad can steer toward
                            // a destination, with boxes that reject the card outlined in red.
                            FocusFirstNonEmptyBox();
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region CARD RELATED
        /// <summary>
        /// Returns false when nothing is picked or the card refuses the box. On success the card
        /// gets default values passed to OverrideTransform, is dehovered, and the list is laid out
        /// immediately rather than on the next Update.
        /// </summary>
        private bool TryAssignPickedCardToBox(RehabPatientCardBox box)
        {
            var prevBox = PickedCard;

            if (prevBox == null)
            {
                return false;
            }

            var prevIndex = _cards.IndexOf(PickedCard);

            if (PickedCard.TryAssignBox(box, false))
            {
                prevBox.CardDrag.OverrideTransform(default(Vector3), default(Quaternion));
                prevBox.CardDrag.Selection.Dehover();

                RefreshCardPositions();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Soldiers and enemy soldiers go to the box chosen by their PostRehabDecision parameter: 1
        /// trenches, 2 HQ, 3 release, any other value pending. Every other patient goes to release.
        /// A card no box accepts goes straight back to the pool; an accepted one is placed directly
        /// at its default position.
        /// </summary>
        public void SpawnPatientCard(ActorHuman patient)
        {
            var card = ObjectPool.GetFromPool(patientCardPool).GetComponent<RehabPatientCardDrag>();

            card.PatientCard.AssignPatient(patient);

            RehabPatientCardBox box;
            
            if (patient.IsJob("soldier") || patient.IsJob("enemy_soldier"))
            {
                switch ((int)patient.GetParam("PostRehabDecision"))
                {
                    default: box = pendingBox; break;
                    case 1: box = trenchesBox; break;
                    case 2: box = hqBox; break;
                    case 3: box = releaseBox; break;
                }
            }
            else
            {
                box = releaseBox;
            }

            card.PatientCard.TryAssignBox(box, false);
            if (card.PatientCard.CurrentBox == null)
            {
                ObjectPool.ReturnToPool(card.PatientCard.CardDrag);
            }
            else
            {
                card.PatientCard.CardDrag.transform.position = card.PatientCard.CardDrag.DefaultPosition;
            }
        }

        public static string GetFocusName(CardBoxType type)
        {
            switch (type)
            {
                case CardBoxType.Pending: return PENDING_FOCUS;
                case CardBoxType.Trenches: return TRENCHES_FOCUS;
                case CardBoxType.HQ: return HQ_FOCUS;
                case CardBoxType.ReleaseFromDuty: return RELASE_FOCUS;
            }
            return DEFAULT_FOCUS;
        }

        #endregion

        #region OUTLINE RELATED

        /// <summary>
        /// With state true and a card, it outlines in red each box whose CanAddCard rejects the
        /// card and leaves the other boxes untouched; otherwise it removes the forced outline from
        /// all four boxes.
        /// </summary>
        public void ToggleHighlightBlockedBoxes(bool state, PatientCard card)
        {
            if (state && card != null)
            {
                if (!PendingBox.CanAddCard(card, false))
                    PendingBox.Selection.ForceOutline(Color.red);

                if (!TrenchesBox.CanAddCard(card, false))
                    TrenchesBox.Selection.ForceOutline(Color.red);

                if (!HQBox.CanAddCard(card, false))
                    HQBox.Selection.ForceOutline(Color.red);

                if (!ReleaseBox.CanAddCard(card, false))
                    ReleaseBox.Selection.ForceOutline(Color.red);
            }
            else
            {
                PendingBox.Selection.RemoveForcedOutline();
                TrenchesBox.Selection.RemoveForcedOutline();
                HQBox.Selection.RemoveForcedOutline();
                ReleaseBox.Selection.RemoveForcedOutline();
            }
        }
        #endregion

        #region SAVEME STUFF

        /// <summary>
        /// Set in Activate and used by RefreshPreparedCards; emergencyType below holds the type
        /// last passed to ShowAllCards.
        /// </summary>
        private PlayerHuman player;
        private PlayerActorsContainer.EmergencyType emergencyType;

        #endregion
    }
}
