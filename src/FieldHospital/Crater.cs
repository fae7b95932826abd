/*
 * Pooled crater decal that picks a random texture offset each time it is enabled, fades out over
 * its last ten seconds and returns to the pool at sixty seconds.
 */
using Base;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;

namespace FieldHospital
{
    public class Crater : MonoBehaviour, IAutoPoolable
    {
        const float timeToDestroy = 60;
        const float timeToDisappearing = 10;
        float timer = 0;

        [SerializeField] DecalProjector decal;
        [SerializeField] Vector2[] offsets = new Vector2[4]
        {
            new Vector2(0, 0),
            new Vector2(0.5f, 0),
            new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 1f)
        };

        public PoolableObject Poolable { get; private set; }

        void OnEnable()
        {
            timer = 0f;

            int index = Random.Range(0, offsets.Length);
            decal.uvBias = offsets[index];
        }
        void Update()
        {
            timer += Time.deltaTime;

            // timeToDisappearing * 5 is 50 seconds. Subtracting deltaTime/10 each frame takes a
            // fade factor of 1 down to 0 in ten seconds, which ends at the 60-second return.
            if(timer >= timeToDisappearing * 5)
            {
                decal.fadeFactor -= Time.deltaTime / timeToDisappearing;
            }

            if(timer >= timeToDestroy)
            {
                ObjectPool.ReturnToPool(this);

                // Restored after the return, so the next reuse starts fully visible.
                decal.fadeFactor = 1f;
            }
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
