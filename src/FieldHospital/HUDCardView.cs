/*
 * Base view that lays out pooled HUDCard objects in a horizontal row, keeps one card selected and
 * scrolls the row so the selection stays in view. Subclasses spawn cards with SpawnCard, then call
 * SortCards to order and place them, and CountCards to fill the optional counters. Scrolling moves
 * cardsParent horizontally: non-mouse selection scrolls to the chosen card, while a mouse held
 * near either screen edge scrolls toward that end. The selected card's Context is kept in
 * LastContext so the same card can be found after cards are cleared and respawned.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
public abstract class HUDCardView : HUDView
{
	[SerializeField] protected float scrollSpeedMax = 1200f;
	[SerializeField] protected float scrollAcceleration = 4f;
	[SerializeField] protected Vector2 scrollAreaSize = new Vector2(200f, 500f);
	[SerializeField] protected string cardsPool;
	[SerializeField] protected float cardsSpacing;
	[SerializeField] private Transform cardsParent;
	[SerializeField] private GameObject emptyViewParent;
	[SerializeField] protected TMP_Text counterAll;
	[SerializeField] protected TMP_Text counterNegative;
	[SerializeField] protected TMP_Text counterPositive;

	protected readonly List<HUDCard> cards = new List<HUDCard>(100);
	/// <summary>
	/// Eases toward scrollSpeedMax while scrolling and is reset to zero at either bound or when the
	/// row fits on screen.
	/// </summary>
	protected float ScrollSpeed;
	protected StringBuilder builder;

	bool _scrollingOn;
	/// <summary>
	/// Target x of cardsParent; edge hovering sets ±10000, which PositionAt clamps to the row
	/// bounds.
	/// </summary>
	float _scrollTargetPos;
	float _totalWidth;
	int _countPositive;
	int _countNegative;

	public IEnumerable<HUDCard> Cards => cards;
	public HUDCard LastCard => FindCardWithContext(LastContext);
	public RectTransform CardsParent => cardsParent as RectTransform;
	public Vector2 SingleCardSize { get; private set; }
	public object LastContext { get; private set; }

	public override void Initialize()
	{
		base.Initialize();
		builder = new StringBuilder(3);
		builder.Append("000");
	}

	public override void Activate()
	{
		ClearElements();
		base.Activate();
	}

	protected override void PreActivate()
	{
		base.PreActivate();
		CardsParent.LocalReset();
	}

	protected override void OnActivate()
	{
		LastContext = null;
	}

	protected override void PreDeactivate()
	{
		base.PreDeactivate();
		// The last selection is kept only when the next view to activate is a child of this one,
		// so returning here can reselect the same card.
		if (PendingActivation == null || PendingActivation.Parent != this)
		{
			LastContext = null;
		}

		if (emptyViewParent)
		{
			emptyViewParent.SetActive(false);
		}
	}

	protected override void OnDeactivate()
	{
	}

	protected override void PostDeactivate()
	{
		base.PostDeactivate();
		ClearElements();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		LastContext = null;
	}

	protected override void OnRefresh()
	{
	}

	protected override void Update()
	{
		base.Update();
		if (_scrollingOn)
		{
			ScrollToPos(_scrollTargetPos);
		}

		if (Base.PlayerAgentBase.GamepadInUse)
		{
			return;
		}

		Vector2 cursorPos = Mouse.current.position.ReadValue();
		float scrollerY = cardsParent.position.y - scrollAreaSize.y / 2f;
		// Each edge area spans scrollAreaSize.x on both sides of a screen edge and is vertically
		// centered on cardsParent; the left one scrolls toward the first card and the right one
		// toward the last.
		var leftArea = new Rect(-scrollAreaSize.x, scrollerY, scrollAreaSize.x * 2f, scrollAreaSize.y);
		var rightArea = new Rect(Screen.width - scrollAreaSize.x, scrollerY, scrollAreaSize.x * 2f, scrollAreaSize.y);
		if (leftArea.Contains(cursorPos))
		{
			_scrollingOn = true;
			_scrollTargetPos = 10000f;
			return;
		}

		if (rightArea.Contains(cursorPos))
		{
			_scrollingOn = true;
			_scrollTargetPos = -10000f;
			return;
		}

		_scrollingOn = false;
	}

	public override void Select(HUDControllableElement control, bool withMouse)
	{
		HUDCard lastCardSelected = LastCard;
		HUDCard card = control as HUDCard;
		// Only a different card is deselected, so reselecting the current card keeps its state.
		if (card && lastCardSelected && lastCardSelected != card)
		{
			lastCardSelected.DeselectCard();
		}

		base.Select(control, withMouse);
		if (card == null)
		{
			return;
		}

		LastContext = card.Context;
		// With a mouse, the row moves only through edge hovering.
		if (!withMouse)
		{
			ScrollToCard(card);
		}
	}

	public void OnCardAction(HUDCard card)
	{
		// During a tutorial, actions on cards the tutorial does not allow are dropped, and allowed
		// ones raise the marker-click event before the subclass handles them.
		if (TutorialManager.IsActive)
		{
			if (!TutorialManager.IsControlAvailable(card))
			{
				return;
			}

			Events.Player.Tutorial.OnMarkerClick.Invoke();
		}

		OnCardAction_Inner(card);
	}

	protected virtual void OnCardAction_Inner(HUDCard card)
	{
	}

	protected HUDCard SpawnCard(bool sort = false)
	{
		HUDCard newCard = Base.ObjectPool.GetFromPool(cardsPool).GetComponent<HUDCard>();
		cards.Add(newCard);
		newCard.SetParent(this);
		newCard.transform.SetParent(cardsParent);
		newCard.Activate();
		if (sort)
		{
			SortCards();
		}

		return newCard;
	}

	protected virtual void ClearElements()
	{
		for (int index = 0; index < cards.Count; index++)
		{
			cards[index].Dispose();
		}

		cards.Clear();
	}

	public virtual void SortCards()
	{
		cards.Sort();
		float pos = 0f;
		for (int i = 0; i < cards.Count; i++)
		{
			HUDCard card = cards[i];
			// IDs are 1-based, and SingleCardSize is taken once from the first card laid out, so
			// every card is spaced by that size; for example, width 200 and spacing 20 give x
			// positions 0, 220 and 440.
			card.SetCardID(i + 1);
			var rect = card.transform as RectTransform;
			if (Mathf.Approximately(SingleCardSize.x, 0f))
			{
				SingleCardSize = rect.rect.size;
			}

			rect.anchoredPosition = new Vector2(pos, 0f);
			pos += SingleCardSize.x + cardsSpacing;
			Navigation nav = card.Selectable.navigation;
			// The end cards have no outer neighbour, so navigation stops at both ends.
			nav.selectOnLeft = i == 0 ? null : cards[i - 1].Selectable;
			nav.selectOnRight = i == cards.Count - 1 ? null : cards[i + 1].Selectable;
			card.Selectable.navigation = nav;
		}

		// Drops the trailing spacing, so three 200-wide cards with spacing 20 give 640.
		_totalWidth = pos - cardsSpacing;
		if (cards.Count > 0)
		{
			// Reselects the previous card if it still exists, otherwise the first one, and snaps
			// to it without animating.
			HUDCard card = LastCard;
			if (!card)
			{
				card = cards[0];
			}

			Select(card, !Base.PlayerAgentBase.GamepadInUse);
			ScrollToCard(card, true);
			if (emptyViewParent)
			{
				emptyViewParent.SetActive(false);
			}
		}
		else if (emptyViewParent)
		{
			emptyViewParent.SetActive(true);
		}
	}

	public virtual void CountCards()
	{
		_countPositive = 0;
		_countNegative = 0;
		for (int i = 0; i < cards.Count; i++)
		{
			HUDCard card = cards[i];
			// Cards in any other state count only toward the total.
			if (card.State == HUDCard.CardState.Positive)
			{
				_countPositive++;
			}
			else if (card.State == HUDCard.CardState.Negative)
			{
				_countNegative++;
			}
		}

		if (counterAll)
		{
			Base.TextUtility.FillIntToStringBuilder(builder, cards.Count);
			counterAll.SetText(builder);
		}

		if (counterPositive)
		{
			Base.TextUtility.FillIntToStringBuilder(builder, _countPositive);
			counterPositive.SetText(builder);
		}

		if (counterNegative)
		{
			Base.TextUtility.FillIntToStringBuilder(builder, _countNegative);
			counterNegative.SetText(builder);
		}
	}

	protected void ScrollToCard(int id)
	{
		id = Mathf.Clamp(id, 0, _cachedMappings.Count - 1);
		ScrollToCard(cards[id]);
	}

	protected void ScrollToCard(HUDCard card, bool snap = false)
	{
		if (card == null)
		{
			return;
		}

		_scrollingOn = true;
		var rect = card.transform as RectTransform;
		// Targets the card's center; for example, a 200-wide card at x 440 has its center at 540,
		// giving a target of -540 + 100 = -440.
		_scrollTargetPos = CardPosToScrollPOs(rect.localPosition.x + rect.rect.width / 2f);
		if (snap)
		{
			PositionAt(_scrollTargetPos);
		}
	}

	float CardPosToScrollPOs(float cardPos)
	{
		return -cardPos + SingleCardSize.x / 2f;
	}

	void ScrollToPos(float xPos)
	{
		// Uses unscaled time, so scrolling does not depend on Time.timeScale.
		ScrollSpeed = Mathf.Lerp(ScrollSpeed, scrollSpeedMax, Time.unscaledDeltaTime * scrollAcceleration);
		xPos = Mathf.MoveTowards(cardsParent.localPosition.x, xPos, ScrollSpeed * Time.unscaledDeltaTime);
		PositionAt(xPos);
	}

	void PositionAt(float xPos)
	{
		// A row narrower than the screen is centered and not scrolled; a total width of 640 with
		// 200-wide cards puts the parent at -320 + 100 = -220.
		if (_totalWidth < Screen.width)
		{
			ScrollSpeed = 0f;
			cardsParent.localPosition = new Vector3(-_totalWidth / 2f + SingleCardSize.x / 2f, 0f);
			return;
		}

		// For example, a 1920-wide screen, total width 4000 and 200-wide cards give min -2990 and
		// max -810; Screen.width / 2 uses integer division.
		float min = Screen.width / 2 - _totalWidth + SingleCardSize.x * 0.25f;
		float max = SingleCardSize.x * 0.75f - Screen.width / 2;
		if (xPos <= min || xPos >= max)
		{
			ScrollSpeed = 0f;
		}

		xPos = Mathf.Clamp(xPos, min, max);
		cardsParent.localPosition = Vector3.right * xPos;
	}

	/// <summary>
	/// Matches by reference equality on the context object and returns null when no card matches.
	/// </summary>
	public virtual HUDCard FindCardWithContext(object context)
	{
		for (int index = 0; index < cards.Count; index++)
		{
			if (cards[index].Context == context)
			{
				return cards[index];
			}
		}

		return null;
	}
}
}
