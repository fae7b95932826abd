/*
 * A component that registers itself with LineOfFireRenderer while it has a target, and supplies
 * the source point, target point and matrix for the instanced draw. Registration changes only on
 * the transitions between no target and a target, so switching from one target to another keeps a
 * single entry.
 */
using UnityEngine;
using FieldHospital;

namespace Melravex.Graphic
{
    public class LineOfFire: MonoBehaviour
    {
        private Transform _currentTarget;
        private Transform _aimingRoot;

        private void OnDestroy()
        {
            // ReferenceEquals checks the stored reference itself, so the entry is removed even
            // when Unity has already destroyed the target.
            if (!ReferenceEquals(_currentTarget, null))
            {
                LineOfFireRenderer.UnregisterLOF(this);
            }

        }

        public void SetTarget(Transform newTarget)
        {
            if (ReferenceEquals(newTarget, _currentTarget)) 
            {
                return;
            }

            // Unity's == treats a destroyed object as null, so passing a destroyed transform
            // unregisters.
            if(newTarget == null)
            {
                LineOfFireRenderer.UnregisterLOF(this);
            }
            else if(_currentTarget == null)
            {
                LineOfFireRenderer.RegisterLOF(this);
            }
            _currentTarget = newTarget;
        }
        
        public void SetAimingRoot(Transform root) => _aimingRoot = root;

        public Vector3 GetPosition()
        {
            if (_aimingRoot != null) 
            {
                return _aimingRoot.position;
            }
            return transform.position;
        }
        /// <summary>
        /// The aim point is 1.5 units above the target's pivot, and the method needs a target to be
        /// set.
        /// </summary>
        public Vector3 GetTargetPosition() => _currentTarget.position + Vector3.up * 1.5f;

        public Matrix4x4 GetMatrix() => transform.localToWorldMatrix;
    }
}
