/*
 * Animates the cards of a HUDCardView into place when the view is toggled, advancing once per
 * frame in LateUpdate. Activate only resets progress, and on the next frame InitializeEffect
 * records each card's current position as its target and computes a start point to the left of the
 * row. If the context selected before activation matches a card, that card moves in first and the
 * others follow over animationTimeFromChild; otherwise all cards slide from the start point over
 * animationTime. With inverse set, the animation plays backwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
public class HUDCardViewActivateEffect : HUDToggleEffect
{
	[SerializeField] private HUDCardView cardView;
	[SerializeField] private float animationTime = 1.5f;
	[SerializeField] private float animationTimeFromChild = 3f;
	[SerializeField] private bool inverse;

	private Dictionary<HUDCard, Vector2> _targetPositions = new Dictionary<HUDCard, Vector2>(100);

	float _progress;
	HUDCard _mainCard;
	object _mainCardContext;
	Vector2 _initialPos;

	public override bool IsReady => _progress >= AnimationTime;
	private float AnimationTime => _mainCard == null ? animationTime : animationTimeFromChild;

	public override void Activate()
	{
		_progress = -1f;
		_mainCardContext = cardView.LastContext;
	}

	void OnDisable()
	{
		_mainCard = null;
		_mainCardContext = null;
		if (_targetPositions.Count > 0)
		{
			_targetPositions.Clear();
		}
	}

	public override void ForceOff()
	{
		_progress = AnimationTime;
	}

	void LateUpdate()
	{
		if (IsReady)
		{
			return;
		}

		if (_progress < 0f)
		{
			_progress = 0f;
			InitializeEffect();
		}
		else
		{
			// Each step is capped at 0.0333 so that one long frame cannot skip most of the
			// animation.
			_progress += Mathf.Min(Time.unscaledDeltaTime, 0.0333f);
		}

		UpdateState(Mathf.Clamp01(_progress / AnimationTime));
	}

	private void UpdateState(float lerp)
	{
		if (inverse)
		{
			lerp = 1f - lerp;
		}

		if (_mainCard)
		{
			UpdateStateFromChildView(lerp);
			return;
		}

		UpdateStateRegular(lerp);
	}

	private void UpdateStateRegular(float lerp)
	{
		// Squaring eases in, so progress 0.5 moves the cards a quarter of the way.
		lerp = SmoothenLerp(lerp);
		foreach (KeyValuePair<HUDCard, Vector2> pair in _targetPositions)
		{
			pair.Key.transform.localPosition = Vector3.Lerp(_initialPos, pair.Value, lerp);
		}
	}

	private void UpdateStateFromChildView(float lerp)
	{
		// The first half moves only the main card from (start x, 0), and the second half moves the
		// other cards from the start height to their targets; for example, lerp 0.75 becomes 0.5,
		// then 0.25 after easing.
		if (lerp < 0.5f)
		{
			if (Mathf.Approximately(lerp, 0f))
			{
				foreach (KeyValuePair<HUDCard, Vector2> pair in _targetPositions)
				{
					pair.Key.transform.localPosition = new Vector2(pair.Value.x, _initialPos.y);
				}
			}

			lerp = SmoothenLerp(lerp * 2f);
			_mainCard.transform.localPosition = Vector3.Lerp(Vector2.right * _initialPos.x, _targetPositions[_mainCard], lerp);
		}
		else
		{
			lerp = SmoothenLerp(lerp * 2f - 1f);
			foreach (KeyValuePair<HUDCard, Vector2> pair in _targetPositions)
			{
				if (pair.Key == _mainCard)
				{
					continue;
				}

				pair.Key.transform.localPosition = Vector3.Lerp(new Vector2(pair.Value.x, _initialPos.y), pair.Value, lerp);
			}
		}
	}

	private void InitializeEffect()
	{
		_mainCard = cardView.FindCardWithContext(_mainCardContext);
		foreach (HUDCard card in cardView.Cards)
		{
			_targetPositions[card] = card.transform.localPosition;
		}

		_initialPos.x = cardView.CardsParent.InverseTransformPoint(Vector3.right * -cardView.SingleCardSize.x * 0.85f).x;
		_initialPos.y = _mainCard ? cardView.CardsParent.InverseTransformPoint(Vector3.up * -cardView.SingleCardSize).y : 0;
	}

	private float SmoothenLerp(float lerp)
	{
		return lerp * lerp;
	}
}
}
