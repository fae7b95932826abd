namespace FieldHospital
{
    public enum SlotType
    {
        Worker = (1 << 0),
        Dead = (1 << 1),
        Patient = (1 << 2),
        Repair = (1 << 3),
        Special = (1 << 4),
        Idle = (1 << 5),
        HolderCapacityOverflow = (1 << 6),
        VisualWork = (1 << 7),
        CombatCover = (1 << 8)
    }
}
