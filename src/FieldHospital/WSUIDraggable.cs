/*
 * Gives a world-space object mouse dragging through its Rigidbody and a glide back to a pose that
 * subclasses define. OnSelect starts a drag by recording the object's screen depth and grab offset
 * and switching off its Selection and collider. Update then makes the object follow the pointer
 * until both mouse buttons are up, after which StopDrag restores them and calls the OnDragStop
 * hook. When not dragged, Update eases the object toward its default pose whenever
 * ShouldMoveToDeafaultPosition allows.
 */
using Base;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    [RequireComponent(typeof(BoxCollider))]
    public abstract class WSUIDraggable : WSUISelectable
    {
        public bool IsDragged { get; private set; }
        public BoxCollider BoxCollider { get { return this.Collider as BoxCollider; } }
        public PoolableObject Poolable { get; private set; }

        public abstract Vector3 DefaultPosition { get; }
        public abstract Quaternion DefaultRotation { get; }
        public abstract float DefaultScale { get; }
        protected virtual float ReturnSpeed { get { return 1f; } }

        private float _distanceToScreen;
        private Vector3 _mouseOffset;
        private Rigidbody _rigidBody;

        protected virtual bool FreezeXAxis { get { return false; } }
        protected virtual bool FreezeYAxis { get { return false; } }

        protected virtual float ZOffset { get { return 0; } }

        public override void Awake()
        {
            base.Awake();
            _rigidBody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Restores Selection and the collider if the object is disabled mid-drag, since Update
        /// would no longer end the drag.
        /// </summary>
        protected virtual void OnDisable()
        {
            if (IsDragged)
            {
                ClearDragData();
            }
        }

        protected virtual void Update()
        {
            if (IsDragged)
            {
                if (!Mouse.current.leftButton.isPressed && !Mouse.current.rightButton.isPressed)
                {
                    StopDrag();
                }
                else
                {
                    CalculateDragPosition();
                    return;
                }
            }

            if (ShouldMoveToDeafaultPosition())
            {
                // Rotation is set at once, while position moves by the larger of fixedDeltaTime
                // and unscaledDeltaTime times ReturnSpeed, e.g. 0.02 units per frame with a 0.02
                // fixed step. Scale moves at six units per second of unscaled time.
                MoveAndRotateTo(DefaultPosition, DefaultRotation, Mathf.Max(Time.fixedDeltaTime, Time.unscaledDeltaTime) * ReturnSpeed);
                transform.localScale = Vector3.MoveTowards(transform.localScale, Vector3.one * this.DefaultScale, Time.unscaledDeltaTime * 6);
            }
        }

        protected abstract bool ShouldMoveToDeafaultPosition();

        private void CalculateDragPosition()
        {
            // The stored offset keeps the grab point under the pointer; a frozen axis keeps the
            // current coordinate.
            Vector3 dragPosition = MouseWorldPos() + _mouseOffset + (transform.forward * ZOffset);

            if (FreezeXAxis)
            {
                dragPosition.x = transform.position.x;
            }

            if (FreezeYAxis)
            {
                dragPosition.y = transform.position.y;
            }

            _rigidBody.MovePosition(dragPosition);
        }


        private void MoveTo(Vector3 target, float step)
        {
            if (Vector3.Distance(transform.position, target) > step)
            {
                _rigidBody.MovePosition(Vector3.MoveTowards(transform.position, target, step));
            }
            else
            {
                _rigidBody.MovePosition(target);
            }
        }

        protected void MoveAndRotateTo(Vector3 target, Quaternion targetRotation, float step)
        {
            _rigidBody.MoveRotation(targetRotation);
            MoveTo(target, step);
        }

        private Vector3 MouseWorldPos()
        {
            Vector3 mouseScreenPoint = Mouse.current.position.ReadValue();
            // Projects the pointer at the depth the object had when the drag began, so it stays on
            // that plane.
            mouseScreenPoint.z = _distanceToScreen;
            return RTSCamera.GameCamera.ScreenToWorldPoint(mouseScreenPoint);
        }

        public override void OnSelect()
        {
            IsDragged = true;
            _distanceToScreen = RTSCamera.GameCamera.WorldToScreenPoint(transform.position).z;
            _mouseOffset = transform.position - MouseWorldPos();
            Selection.enabled = false;
            this.BoxCollider.enabled = false;
        }

        public override void OnDeselect()
        {

        }

        public override void OnHover()
        {

        }

        public override void OnDehover()
        {

        }

        /// <summary>
        /// The subclass hook runs before player 0's selection is cleared.
        /// </summary>
        private void StopDrag()
        {
            this.Selection.Deselect();
            this.ClearDragData();
            OnDragStop();
            (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.ClearSelection();
        }

        protected void ClearDragData()
        {
            IsDragged = false;
            _distanceToScreen = 0;
            _mouseOffset = Vector3.zero;
            Selection.enabled = true;
            this.BoxCollider.enabled = true;
        }

        protected abstract void OnDragStop();

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
