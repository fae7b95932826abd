/*
 * Draws a square UI image centred on one icon's world anchor, sized from its distance to another
 * icon. The image is re-laid every LateUpdate from both icons' parents and returns to the object
 * pool on Dispose.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconCircle : MonoBehaviour, IAutoPoolable
    {
        [SerializeField]
        private float imageScale = 2.1f;

        private RawImage img;

        public HUDIconInstance Start { get; private set; }

        public HUDIconInstance Center { get; private set; }

        /// <summary>
        /// Does nothing until both icons have a parent. The side length is the world distance times
        /// imageScale: a distance of 4 with the default 2.1 gives 8.4. The image lies flat with an
        /// X rotation of 90 and turns with the game camera's yaw.
        /// </summary>
        private void LateUpdate()
        {
            if (Start.Parent == null || Center.Parent == null)
            {
                return;
            }
            RectTransform rectTransform = base.transform as RectTransform;
            Vector3 startPosition = Start.Parent.IconPosition.position + Start.Parent.IconOffset;
            Vector3 centerPosition = Center.Parent.IconPosition.position + Center.Parent.IconOffset;
            Vector3 startToCenter = centerPosition - startPosition;
            float size = startToCenter.magnitude * imageScale;
            rectTransform.position = centerPosition;
            rectTransform.sizeDelta = new Vector2(size, size);
            rectTransform.eulerAngles = new Vector3(90f, RTSCamera.GameCamera.transform.eulerAngles.y, 0f);
        }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
            img = GetComponent<RawImage>();
        }

        public void Initialize(HUDIconInstance start, HUDIconInstance center)
        {
            Start = start;
            Center = center;
        }

        /// <summary>
        /// Clears Center and then hands the object back to the pool.
        /// </summary>
        public void Dispose()
        {
            Center = null;
            ObjectPool.ReturnToPool(Poolable);
        }
    }
}
