/*
 * Serializable pair that maps an injury name to a history key string.
 */
using System;

namespace FieldHospital
{

    [Serializable]
    public struct KeysByInjury
    {
        public string injuryName;
        public string historyKey;
    }
}
