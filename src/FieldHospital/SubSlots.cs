/*
 * Serializable pairing of a SubHolderSlot reference with whether it should be active.
 */
namespace FieldHospital
{

    [System.Serializable]
    internal struct SubSlots
    {
        public SubHolderSlot subSlotRef;
        public bool shouldBeActive;
    }
}
