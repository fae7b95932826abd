/*
 * Keeps one shared Emergency per table row, grouped by positive or negative type, and picks one
 * for an operation. A row whose prereq cells are set as params on the doctor or patient wins
 * outright; otherwise a weighted draw is made among rows that pass CheckRequirements.
 * EmergencyTypeUtility maps the row's type text to the enum and back.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public static class EmergencyFactory
    {
        /// <summary>
        /// Built on first use by either lookup, and then reused for the rest of the run.
        /// </summary>
        private static Dictionary<EmergencyType, List<Emergency>> _emergencyPool;

        /// <summary>
        /// Static scratch list of candidate IDs, cleared at the start of every GetEmergency call.
        /// </summary>
        private static List<string> _buffor = new List<string>();

        private static void PopulateEmergencies()
        {
            _emergencyPool = new Dictionary<EmergencyType, List<Emergency>>();
            _emergencyPool.Add(EmergencyType.Negative, new List<Emergency>());
            _emergencyPool.Add(EmergencyType.Positive, new List<Emergency>());

            foreach (string id in Base.GameData.Emergencies.Keys)
            {
                // Any type text other than "Positive" puts the row in the negative pool.
                EmergencyType type = EmergencyTypeUtility.GetEnum(Base.GameData.Emergencies[id].type);

                var emergency = new FieldHospital.Emergency(id, type);
                _emergencyPool[type].Add(emergency);
            }
        }

        /// <summary>
        /// Returns a shared pooled instance, not a new one, and null when nothing qualifies. The
        /// first emergency in pool order that passes the param check is returned before later ones
        /// are even considered for the weighted draw.
        /// </summary>
        public static Emergency GetEmergency(EmergencyType type, AIBehaviourOperate operation)
        {
            if (_emergencyPool == null)
                PopulateEmergencies();

            var emergencies = _emergencyPool[type];

            _buffor.Clear();

            for (int i = 0; i < emergencies.Count; ++i)
            {
                if (emergencies[i].CheckParamRequirements(operation))
                    return emergencies[i];

                if (emergencies[i].CheckRequirements(operation))
                    _buffor.Add(emergencies[i].ID);
            }

            if (_buffor.Count == 0)
                return null;

            // The weighted draw uses the row's weight column and is limited to the collected IDs.
            string id = Base.GameData.Emergencies.GetWeightedMatch("weight", null, null, _buffor);

            return GetEmergencySpecific(type, id);
        }

        /// <summary>
        /// Searches the negative pool first, so an ID present in both would resolve to the negative
        /// entry.
        /// </summary>
        public static Emergency GetEmergencySpecific(string id)
        {
            var ev = GetEmergencySpecific(EmergencyType.Negative, id);

            if (ev == null)
                ev = GetEmergencySpecific(EmergencyType.Positive, id);

            return ev;
        }

        public static Emergency GetEmergencySpecific(EmergencyType type, string id)
        {
            if (_emergencyPool == null)
                PopulateEmergencies();

            var emergencies = _emergencyPool[type];

            for (int i = 0; i < emergencies.Count; ++i)
            {
                if (emergencies[i].ID == id)
                    return emergencies[i];
            }

            return null;
        }
    }

    public static class EmergencyTypeUtility
    {
        /// <summary>
        /// Every value other than Positive is written as "Negative".
        /// </summary>
        public static string EnumToString(this EmergencyType type)
        {
            switch (type)
            {
                case EmergencyType.Positive: return "Positive";
                default: return "Negative";
            }
        }

        public static EmergencyType GetEnum(string name)
        {
            switch (name)
            {
                case "Positive": return EmergencyType.Positive;
                default: return EmergencyType.Negative;
            }
        }
    }
}
