/*
 * Calls HolderSlot.UpdateTransformChange every frame so IsDirty follows transform changes; the
 * first Holder access adds it.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HolderSlotMovementWatcher : MonoBehaviour
    {
        private HolderSlot _slot;

        private void Awake()
        {
            _slot = GetComponent<HolderSlot>();
        }

        private void Update()
        {
            _slot.UpdateTransformChange();
        }
    }
}
