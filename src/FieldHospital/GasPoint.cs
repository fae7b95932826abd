/*
 * Pooled gas cloud with a limited lifetime. Update ages it every frame and, about once a second,
 * checks whether the lifetime is over. When it is, the check stops the particle effect and returns
 * the cloud to the pool once no particles remain. CanMakeWound turns true when delayTimer reaches
 * initDelay, five seconds. GasPointDataRaw stores duration, elapsed time, position and rotation,
 * and SetFromSave restores them through InitValues.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class GasPoint : MonoBehaviour, IAutoPoolable
    {
        [System.Serializable]
        public struct GasPointDataRaw
        {
            public float dur;
            public float tim;
            public Vector3 pos;
            public Quaternion rot;

            /// <summary>
            /// delayTimer is not part of the snapshot, so a restored point keeps its current
            /// warm-up count.
            /// </summary>
            public GasPointDataRaw(GasPoint data)
            {
                dur = data.duration;
                tim = data.currentTime;
                pos = data.transform.position;
                rot = data.transform.rotation;
            }
        }

        [SerializeField] BoxCollider affectedArea;
        [SerializeField] GasPointEffect gasEffect;
        [SerializeField] float duration;

        float initDelay = 5f; // Small timer for better gaseffect appearance

        public BoxCollider AffectedArea => affectedArea;
        public GasPointEffect GasEffect => gasEffect;
        public float Duration => duration;

        float currentTime;
        float delayTimer;

        public bool ToBeDispose => currentTime >= duration;
        public bool CanMakeWound => delayTimer >= initDelay;

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

		float timer;

		void Update()
        {
            currentTime += Time.deltaTime;
			delayTimer += Time.deltaTime;

            timer += Time.deltaTime;
            if(timer >= 1)
            {
                RareUpdate();
                timer = 0f;
			}
		}

        void RareUpdate()
        {
			if(ToBeDispose)
			{
				// The first expired check usually only stops emission; a later check returns the
				// cloud once the particles already emitted have died out.
				if(gasEffect.effect.aliveParticleCount == 0)
				{
					ObjectPool.ReturnToPool(this);
				}
				gasEffect.effect.Stop();
			}
		}

		public void InitValues(float duration, float curentTime, Vector3 pos, Quaternion rot)
        {
            this.duration = duration;
            this.currentTime = curentTime;
            this.transform.position = pos;
            this.transform.rotation = rot;
        }

        public void SetFromSave(GasPointDataRaw data)
        {
            InitValues(data.dur, data.tim, data.pos, data.rot);
        }   
    }
}
