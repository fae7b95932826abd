/*
 * Moves a value from valuesRange.x to valuesRange.y over lerpTime unscaled seconds, after an
 * optional delay, and hands each step to the subclass's Apply. The lerp field also holds the
 * state: -1 means idle, 0 to 1 means running, and above 1 means finished.
 */
using UnityEngine;

namespace FieldHospital
{
	public abstract class HUDToggleEffectLerp : HUDToggleEffect
	{
		protected abstract void Apply(float value);

		public override bool IsReady
		{
			get
			{
				// Ready once the run is past 80%; for example, with lerpTime 1 and no delay that
				// is about 0.8 s after Activate.
				return this.lerp > 0.8f;
			}
		}

		protected virtual void Awake()
		{
			this.lerp = -1f;
		}

		public override void Activate()
		{
			this.lerp = 0f;
			this.timer = 0f;
			this.Apply(this.valuesRange.x);
		}

		public override void ForceOff()
		{
			this.lerp = -1f;
		}

		private void Update()
		{
			// Stops while idle or after finishing. The last step may push lerp slightly above 1,
			// which Mathf.Lerp clamps to valuesRange.y.
			if (this.lerp < -0.5f || this.lerp > 1f)
			{
				return;
			}
			// The timer is reset only in Activate, so the delay is waited out once per activation.
			if (this.delay > 0f)
			{
				if (this.timer < this.delay)
				{
					this.timer += Time.unscaledDeltaTime;
					return;
				}
			}
			this.lerp += Time.unscaledDeltaTime / this.lerpTime;
			this.Apply(Mathf.Lerp(this.valuesRange.x, this.valuesRange.y, this.lerp));
		}

		[SerializeField]
		private float delay;

		[SerializeField]
		private float lerpTime = 1f;

		[SerializeField]
		private Vector2 valuesRange;

		private float lerp;

		private float timer;
	}
}
