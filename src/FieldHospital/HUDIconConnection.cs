/*
 * Draws an animated line between two icon anchors in screen space. Initialize sets the two ends,
 * and LateUpdate stretches, rotates and scrolls a RawImage between them every frame until Dispose
 * clears both ends and pools the object.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconConnection : MonoBehaviour, IAutoPoolable
    {
        [SerializeField]
        private float rectWidthToTextureWidth = 0.004f;

        [SerializeField]
        private float animationSpeed = 1f;

        private RawImage img;

        public HUDIconInstance Start { get; private set; }

        public HUDIconInstance End { get; private set; }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
            img = GetComponent<RawImage>();
        }

        public void Initialize(HUDIconInstance start, HUDIconInstance end)
        {
            Start = start;
            End = end;
        }

        public void Dispose()
        {
            Start = (End = null);
            ObjectPool.ReturnToPool(Poolable);
        }

        /// <summary>
        /// The rect is placed at the start anchor, its width set to the distance, and it is rotated
        /// by the negated signed angle from the line to Vector3.right, which turns it toward the
        /// end. The uv width scales with length, so 500 units at 0.004 repeats the texture twice.
        /// Its x offset grows with unscaled time, so the pattern keeps scrolling while the game is
        /// paused.
        /// </summary>
        private void LateUpdate()
        {
            RectTransform rectTransform = base.transform as RectTransform;
            Vector2 vector = Start.Anchor.position;
            Vector3 vector2 = (Vector2)End.Anchor.position - vector;
            float magnitude = vector2.magnitude;
            float num = Vector3.SignedAngle(vector2, Vector3.right, Vector3.forward);
            rectTransform.position = vector;
            rectTransform.sizeDelta = new Vector2(magnitude, rectTransform.sizeDelta.y);
            rectTransform.eulerAngles = new Vector3(0f, 0f, 0f - num);
            img.uvRect = new Rect(Time.unscaledTime * animationSpeed, 0f, rectWidthToTextureWidth * magnitude, 1f);
        }
    }
}
