/*
 * Base for one entry of a radial menu: a pooled UI element whose subclasses supply a name,
 * description, icon, visibility rule and action. The radial config gives it a target direction and
 * drives SetLerp to move it between the centre and that target, while Update fades a selection
 * marker toward the Selected state. The generic subclass adds a typed context from which it builds
 * a description key. Its Initialize must run before the icon or position are used.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class HUDRadialInstance : MonoBehaviour, IAutoPoolable
    {
        #region Inspector fields

        [SerializeField] private Image optionIcon;
        [SerializeField] private CanvasGroup cGroup;
        [SerializeField] private CanvasGroup selectionMarker;

        public bool IsButton;

        public bool
            RotateRadialWhenToggling; // if true will have the entry rotate to a point defined by the radial config

        #endregion

        #region Properties

        public abstract string InfoName { get; }
        public abstract string InfoDescription { get; }
        protected abstract Sprite Icon { get; }
        public abstract bool ShouldBeActive { get; }
        public PoolableObject Poolable { get; private set; }
        public Vector2 Angle { get; private set; }
        public bool Selected { get; private set; }
        public virtual bool IsHidden { get; set; }

        /// <summary>
        /// The alpha the selection marker fades toward: 1 when selected, 0 otherwise.
        /// </summary>
        protected float SelectionAlpha
        {
            get
            {
                if (!Selected)
                {
                    return 0;
                }

                return 1;
            }
        }

        #endregion

        #region Private fields

        private Vector2 _targetPosition;
        private RectTransform _rt;

        #endregion

        #region Public methods

        public abstract void Invoke();

        /// <summary>
        /// Caches the RectTransform that SetLerp writes to and applies the subclass icon, so Icon
        /// must be resolvable once the context is set.
        /// </summary>
        protected void InitializeInner()
        {
            _rt = transform as RectTransform;
            optionIcon.sprite = Icon;
        }

        /// <summary>
        /// Sets target vector relative to the radial root and given radius
        /// </summary>
        /// <param name="angle">Normalized vector of the position</param>
        /// <param name="radius">The radius of the Radial. Radius * angle of vector = position.</param>
        public void SetTarget(Vector2 angle, float radius)
        {
            Angle = angle;
            _targetPosition = angle * radius;
        }

        /// <summary>
        /// Sets the lerping state for the elements.
        /// </summary>
        /// <param name="value">If value is 0 the element sits at the radial root, at 1 it is at its target position</param>
        public virtual void SetLerp(float value)
        {
            // Straight-line part of the move; for example, value 0.5 puts the entry halfway to its
            // target.
            Vector2 targetPos = _targetPosition * value;

            if (RotateRadialWhenToggling)
            {
                // Rotating the target 90 degrees counter-clockwise gives a sideways offset. Since
                // sin(value*pi) is 0 at both ends and 1 at 0.5, the entry bows out by 0.4 of the
                // target length mid-way and still ends exactly on the target.
                Vector2 direction = Quaternion.Euler(0, 0, 90) * _targetPosition;
                float factor = Mathf.Sin(value * Mathf.PI);
                targetPos += direction * factor * 0.4f;
            }


            _rt.anchoredPosition = targetPos;

            // Alpha reaches 1 at value 0.8 (0.8 * 1.25) and stays clamped above that.
            float spriteAlpha = Mathf.Clamp01(value * 1.25f);
            cGroup.alpha = spriteAlpha;
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        protected virtual void OnEnable()
        {
            SetIconColor(Color.white);
        }

        protected virtual void OnDisable()
        {
            // Disabling clears Selected, so a reopened radial starts with nothing selected.
            Deselect();
        }

        protected virtual void OnUpdate()
        {
            float weaponSlotTickBoxAlpha = selectionMarker.alpha;
            if (Mathf.Approximately(weaponSlotTickBoxAlpha, SelectionAlpha))
            {
                return;
            }

            if (SelectionAlpha > 0 && !selectionMarker.gameObject.activeSelf)
            {
                selectionMarker.gameObject.SetActive(true);
            }

            // Moves by 5 per second of unscaled time, so a full fade takes 0.2 seconds even while
            // game time is paused or scaled.
            selectionMarker.alpha = Mathf.MoveTowards(weaponSlotTickBoxAlpha, SelectionAlpha, Time.unscaledDeltaTime * 5);

            if (Mathf.Approximately(weaponSlotTickBoxAlpha, 0) && selectionMarker.gameObject.activeSelf)
            {
                selectionMarker.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            OnUpdate();
        }

        protected void SetIconColor(Color color)
        {
            optionIcon.color = color;
        }

        public virtual void Select()
        {
            Selected = true;
        }

        public virtual void Deselect()
        {
            Selected = false;
        }

        #endregion
    }

    /// <summary>
    /// Adds a typed context set by Initialize. InfoDescription looks the description key up through
    /// Base.GameData.Lang on every read.
    /// </summary>
    public abstract class HUDRadialInstance<T> : HUDRadialInstance
    {
        #region Properties

        public T Context { get; private set; }
        public override string InfoDescription => Base.GameData.Lang[_infoDesc];

        #endregion

        #region Private fields

        private string _infoDesc;

        #endregion

        #region Public methods

        /// <summary>
        /// For example, context "x" gives the key "x_desc"; subclasses override this to build other
        /// keys.
        /// </summary>
        protected virtual string MakeDescription()
        {
            return Context + "_desc";
        }

        /// <summary>
        /// Context and the description key are set before InitializeInner, because the subclasses'
        /// Icon getters read Context.
        /// </summary>
        public virtual void Initialize(T context)
        {
            Context = context;
            _infoDesc = MakeDescription();
            InitializeInner();
        }

        #endregion
    }
}
