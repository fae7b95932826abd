/*
 * Slides slideTarget from initialPos toward targetPos. The lerped value is squared first, so the
 * motion eases in; for example, 0.5 moves the target a quarter of the way.
 */
using UnityEngine;

namespace FieldHospital
{
	public class HUDToggleEffectSlide : HUDToggleEffectLerp
	{
		protected override void Apply(float value)
		{
			value *= value;
			this.slideTarget.localPosition = Vector2.Lerp(this.initialPos, this.targetPos, value);
		}

		[SerializeField]
		private RectTransform slideTarget;

		[SerializeField]
		private Vector2 initialPos;

		[SerializeField]
		private Vector2 targetPos;
	}
}
