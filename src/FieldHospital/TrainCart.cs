/*
 * Models one cart of a train linked to its neighbours, where Attach parents another cart behind
 * this one and records it as previousCart. Sound, speed and particle calls recurse through
 * previousCart, so a call reaches the cart it is made on and every cart behind it. StartSounds
 * pauses the particles for two seconds, and Update then resumes them. GetLengthFromThisCart and
 * GetLastCart walk the same chain, and Dispose goes to its end and returns every cart to the pool
 * by following nextCart.
 */
using System;
using Base;
using static Base.GameData;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FieldHospital
{
	public class TrainCart : Actor
	{
		[SerializeField]
		private Transform previousCartAttachment;

		[SerializeField]
		private FMODUnity.StudioEventEmitter engineLoopEmitter;

		[SerializeField]
		private FMODUnity.StudioEventEmitter engineStartEmitter;

		[SerializeField]
		private FMODUnity.StudioEventEmitter engineStopEmitter;

		[SerializeField]
		private ParticleEmitterConfig[] particlesConfig;

		/// <summary>
		/// Inclusive minimum and maximum for WagonsCount.
		/// </summary>
		[SerializeField]
		private Vector2Int wagonsCount;

		private TrainCart nextCart;

		private TrainCart previousCart;

		private float _particlesDelay;

		public override AnimatorParams[] animatorParams => null;

		public float Length { get; private set; }

		/// <summary>
		/// Gives a new random value on each read; the int overload of Random.Range excludes its
		/// max, hence the +1, so (2, 4) yields 2, 3 or 4.
		/// </summary>
		public int WagonsCount => Random.Range(wagonsCount.x, wagonsCount.y + 1);

		protected override string[] ParamNamesCell { get; }

		protected override string[] ParamValuesCell { get; }

		protected override DataRow ActorDataRow { get; }

		protected override void Awake()
		{
			base.Awake();
			if (!(Collider is BoxCollider boxCollider))
			{
				return;
			}
			// Cart length along its local z. Example: collider depth 4 with z scale 1.5 gives 6.
			// Stays 0 without a BoxCollider.
			Length = boxCollider.size.z * base.transform.lossyScale.z;
		}

		protected override void Update()
		{
			// Counts the delay down each frame; once it has run out, particles are played every
			// frame.
			if (_particlesDelay > 0f && (_particlesDelay -= Time.deltaTime) > 0f)
			{
				return;
			}
			ToggleParticles(state: true);
		}

		protected override float GetPhysicalSize()
		{
			return Length;
		}

        public override Sprite IconSprite { get; }

		/// <summary>
		/// Links otherCart as the cart behind this one and snaps it to the attachment point through
		/// LocalReset.
		/// </summary>
		public void Attach(TrainCart otherCart)
		{
			previousCart = otherCart;
			otherCart.nextCart = this;
			otherCart.transform.SetParent(previousCartAttachment);
			otherCart.transform.LocalReset();
		}

		public void StartSounds()
		{
			if (engineStartEmitter != null)
			{
				engineStartEmitter.Play();
			}
			if (engineLoopEmitter != null)
			{
				engineLoopEmitter.Play();
			}
			if ((bool)previousCart)
			{
				previousCart.StartSounds();
			}
			_particlesDelay = 2f;
			ToggleParticles(state: false);
		}

		public void BeginStoppingSounds()
		{
			if (engineStopEmitter != null)
			{
				engineStopEmitter.Play();
			}
			if ((bool)previousCart)
			{
				previousCart.BeginStoppingSounds();
			}
		}

		public void StopSounds()
		{
			if ((bool)previousCart)
			{
				previousCart.StopSounds();
			}
			if (engineLoopEmitter != null)
			{
				engineLoopEmitter.Stop();
			}
		}

		public void SetSpeedLerp(float lerp)
		{
			if ((bool)previousCart)
			{
				previousCart.SetSpeedLerp(lerp);
			}
			for (var i = 0; i < particlesConfig.Length; i++)
			{
				var emission = particlesConfig[i].particleSystem.emission;
				// Example: min 10, max 50 and lerp 0.25 give an emission rate of 20 per second.
				emission.rateOverTime = Mathf.Lerp(particlesConfig[i].minEmission, particlesConfig[i].maxEmission, lerp);
			}
			if (!(engineLoopEmitter == null))
			{
				engineLoopEmitter.SetParameter("VehicleRPM", lerp);
			}
		}

		private void ToggleParticles(bool state)
		{
			for (var i = 0; i < particlesConfig.Length; i++)
			{
				if (state)
				{
					particlesConfig[i].particleSystem.Play();
				}
				else
				{
					particlesConfig[i].particleSystem.Stop();
				}
			}
		}

		public float GetLengthFromThisCart()
		{
			var totalLength = Length;
			TrainCart previousCart;
			// Unity's bool conversion ends the walk at the first missing or destroyed cart.
			for (var trainCart = this; (previousCart = trainCart.previousCart); trainCart = previousCart)
			{
				totalLength += previousCart.Length;
			}
			return totalLength;
		}

		public TrainCart GetLastCart()
		{
			var lastCart = this;
			TrainCart previous;
			while ((previous = lastCart.previousCart))
			{
				lastCart = previous;
			}
			return lastCart;
		}

		/// <summary>
		/// Starts at the far end of the previousCart chain and walks forward by nextCart, so carts
		/// ahead of this one are released too; each cart's links are cleared before moving on.
		/// </summary>
		public void Dispose()
		{
			var lastCart = GetLastCart();
			while (lastCart != null)
			{
				if (lastCart.Holder != null)
				{
					lastCart.Holder.ExpelAllActors(false);
				}
				ObjectPool.ReturnToPool(lastCart.Poolable);
				lastCart.gameObject.SetActive(value: false);
				var followingCart = lastCart.nextCart;
				lastCart.nextCart = null;
				lastCart.previousCart = null;
				lastCart = followingCart;
			}
		}

		[Serializable]
		private struct ParticleEmitterConfig
		{
			public ParticleSystem particleSystem;

			public float minEmission;

			public float maxEmission;
		}
	}
}
