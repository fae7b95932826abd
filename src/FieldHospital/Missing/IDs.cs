namespace FieldHospital
{
    public static class IDs
    {
        // Wounded are soldiers (the UI keeps those with negative states or in rehab).
        public const string NAME_WOUNDED = "soldier";
    }
}
