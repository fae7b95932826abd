/*
 * A pooled ground decal that returns itself to its pool a set time after being enabled, fading out
 * over its last second. OnEnable restarts the timer, and Despawn resets the fade to 1 so a reused
 * instance starts opaque. The pool supplies Poolable through AssignPoolable before ReturnToPool
 * can use it.
 */
using Base;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace FieldHospital {
    /// <summary>
    /// Spawns as footprint on ground
    /// </summary>
    public class ActorFootprint : MonoBehaviour, IAutoPoolable {

        [SerializeField]
        float despawnTimerDefault = 2.5f;

        float despawnTimer = 0f;

        public PoolableObject Poolable { get; private set; }
        public DecalProjector Decal { get; private set; }

        void Awake() {
            Decal = GetComponent<DecalProjector>();
        }

        void StartDespawnTimer(float time, bool instant = false) {
            if (instant) Despawn();
            else despawnTimer = time;
        }

        void OnEnable() {
            StartDespawnTimer(despawnTimerDefault);
        }

        void Update() {
            // A timer at or below zero means no countdown is running.
            if (despawnTimer <= 0) return;
            // Fade drops by deltaTime during the final second, so it goes from 1 to about 0 as the
            // timer ends. With the 2.5 s default, the decal stays fully visible for 1.5 s and then
            // fades.
            if (despawnTimer < 1) Decal.fadeFactor -= Time.deltaTime;
            // Countdown 
            despawnTimer -= Time.deltaTime;
            // Despawn when timer reaches 0
            if (despawnTimer < 0) Despawn();
        }

        /// <summary>
        /// Destroy/Disable this instance
        /// </summary>
        void Despawn() {
            Decal.fadeFactor = 1;
            ObjectPool.ReturnToPool(Poolable);
        }

        public void AssignPoolable(PoolableObject poolable) {
            Poolable = poolable;
        }

    }
}
