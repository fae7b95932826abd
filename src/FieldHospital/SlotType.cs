/*
 * Bit flags for slot kinds, one bit each from Worker through Aftermath, so kinds combine with
 * bitwise OR.
 */
namespace FieldHospital
{
    public enum SlotType
    {
        None = 0,
        Worker = (1 << 0),
        Dead = (1 << 1),
        Patient = (1 << 2),
        Repair = (1 << 3),
        Special = (1 << 4),
        Idle = (1 << 5),
        HolderCapacityOverflow = (1 << 6),
        VisualWork = (1 << 7),
        CombatCover = (1 << 8),
        DrivePoint = (1 << 9),
        SeatPoint = (1 << 10),
        DefenderSlot = (1 << 11),
        Aftermath = (1 << 12),
        BuildingOverflow = HolderCapacityOverflow,
        Static = Worker | Patient,
        /// <summary>
        /// ~0 sets every bit, so a flag test against Any always succeeds.
        /// </summary>
        Any = ~0
    }
}
