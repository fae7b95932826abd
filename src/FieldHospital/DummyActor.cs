/*
 * Actor whose model can be swapped for a pooled replacement while keeping its animation state. The
 * first non-null Animator assignment becomes the original and later ones become the replacement,
 * and the getter prefers the replacement. Both a swap and a restore copy parameters and set
 * animator speed to 1000. Update sets it back to 1 once a 0.1-second unscaled timer runs out.
 */
using UnityEngine;
using Base;

namespace FieldHospital {
	public class DummyActor : MonoBehaviour, IAutoPoolable, IReplacableModel {
		public int voiceType;
		private string[] verses;
		public PoolableObject Poolable { get; private set; }
		
		private Animator _originalAnimator;
		public Animator Animator {
			get {
				return ReplacementAnimator!=null?ReplacementAnimator:_originalAnimator;
			}
			// Null is ignored. The assignment in Awake fixes the original, and any later value
			// only sets ReplacementAnimator.
			set {
				if(value == null) {
					return;
				}

				if(_originalAnimator == null) {
					_originalAnimator = value;
				} else {
					ReplacementAnimator = value;
				}
			}
		}

		public Animator ReplacementAnimator { get; private set; }
		public PoolableObject ReplacementModel { get; private set; }

		public float AnimatorRecentlyReplacedTimer { get; private set; } = 0;

		void Awake() {
			Animator = GetComponentInChildren<Animator>();
		}

		private void Update() {
			if(AnimatorRecentlyReplacedTimer > 0) {
				// Unscaled time keeps this countdown running even when the time scale is zero.
				if((AnimatorRecentlyReplacedTimer -= Time.unscaledDeltaTime) <= 0) {
					Animator.speed = 1f;
				}
			}
		}

		/// <summary>
		/// Requires SetVerses with a non-empty array first. The integer Range excludes its maximum,
		/// so any index from 0 to Length-1 can be picked.
		/// </summary>
		public string GetRandomVerse() {
			return verses[UnityEngine.Random.Range(0, verses.Length)];
		}

		public void SetVerses(string[] versesToSet) {
			verses = versesToSet;
		}

		/// <summary>
		/// A null model or the model already in use is ignored. The new Animator is looked up
		/// before any earlier replacement is restored and returned to the pool.
		/// </summary>
		public void ReplaceModel(PoolableObject newModelPoolable) {
			if(newModelPoolable == null) {
				return;
			}

			if(newModelPoolable == ReplacementModel) {
				return;
			}

			var newAnimator = newModelPoolable.GetComponentInChildren<Animator>();

			if(ReplacementModel != null) {
				RestoreOriginalModel();
			}

			newModelPoolable.Parent.transform.SetParent(transform);
			newModelPoolable.Parent.transform.LocalReset();
			ReplacementModel = newModelPoolable;

			if(newAnimator != null) {

				// After any restore, the Animator property returns the original, so its parameters
				// flow into the new animator.
				CopyAnimatorParameters(newAnimator);
				ReplacementAnimator = newAnimator;
				ReplacementAnimator.speed = 1000f;
			}

			AnimatorRecentlyReplacedTimer = 0.1f;
			_originalAnimator.gameObject.SetActive(false);
		}

		public void RestoreOriginalModel() {
			if(ReplacementModel!=null) {
				// The outgoing model's skin is set to two-bone quality before it goes back to the
				// pool.
				var skin = ReplacementModel.GetComponentInChildren<SkinnedMeshRenderer>();
				if(skin) {
					skin.quality = SkinQuality.Bone2;
				}
			}
			
			// Animator still returns the replacement here, so its state is copied back into the
			// original before the replacement is cleared.
			CopyAnimatorParameters(_originalAnimator);

			ObjectPool.ReturnToPool(ReplacementModel);

			ReplacementAnimator = null;
			ReplacementModel = null;

			_originalAnimator.gameObject.SetActive(true);
			AnimatorRecentlyReplacedTimer = 0.1f;
			Animator.speed = 1000f;
		}

		/// <summary>
		/// Copies the controller if it differs, then Float, Int and Bool values by name hash from
		/// the current Animator. Trigger parameters are not copied.
		/// </summary>
		public void CopyAnimatorParameters(Animator targetAnimator) {
			if(targetAnimator.runtimeAnimatorController != Animator.runtimeAnimatorController) {
				targetAnimator.runtimeAnimatorController = Animator.runtimeAnimatorController;
			}

			for(int i = 0; i < Animator.parameterCount; i++) {
				AnimatorControllerParameter par = Animator.GetParameter(i);
				int nameHash = par.nameHash;
				switch(par.type) {
					case AnimatorControllerParameterType.Float:
						targetAnimator.SetFloat(nameHash, Animator.GetFloat(nameHash));
						continue;
					case AnimatorControllerParameterType.Int:
						targetAnimator.SetInteger(nameHash, Animator.GetInteger(nameHash));
						continue;
					case AnimatorControllerParameterType.Bool:
						targetAnimator.SetBool(nameHash, Animator.GetBool(nameHash));
						continue;
				}
			}
		}


		public void AssignPoolable(PoolableObject poolable) {
			Poolable = poolable;
		}
	}
}
