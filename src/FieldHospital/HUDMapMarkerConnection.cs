/*
 * Draws a pooled UI line each frame between the screen projections of two world transforms, with a
 * scrolling texture. Initialize sets the endpoints, Dispose clears them and returns the object to
 * its pool, and LateUpdate does nothing while either endpoint or the game camera is missing.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDMapMarkerConnection : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private float rectWidthToTextureWidth = 0.004f;
        [SerializeField] private float animationSpeed = 1f;

        private RawImage img;

        public Transform Start { get; private set; }
        public Transform End { get; private set; }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
            img = GetComponent<UnityEngine.UI.RawImage>();
        }

        public void Initialize(Transform start, Transform end)
        {
            Start = start;
            End = end;
        }

        public void Dispose()
        {
            Start = End = null;
            ObjectPool.ReturnToPool(Poolable);
        }

        private void LateUpdate()
        {
            RectTransform rt = transform as RectTransform;

            if (Start == null || End == null) return;

            Camera currentCamera = RTSCamera.GameCamera;
            if (currentCamera == null) return;

            Vector3 start = currentCamera.WorldToScreenPoint(Start.position);
            Vector3 end = currentCamera.WorldToScreenPoint(End.position);

            Vector3 diff = end - start;
            float distance = diff.magnitude;
            // SignedAngle measures from the line to screen right, hence the negation: a line
            // pointing straight up gives -90, so the rect's z rotation is 90.
            float rot = Vector3.SignedAngle(diff, Vector3.right, Vector3.forward);

            rt.position = start;
            rt.sizeDelta = new Vector2(distance, rt.sizeDelta.y);
            rt.eulerAngles = new Vector3(0, 0, -rot);
            // The uv x offset scrolls with real time, and the uv width grows with length, so 500
            // pixels at 0.004 spans 2 texture widths.
            img.uvRect = new Rect(Time.unscaledTime * animationSpeed, 0f, rectWidthToTextureWidth * distance, 1f);
        }
    }
}
