/*
 * Drives a world-space patient card that the player can drag. At rest it sits at an override pose
 * if one is set, otherwise at the slot its current box computes. When selected it lifts onto the
 * AlwaysOnTop layer so it draws above everything else, and returns to Default when the drag stops.
 * StartDispose starts a short timed slide. Each ShouldMoveToDeafaultPosition call then pushes the
 * card along its own right axis until the timer runs out, disposes the card and pools this object.
 * Subclasses decide whether the card may be selected, dragged or hovered.
 */
using Base;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FieldHospital
{
    [RequireComponent(typeof(BoxCollider))]
    public abstract class PatientCardDrag : WSUIDraggable, Base.IAutoPoolable
    {
        protected override float ZOffset => 0.01f;
        protected override float ReturnSpeed
        {
            // Doubles the base speed when an override pose is active or the card is not in a
            // DoctorRow, which includes having no box at all; both conditions together still give
            // 2, not 4.
            get
            {
                float mod = 1f;

                if (_overrideTransform)
                    mod = 2f;

                if (Card.CurrentBox is not DoctorRow)
                    mod = 2f;

                return base.ReturnSpeed * mod;
            }
        }

        public PatientCard Card { get; private set; }
        public Transform VirtualParent
        {
            get { return _virtualParent; }
            set { _virtualParent = value; transform.rotation = value.rotation; }
        }
        /// <summary>
        /// Rest position is the world origin with no box, the override position while one is set,
        /// and otherwise the slot the box computes for this card.
        /// </summary>
        public override Vector3 DefaultPosition
        {
            get
            {
                if (Card.CurrentBox == null)
                    return Vector3.zero;
                else
                {
                    if (_overrideTransform)
                        return _overridePosition;
                    else
                        return Card.CurrentBox.GetCardPosition(Card);
                }
            }
        }
        /// <summary>
        /// Uses the same order as DefaultPosition, except that DefaultScale keeps scale at 1 while
        /// an override is active.
        /// </summary>
        public override Quaternion DefaultRotation
        {
            get
            {
                if (Card.CurrentBox == null)
                    return Quaternion.identity;
                else
                {
                    if (_overrideTransform)
                        return _overrideRotation;
                    else
                        return Card.CurrentBox.transform.rotation;
                }
            }
        }
        public override float DefaultScale
        {
            get
            {
                if (Card.CurrentBox == null)
                    return 1f;
                else
                {
                    if (_overrideTransform)
                        return 1f;
                    else
                        return Card.CurrentBox.GetCardScale(Card);
                }
            }
        }
        /// <summary>
        /// _disposalTimer uses -1 as its idle value, so any positive value means the disposal slide
        /// is running.
        /// </summary>
        public bool Disposing => _disposalTimer > 0f;

        private const float DISPOSAL_TIME = 0.7f;

        private Transform _virtualParent;
        private float _disposalTimer;
        private bool _overrideTransform;
        private Vector3 _overridePosition;
        private Quaternion _overrideRotation;

        public override void Awake()
        {
            base.Awake();

            Card = GetComponentInChildren<PatientCard>();
            _disposalTimer = -1f;
        }

        /// <summary>
        /// Resets disposal and drops any override so a card taken from the pool starts clean.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();

            _disposalTimer = -1f;
            OverrideTransform();
        }

        /// <summary>
        /// A position approximately equal to Vector3.zero, including the default argument, turns
        /// the override off and ignores rotation, so the world origin cannot itself be an override
        /// target.
        /// </summary>
        public void OverrideTransform(Vector3 position = default, Quaternion rotation = default)
        {
            if (position.IsApproximately(default))
            {
                _overrideTransform = false;
            }
            else
            {
                _overrideTransform = true;
                _overridePosition = position;
                _overrideRotation = rotation;
            }
        }

        protected override bool ShouldMoveToDeafaultPosition()
        {
            if (!Disposing)
                return true;

            // t grows as the timer runs down, so the slide speeds up: with fixedDeltaTime 0.02,
            // ReturnSpeed 10 and 0.2 s left, t = 0.02 × 10 × 0.5 = 0.1.
            float t = Time.fixedDeltaTime * ReturnSpeed * (DISPOSAL_TIME - _disposalTimer);
            MoveAndRotateTo(transform.position + transform.right, transform.rotation, t);

            // Counted in unscaled time, so disposal completes even while game time is paused or
            // slowed.
            _disposalTimer -= Time.unscaledDeltaTime;

            // The timer returns to -1 before the card is disposed and this object is pooled, so
            // Disposing is false when it is reused.
            if (_disposalTimer <= 0f)
            {
                _disposalTimer = -1;
                Card.Dispose();
                ClearDragData();
                Base.ObjectPool.ReturnToPool(this);
            }
            // Returns false on every disposal frame and true otherwise.
            return false;
        }

        public override void OnSelect()
        {
            // The subclass hook runs before the drag check. When dragging is refused, selection
            // goes to the box's own Selection, and the card skips the base select and the layer
            // change.
            OnSelectInitial();

            if (!CanBeDragged())
            {
                Card.CurrentBox.Selection.Select();

                return;
            }

            base.OnSelect();

            MoveToAlwaysOnTop(true);
        }

        protected override void OnDragStop()
        {
            MoveToAlwaysOnTop(false);
        }

        private void MoveToAlwaysOnTop(bool onTop)
        {
            if (onTop)
                SetLayerRecursively(gameObject, LayerMask.NameToLayer("AlwaysOnTop"));
            else
                SetLayerRecursively(gameObject, LayerMask.NameToLayer("Default"));
        }

        /// <summary>
        /// Walks every descendant depth-first so that all child objects change layer together.
        /// </summary>
        public static void SetLayerRecursively(GameObject obj, int layer)
        {
            obj.layer = layer;

            foreach (Transform child in obj.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        public override void OnDeselect()
        {
            base.OnDeselect();

            Card.Defocus();
        }

        public override void OnHover()
        {
            if (!CanHover())
                return;

            if (!CanBeDragged())
                return;

            base.OnHover();

            // Hover still registers through the base call, but the card stays unfocused while the
            // first player has an admission card selected.
            if (((PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.GetSelected() as AdmissionPatientCardDrag) != null)
                return;

            Card.Focus();
        }

        public override void OnDehover()
        {
            base.OnDehover();

            Card.Defocus();
        }

        protected abstract void OnSelectInitial();
        protected abstract bool CanBeDragged();
        protected abstract bool CanHover();

        /// <summary>
        /// Turns off Selection and the collider so the card cannot be picked or hovered during the
        /// 0.7-second slide.
        /// </summary>
        public void StartDispose()
        {
            _disposalTimer = DISPOSAL_TIME;
            ClearDragData();

            Selection.enabled = false;
            BoxCollider.enabled = false;
        }
    }
}
