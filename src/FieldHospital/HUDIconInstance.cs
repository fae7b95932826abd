/*
 * Base HUD icon that follows a world object (its IHUDIcon Parent) on the screen canvas. It is
 * pooled: AssignPoolable runs once, and Initialize binds a manager and parent and resets the
 * counters and progress bar. LateUpdate then repositions and rescales it every frame, and Dispose
 * runs the subclass cleanup before returning it to the pool. Subclasses shape its behaviour
 * through virtual flags: tinting, whether it may clamp to the screen edge when off-screen, scale
 * easing, and whether Refresh copies the parent's sprite.
 */
using System;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconInstance : UnityEngine.MonoBehaviour, Base.IAutoPoolable
    {
        public enum PriorityType
        {
            high,
            medium,
            low
        }

        /// <summary>
        /// A numeric badge whose parent GameObject is hidden whenever the count is zero or less.
        /// </summary>
        [Serializable]
        protected class CounterInstance
        {
            [SerializeField]
            private GameObject parent;

            [SerializeField]
            private TMP_Text counter;

            /// <summary>
            /// There is one preallocated builder per digit count, so the text length matches the
            /// number. Counts of three or more digits all use the three-character builder.
            /// </summary>
            private StringBuilder shortBuilder = new StringBuilder("9", 1);

            private StringBuilder mediumBuilder = new StringBuilder("99", 2);

            private StringBuilder largeBuilder = new StringBuilder("999", 3);

            public void SetCount(int count)
            {
                if (count <= 0)
                {
                    parent.SetActive(false);
                    return;
                }
                if (!parent.activeSelf)
                {
                    parent.SetActive(true);
                }
                int digitCount = MathUtility.CountDigits(count);
                StringBuilder stringBuilder;
                switch (digitCount)
                {
                    case 1:
                        stringBuilder = shortBuilder;
                        break;
                    case 2:
                        stringBuilder = mediumBuilder;
                        break;
                    default:
                        stringBuilder = largeBuilder;
                        break;
                }
                StringBuilder builder = stringBuilder;
                TextUtility.FillIntToStringBuilder(builder, count);
                counter.SetText(builder);
            }
        }

        [SerializeField]
        protected Image icon;

        [SerializeField]
        private Slider progressBar;

        [SerializeField]
        private CounterInstance[] counters;

        [SerializeField]
        private PriorityType priority;

        /// <summary>
        /// Set only in GetPositionOnScreen when AllowToOffScreen is true. UpdatePosition uses it to
        /// shrink the icon to two thirds of its normal scale.
        /// </summary>
        protected bool isOutOfScreen;

        /// <summary>
        /// Margins, in canvas units, that keep clamped off-screen icons this far from the
        /// left/right and bottom/top edges.
        /// </summary>
        private float widthBorderSize = 10f;

        private float heigthBorderSize = 100f;

        public IHUDIcon Parent { get; private set; }

        public RectTransform Anchor => base.transform as RectTransform;

        public PriorityType Priority => priority;

        public PoolableObject Poolable { get; private set; }

        protected HUDIcons Manager { get; private set; }

        protected virtual bool TintIcon => true;

        protected virtual bool AllowToOffScreen => false;

        protected virtual bool LerpScale => false;

        public virtual bool RestrictIcon => true;

        public virtual void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// Counters are hidden and the progress bar switched off before Refresh, so a reused pooled
        /// icon shows nothing from its previous parent.
        /// </summary>
        public virtual void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            Manager = manager;
            Parent = parent;
            ResetCounters();
            ToggleProgressBar(state: false);
            Refresh();
        }

        public void Dispose()
        {
            DisposeInner();
            ObjectPool.ReturnToPool(Poolable);
        }

        /// <summary>
        /// Subclass hook for cleanup. It also runs from OnDestroy, so subscriptions are released
        /// even if the object is destroyed instead of pooled.
        /// </summary>
        protected virtual void DisposeInner()
        {
        }

        private void OnDestroy()
        {
            DisposeInner();
        }

        private void LateUpdate()
        {
            UpdatePosition();
        }

        /// <summary>
        /// Passing false snaps the scale at once instead of easing. With easing on, each frame
        /// moves the scale by a factor of unscaledDeltaTime times 5, about 0.08 of the remaining
        /// gap at 60 fps.
        /// </summary>
        public virtual void UpdatePosition(bool allowLerpScale = true)
        {
            Anchor.anchoredPosition = GetPositionOnScreen();
            Vector3 targetScale = (isOutOfScreen ? (Vector3.one * Parent.IconScale / 1.5f) : (Vector3.one * Parent.IconScale));
            if (allowLerpScale && LerpScale)
            {
                Anchor.localScale = Vector3.Lerp(Anchor.localScale, targetScale, Time.unscaledDeltaTime * 5f);
            }
            else
            {
                Anchor.localScale = targetScale;
            }
        }

        /// <summary>
        /// Converts the parent's world anchor plus offset into canvas units by dividing the screen
        /// point by HUDIcons.ScaleFactor. Returns zero when there is no game camera. For a point
        /// behind the camera (negative z), x and y are negated before the edge test. For example,
        /// with a 1920-wide screen and a scale factor of 1, an x of -50 marks the icon off-screen
        /// and is clamped to 10.
        /// </summary>
        protected Vector3 GetPositionOnScreen()
        {
            Camera gameCamera = RTSCamera.GameCamera;
            if (gameCamera == null)
            {
                return default(Vector3);
            }
            Transform iconPosition = Parent.IconPosition;
            Vector3 screenPosition = gameCamera.WorldToScreenPoint(iconPosition.position + Parent.IconOffset) / HUDIcons.ScaleFactor;
            if (screenPosition.z < 0f)
            {
                screenPosition.x *= -1f;
                screenPosition.y *= -1f;
            }
            if (AllowToOffScreen)
            {
                isOutOfScreen = screenPosition.x <= 0f || screenPosition.x >= (float)Screen.width / HUDIcons.ScaleFactor || screenPosition.y <= 0f || screenPosition.y >= (float)Screen.height / HUDIcons.ScaleFactor;
                if (isOutOfScreen)
                {
                    if (screenPosition.x <= widthBorderSize)
                    {
                        screenPosition.x = widthBorderSize;
                    }
                    if (screenPosition.x >= (float)Screen.width / HUDIcons.ScaleFactor - widthBorderSize)
                    {
                        screenPosition.x = (float)Screen.width / HUDIcons.ScaleFactor - widthBorderSize;
                    }
                    if (screenPosition.y <= heigthBorderSize)
                    {
                        screenPosition.y = heigthBorderSize;
                    }
                    if (screenPosition.y >= (float)Screen.height / HUDIcons.ScaleFactor - heigthBorderSize)
                    {
                        screenPosition.y = (float)Screen.height / HUDIcons.ScaleFactor - heigthBorderSize;
                    }
                }
            }
            return screenPosition;
        }

        /// <summary>
        /// Moving the icon to the first sibling puts it earliest in draw order among its siblings.
        /// </summary>
        public virtual void Refresh()
        {
            base.transform.SetAsFirstSibling();
            if (RestrictIcon)
            {
                icon.sprite = Parent.IconSprite;
                if (TintIcon)
                {
                    icon.color = Parent.IconTint;
                }
            }
            UpdatePosition(false);
        }

        /// <summary>
        /// The progress bar is optional, so a missing reference is ignored. SetActive is called
        /// only when the state actually changes.
        /// </summary>
        protected void ToggleProgressBar(bool state)
        {
            if (!(progressBar == null) && progressBar.gameObject.activeSelf != state)
            {
                progressBar.gameObject.SetActive(state);
            }
        }

        protected void SetProgressBarValue(float value)
        {
            if (!(progressBar == null))
            {
                ToggleProgressBar(state: true);
                progressBar.value = value;
            }
        }

        protected void ResetCounters()
        {
            for (int i = 0; i < counters.Length; i++)
            {
                counters[i].SetCount(0);
            }
        }

        /// <summary>
        /// Counter ids at or beyond the array length are ignored.
        /// </summary>
        public void SetCounter(int counterID, int value)
        {
            if (counterID < counters.Length)
            {
                counters[counterID].SetCount(value);
            }
        }
    }
}
