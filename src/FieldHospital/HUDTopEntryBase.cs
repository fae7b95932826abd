/*
 * Base for pooled top-bar HUD entries. Each frame, until ReadyToDispose, it sets the fill from
 * CurrentProgress, moves toward the position given by SetTargetPos and grows its scale up from
 * zero. Subclasses call SetupIcons and then Initialize after binding data, so the first update
 * snaps into place and the grow animation restarts.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class HUDTopEntryBase : MonoBehaviour, IAutoPoolable
    {
        public abstract bool ReadyToDispose { get; }
        protected abstract float CurrentProgress { get; }

        public PoolableObject Poolable { get; private set; }

        [SerializeField] private Image background;
        [SerializeField] private Image fill;
        public bool IsVisible
        {
            // Visibility lives only in the CanvasGroup alpha, so a hidden entry stays active and
            // keeps updating.
            get => !Mathf.Approximately(_canvasGroup.alpha, 0f);
            set => _canvasGroup.alpha = value ? 1 : 0;
        }
        public bool IsFirst { get; set; }

        protected CanvasGroup _canvasGroup;
        protected Vector2 _targetPos;
        protected bool _snapPosition = false;
        protected float _scaleLerp = 0;

        protected RectTransform rectTransform => transform as RectTransform;

        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }
        public void SetTargetPos(Vector2 pos)
        {
            _targetPos = pos;
        }
        private void Update()
        {
            if (ReadyToDispose) return;
            UpdateState();
        }

        protected void Initialize()
        {
            // Snapping stops a reused entry from sliding in from its previous anchored position.
            _snapPosition = true;
            _scaleLerp = 0f;
            UpdateState();
        }
        protected virtual void UpdateState()
        {
            UpdateProgress();
            UpdatePosition();
            UpdateScale();
        }

        protected void SetupIcons(Sprite activeIcon, Color activeColor, Sprite backgroundIcon, Color backgroundColor)
        {
            fill.sprite = activeIcon;
            fill.color = activeColor;
            background.sprite = backgroundIcon;
            background.color = backgroundColor;
        }

        private void UpdateProgress()
        {
            fill.fillAmount = CurrentProgress;
        }

        private void UpdatePosition()
        {
            if (_snapPosition)
            {
                _snapPosition = false;
                rectTransform.anchoredPosition = _targetPos;
            }
            else
            {
                // Each frame covers 5 * unscaled delta of the remaining distance, about 8% at 60
                // fps, so the easing ignores time scale.
                rectTransform.anchoredPosition = Vector2.Lerp(rectTransform.anchoredPosition, _targetPos, Time.unscaledDeltaTime * 5f);
            }
        }

        private void UpdateScale()
        {
            if (Mathf.Approximately(_scaleLerp, 1f)) return;
            // _scaleLerp reaches 1 after half a second of unscaled time. Scale is its square, so
            // at 0.5 the entry is at 0.25 size, which gives an ease-in.
            _scaleLerp += Time.unscaledDeltaTime * 2f;
            if (_scaleLerp > 1f) _scaleLerp = 1;
            transform.localScale = Vector2.one * _scaleLerp * _scaleLerp;
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
