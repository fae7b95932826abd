/*
 * Shows a building's owner's hungry and starving units as two rows of pooled locator cards, along
 * with head counts and a morale-impact figure. State-change events subscribed in Activate and
 * dropped in OnDeactivate trigger OnRefresh. OnRefresh clears every card, walks the owner's
 * actors, spawns a card per hungry or starving actor into the matching list, then calls SortCards.
 * SortCards lays out the starving row, chains gamepad navigation and records the row width. Update
 * scrolls that row when the mouse sits at a screen edge, with PositionAt clamping the row against
 * that recorded width.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace FieldHospital
{
    public class HUDHungerSubview : HUDCardView
    {
        /// <summary>
        /// Taken from the first starving card's rect while its width is still approximately zero,
        /// then reused for every layout and clamp.
        /// </summary>
        public Vector2 StarvingSingleCardSize { get; private set; }

        [SerializeField] Transform starvingCardsParent = null;
        [SerializeField] protected TMP_Text hungryCounter = null;
        [SerializeField] protected TMP_Text hungryCivilianCounter = null;
        [SerializeField] protected TMP_Text starvingCounter = null;
        [SerializeField] protected TMP_Text starvingCivilianCounter = null;
        /// <summary>
        /// Starving cards live apart from the inherited cards list, which holds the hungry row.
        /// </summary>
        readonly List<HUDCard> _starvingCards = new (100);
        [SerializeField] GameObject emptyStarvingViewParent = null;
        [SerializeField] TMP_Text moraleImpactNum = null;
        List<ActorHuman> _personel = new List<ActorHuman>();
        StringBuilder _moraleBuilder;

        bool _starvingScrollingOn;
        /// <summary>
        /// Set to plus or minus 10000, far past either clamp bound, so scrolling runs until
        /// PositionAt stops it.
        /// </summary>
        float _starvingScrollTargetPos;
        float _totalStarvingWidth;
        StringBuilder _civilianUnitsBuilder;
        public ActorBuilding Building => (SubParent as HUDBuildingView)?.Building;
        public AIBehaviourKitchenLoop Behaviour => Building.CurrentBehaviour as AIBehaviourKitchenLoop;
        public IEnumerable<HUDCard> StarvingCards => _starvingCards;
        public RectTransform StarvingCardsParent => starvingCardsParent as RectTransform;

        protected override void Update()
        {
            base.Update();

            if (_starvingScrollingOn)
            {
                ScrollToPos(_starvingScrollTargetPos);
            }

            //Mouse scroll controlled scroll areas outside the actual panel
            if (!PlayerAgentBase.GamepadInUse)
            {
                Vector2 pointerPos = Mouse.current.position.ReadValue();
                // The edge rects share the starving row's height and are centred on its y, so only
                // a pointer level with that row scrolls it.
                float yPos = StarvingCardsParent.position.y - scrollAreaSize.y / 2;
                // This spans -x to +x, so only the leftmost scrollAreaSize.x pixels on screen
                // trigger scrolling; the right rect mirrors this past Screen.width.
                Rect starvingLeftScrollRect = new Rect(-scrollAreaSize.x, yPos, scrollAreaSize.x * 2, scrollAreaSize.y);
                Rect starvingRightScrollRect = new Rect(Screen.width - scrollAreaSize.x, yPos, scrollAreaSize.x * 2, scrollAreaSize.y);

                if (starvingLeftScrollRect.Contains(pointerPos))
                {
                    _starvingScrollingOn = true;
                    // A positive target moves the row right, bringing cards at its left end into
                    // view.
                    _starvingScrollTargetPos = 10000;
                }
                else if (starvingRightScrollRect.Contains(pointerPos))
                {
                    _starvingScrollingOn = true;
                    _starvingScrollTargetPos = -10000;
                }
                else
                {
                    _starvingScrollingOn = false;
                }
            }
        }
        public override void Initialize()
        {
            base.Initialize();
            // Builders start as fixed-width templates; the index pairs passed to
            // FillIntToStringBuilder in OnRefresh point at their digit positions, which are 1 to 3
            // of "(000)", and 1 and 3 of "+0.0/H".
            _civilianUnitsBuilder = new StringBuilder(5);
            _civilianUnitsBuilder.Append("(000)");

            _moraleBuilder = new StringBuilder(6);
            _moraleBuilder.Append("+0.0/H");
        }
        public override void Activate()
        {
            base.Activate();
            // Paired with the Unsubscribe in OnDeactivate; activating twice without deactivating
            // would add the handler twice.
            Events.Actors.States.OnStatesChanged.Subscribe(OnRefresh);
            
        }
        protected override void PreActivate()
        {
            base.PreActivate();
            starvingCardsParent.LocalReset();

        }
        protected override void PreDeactivate()
        {
            base.PreDeactivate();
            if (emptyStarvingViewParent)
            {
                emptyStarvingViewParent.SetActive(false);
            }
            
        }
        protected override void OnDeactivate()
        {
            Events.Actors.States.OnStatesChanged.Unsubscribe(OnRefresh);
        }
        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            ClearElements();
        }
        protected override void OnRefresh()
        {
            // Cards are rebuilt from scratch on each refresh, so earlier cards must go first or
            // they would pile up.
            ClearElements();

            (PlayersManager.GetPlayerAgent(Building.Owner) as PlayerGameAgent).Actors.GetAllActorsWithJob("", ref _personel);
            
            // An actor with an empty Job counts as civilian; any other Job counts as personnel.
            int personHungryCount = 0;
            int personHungryCivilianCount = 0;
            int personStarvingCount = 0;
            int personStarvingCivilianCount = 0;
            // The loop walks backwards, so cards are added in reverse list order.
            for (int i = _personel.Count - 1; i >= 0 ; i --)
            {

                // Hunger is tested first, so an actor with both states shows only in the hungry
                // row.
                if (_personel[i].HasState("hunger"))
                {
                    HUDLocatorCard card = SpawnCard() as HUDLocatorCard;
                    if (card)
                    {
                        card.AssignLocator(_personel[i]);
                        card.SetState(HUDCard.CardState.Regular);
                        if (_personel[i].Job != "")
                        {
                            personHungryCount++;
                        }
                        else
                        {
                            personHungryCivilianCount++;
                        }
                    }
                }
                else if (_personel[i].HasState("starvation")) 
                {
                   // Passing false routes the card into _starvingCards and the starving parent.
                   HUDLocatorCard card = SpawnCard(false) as HUDLocatorCard;
                   if (card)
                   {
                        card.AssignLocator(_personel[i]);
                        card.SetState(HUDCard.CardState.Regular);
                        if (_personel[i].Job != "")
                        {
                            personStarvingCount++;
                        }
                        else
                        {
                            personStarvingCivilianCount++;
                        }
                            
                   }
               
                }

                
            }
            SortCards();
            
            // Update hunger counters
            Base.TextUtility.FillIntToStringBuilder(builder, personHungryCount, -1, -1);
            // The inherited builder is shared by both plain counters; each SetText runs before the
            // builder is filled again.
            hungryCounter.SetText(builder);
            
            // Digits 1 to 3 of "(000)" take the count.
            Base.TextUtility.FillIntToStringBuilder(_civilianUnitsBuilder, personHungryCivilianCount, 1, 3);
            hungryCivilianCounter.SetText(_civilianUnitsBuilder);
            
            Base.TextUtility.FillIntToStringBuilder(builder, personStarvingCount, -1, -1);
            starvingCounter.SetText(builder);
            
            Base.TextUtility.FillIntToStringBuilder(_civilianUnitsBuilder, personStarvingCivilianCount, 1, 3);
            starvingCivilianCounter.SetText(_civilianUnitsBuilder);

            float moraleImpact = Behaviour.GetCurrentMoraleImpact();

            float moraleImpactAbs = Mathf.Abs(moraleImpact);
            // Only the units digit and one decimal are shown, and both are truncated: -2.37 gives
            // "-2.3/H", and 12.5 gives "+2.5/H".
            int moraleImpactInt = (int)moraleImpactAbs % 10;
            int moraleImpactDecimal = (int)(moraleImpactAbs * 10) % 10;

            // A zero impact gets a blank sign, not '+'.
            _moraleBuilder[0] = moraleImpact == 0 ? ' ' : moraleImpact > 0 ? '+' : '-';

            Base.TextUtility.FillIntToStringBuilder(_moraleBuilder, moraleImpactInt, 1, 1);
            Base.TextUtility.FillIntToStringBuilder(_moraleBuilder, moraleImpactDecimal, 3, 3);

            moraleImpactNum.SetText(_moraleBuilder);

        }
        HUDCard SpawnCard(bool hungry = true, bool sort = false)
        {
            // Each card comes from the shared pool and is parented both logically
            // (SetParent(this)) and in the hierarchy under its row.
            HUDCard newCard = ObjectPool.GetFromPool(cardsPool).GetComponent<HUDCard>();
            if (hungry)
            {
                cards.Add(newCard);
            }
            else
            {
                _starvingCards.Add(newCard);
            }
            newCard.SetParent(this);
            newCard.transform.SetParent(hungry ? CardsParent : StarvingCardsParent);
            newCard.Activate();

            // OnRefresh passes no sort flag and sorts once after the loop, not once per card.
            if (sort)
            {
                SortCards();
            }
            return newCard;
        }
        protected override void ClearElements()
        {
            base.ClearElements();

            // Starving cards are disposed here because the base ClearElements handles only the
            // inherited list.
            for (int i = 0; i < _starvingCards.Count; i++)
            {
                _starvingCards[i].Dispose();
            }
            _starvingCards.Clear();
        }
        public override void SortCards()
        {
            base.SortCards();

            //Reposition starving cards
            float xPos = 0;
            // Cards sit left to right from x = 0; with width 100 and spacing 10, three cards land
            // at 0, 110 and 220.
            for (int i = 0; i < _starvingCards.Count; i++)
            {
                HUDCard card = _starvingCards[i];
                
                card.SetCardID(i + 1);
                RectTransform rTransform = card.transform as RectTransform;
                if (Mathf.Approximately(StarvingSingleCardSize.x, 0))
                {
                    StarvingSingleCardSize = rTransform.rect.size;
                }
                rTransform.anchoredPosition = new Vector2(xPos, 0f);
                // xPos ends at 330 in that example, and dropping the trailing spacing gives a
                // total width of 320.
                xPos += StarvingSingleCardSize.x + cardsSpacing;
                Navigation navigation = card.Selectable.navigation;
                // Navigation is a plain chain: the ends get null, so left/right movement never
                // wraps.
                navigation.selectOnLeft = i == 0 ? null : _starvingCards[i - 1].Selectable;
                navigation.selectOnRight = i == _starvingCards.Count - 1 ? null : _starvingCards[i + 1].Selectable;
                card.Selectable.navigation = navigation;
            }
            _totalStarvingWidth = xPos - cardsSpacing;
            if (_starvingCards.Count > 0)
            {
                // Selection prefers the inherited LastCard and falls back to the first starving
                // card; the mouse-driven flag is passed when no gamepad is in use.
                HUDCard target = LastCard;
                if (!target)
                {
                    target = _starvingCards[0];
                }
                Select(target, !PlayerAgentBase.GamepadInUse);
                ScrollToCard(target, true);

                if (emptyStarvingViewParent)
                {
                    emptyStarvingViewParent.SetActive(false);
                }
            }
            else
            if (emptyStarvingViewParent)
            {
                emptyStarvingViewParent.SetActive(true);
            }
        }
        void ScrollToPos(float xPos)
        {
            // Speed eases toward scrollSpeedMax, and MoveTowards caps each frame's step at that
            // speed, using unscaled time so scrolling works while the game is paused.
            ScrollSpeed = Mathf.Lerp(ScrollSpeed, scrollSpeedMax, Time.unscaledDeltaTime * scrollAcceleration) ;
            xPos = Mathf.MoveTowards(StarvingCardsParent.localPosition.x, xPos, ScrollSpeed * Time.unscaledDeltaTime);
            PositionAt(xPos);
        }
        void PositionAt(float xPos)
        {
            // A row narrower than the screen is centred and never scrolls; with total 320 and card
            // width 100 it sits at -110.
            if (_totalStarvingWidth < Screen.width)
            {
                ScrollSpeed = 0;
                StarvingCardsParent.localPosition = new Vector3(-_totalStarvingWidth / 2 + StarvingSingleCardSize.x / 2, 0f);
                return;
            }
            // With a screen width of 1920, a row of 3000 and a card width of 100, the bounds are
            // -2015 and -885; Screen.width / 2 is integer division.
            float minPos = Screen.width / 2 - _totalStarvingWidth + StarvingSingleCardSize.x * 0.25f;
            float maxPos = StarvingSingleCardSize.x * 0.75f - Screen.width / 2;
            // Reaching either bound zeroes the speed, so the next scroll ramps up from rest.
            if (xPos <= minPos || xPos >= maxPos)
            {
                ScrollSpeed = 0;
            }
            xPos = Mathf.Clamp(xPos, minPos, maxPos);
            StarvingCardsParent.localPosition = Vector3.right * xPos;
        }
        /// <summary>
        /// Empty override, so the base counting does nothing here; the counters are filled in
        /// OnRefresh.
        /// </summary>
        public override void CountCards()
        {
        }
        /// <summary>
        /// The hungry row is searched first, then the starving row by reference equality on
        /// Context, and null comes back if neither holds a match.
        /// </summary>
        public override HUDCard FindCardWithContext(object context)
        {
            HUDCard card = base.FindCardWithContext(context);
            if (card)
            {
                return card;
            }
            
            for (int i = 0; i < _starvingCards.Count; i++)
            {
                if (_starvingCards[i].Context == context)
                {
                    return _starvingCards[i];
                }
            }
            return null;
        }
    }
}
