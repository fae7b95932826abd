/*
 * Changes the weather over game time using per-season transition weights loaded from
 * GameData.WeatherPatterns. On each minute tick it checks the active pattern. Once that pattern
 * has expired, it draws the next weather for the current season from the current weather's
 * weights. If the weather changes, a new pattern starts with a random duration; if not, it
 * rechecks after checkInterval minutes. The season tables are built in Awake from pooled
 * containers and returned to the pool in OnDestroy. ChangeWeather forces a named weather, by
 * default persistently so that it never expires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public sealed class WeatherController : MonoSingleton<WeatherController>
    {
        [Serializable]
        private struct WeatherType
        {
            public string name;
            public string tsvName;

            public override string ToString()
            {
                if (!string.IsNullOrEmpty(tsvName))
                {
                    // Gives the tsv key followed by the name in parentheses when the two differ,
                    // the tsv key alone when the name is empty or equal, and ?? when there is no
                    // tsvName.
                    return tsvName + (string.IsNullOrEmpty(name) || name == tsvName ? "" : $" ({name})");
                }
                return "??";
            }

            public bool Equals(WeatherType other)
            {
                return tsvName == other.tsvName;
            }

            public override bool Equals(object obj)
            {
                if (obj is WeatherType other)
                {
                    return Equals(other);
                }
                return false;
            }

            public override int GetHashCode()
            {
                return tsvName is null ? 0 : tsvName.GetHashCode();
            }
        }
        
        /// <summary>
        /// Weighted choice over the table columns: chances holds one weight per column, and range
        /// is their sum.
        /// </summary>
        private readonly struct WeatherTransition {
            private readonly float[] chances;
            private readonly float range;
            public WeatherTransition(string[] cell) {
                chances = new float[cell.Length];
                float total = 0f;
                for (int i = 0; i < chances.Length; i++) {
                    // Unparseable entries become 0 and add no weight.
                    float.TryParse(cell[i], NumberStyles.Any, GameData.FloatParseInfo, out chances[i]);
                    total += chances[i];
                }
                range = total;
            }
            public int this[float chance01] {
                get {
                    // Example with weights 1, 2, 1 (range 4) and chance01 0.5: the chance is 2,
                    // and the running sums are 1 then 3, so index 1 is returned.
                    float chance = range * chance01;
                    float runningSum = 0f;

                    for (int i = 0; i < chances.Length; i++) {
                        runningSum += chances[i];
                        if (chance <= runningSum) {
                            return i;
                        }
                    }
                    // Fallback when no running sum reaches the scaled chance.
                    return chances.Length - 1;
                }
            }
            public override string ToString() {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < chances.Length; i++) {
                    sb.AppendFormat("{0:0.00}", chances[i]);
                    sb.Append(';');
                }
                sb.Length -= 1;
                return sb.ToString();
            }
        }

        /// <summary>
        /// A weather type with start and end times in minutes since game start. A persistent
        /// pattern has no end.
        /// </summary>
        private readonly struct WeatherPattern {
            private readonly WeatherType type;
            private readonly uint startTime;
            private readonly uint endTime;
            private readonly bool persistent;
            
            public WeatherPattern(WeatherType type, uint currentTime, int duration) {
                this.type = type;
                startTime = currentTime;
                // Negative durations count as 0, so the pattern expires on the first check at or
                // after its start time.
                endTime = startTime + (duration > 0 ? (uint)duration : 0u);
                persistent = false;
            }
            public WeatherPattern(WeatherType type) {
                this.type = type;
                startTime = 0;
                endTime = 0;
                persistent = true;
            }

            public WeatherType Type => type;

            public bool Expired(uint time) {
                return !persistent && endTime <= time;
            }
            public override string ToString() {
                return $"{type} {(persistent ? "(4ever)" : $"since {startTime} until {endTime}")}";
            }
            public static bool operator == (WeatherPattern self, object other) {
                // A non-persistent pattern with endTime 0, including the default value, compares
                // equal to null. activePattern therefore reads as null until weather is first set.
                return (other is null && self.endTime == 0u && self.persistent == false) || self.Equals(other);
            }
            public static bool operator != (WeatherPattern self, object other) {
                return !(self == other);
            }
        }

        private const uint HourToMinutes = 60;
        private const uint DayToMinutes = 1440;
        
        [SerializeField]
        private int minDuration;
        [SerializeField]
        private int maxDuration;
        
        /// <summary>
        /// Minutes to wait before drawing again when the draw keeps the same weather.
        /// </summary>
        [SerializeField]
        private int checkInterval;

        [Header("(use context menu for auto-guess)")]
        [Header("WeatherData mapping to TEC_WeatherPatterns")]
        [SerializeField] 
        private WeatherType[] weatherIDs;
        /// <summary>
        /// Table column headers after the first, in column order. A drawn transition index is
        /// mapped to its tsv key here.
        /// </summary>
        private List<string> tsvPatterns = null;
        
        private WeatherPattern activePattern;

        /// <summary>
        /// Maps each season to a dictionary from weather type to transition weights, filled once in
        /// InitMapping.
        /// </summary>
        private IDictionary<DayTimeController.TimeOfYear, IDictionary<WeatherType, WeatherTransition>> mapping;
            
        public override void Awake()
        {
            base.Awake();
            
            InitMapping();
        }

        public override void OnDestroy()
        {
            // Each inner dictionary is returned to the pool before the outer one.
            foreach (IDictionary<WeatherType, WeatherTransition> dic in mapping.Values) {
                ObjectPool.ReturnToGenericPool(dic);
            }
            ObjectPool.ReturnToGenericPool(mapping);
            ObjectPool.ReturnToGenericPool(tsvPatterns);
        }

        private void OnEnable()
        {
            Events.Gameplay.Time.OnMinutePass += HandleTimeChanged;
        }

        private void OnDisable()
        {
            Events.Gameplay.Time.OnMinutePass -= HandleTimeChanged;
        }

        private void HandleTimeChanged(int hour, int minutes)
        {
            if (activePattern == null) {
                // On the first tick with no pattern, starts weatherIDs[0]. Duration 0 with
                // non-persistent makes ForceWeather pick a random duration.
                ForceWeather(weatherIDs[0], 0, false);
                return;
            }

            uint time = MinutesSinceStart(hour, minutes);

            if(!activePattern.Expired(time))
                return;
            // A type with no name, which TsvToMap returns for an unmatched key, falls back to the
            // first entry.
            WeatherType currentWeather = string.IsNullOrEmpty(activePattern.Type.name) ? weatherIDs[0] : activePattern.Type;
            WeatherType nextWeather = NextWeather(MonoSingleton<SeasonsController>.Instance.CurrentSeason, currentWeather);
            bool changeWeather = nextWeather.tsvName != activePattern.Type.tsvName;
            // Random.Range with ints excludes the upper bound, so the +1 makes maxDuration
            // reachable.
            int duration = changeWeather ? UnityEngine.Random.Range(minDuration, maxDuration + 1) : checkInterval;
            
            if (changeWeather)
            {
                ForceWeather(nextWeather, duration, false);
            }
            else
            {
                // Same weather: the pattern is renewed from now for checkInterval minutes, and
                // DayTimeController is not notified.
                activePattern = new WeatherPattern(activePattern.Type, time, duration);
            }
        }

        public void ChangeWeather(string presetName, int duration = 0, bool persistent = true)
        {
            // An unknown preset name maps to the default WeatherType, with an empty name and
            // tsvName.
            ForceWeather(MapToTSV(presetName), duration, persistent);
        }
        
        private void ForceWeather(WeatherType newWeather, int duration, bool persistent) {
            if (!persistent && duration <= 0) {
                duration = UnityEngine.Random.Range(minDuration, maxDuration + 1);
            }
            // Persistent patterns never expire. Non-persistent patterns start at the current game
            // minute.
            WeatherPattern pattern = persistent ? new WeatherPattern(newWeather) : new WeatherPattern(newWeather, MinutesSinceStart(), duration);
            ActivateWeather(pattern);
        }
        
        
        
        private WeatherType MapToTSV(string newWeather) {
            WeatherType mapped = default;
            for (int i = 0; i < weatherIDs.Length; i++) {
                if(weatherIDs[i].name == newWeather) {
                    mapped = weatherIDs[i];
                    break;
                }
            }
            return mapped;
        }

        /// <summary>
        /// Reverse lookup from a column key to the first configured entry with that tsvName.
        /// Unmatched keys give the default value.
        /// </summary>
        private WeatherType TsvToMap(string tsvKey) {
            WeatherType mapped = default;
            for (int i = 0; i < weatherIDs.Length; i++) {
                if(weatherIDs[i].tsvName == tsvKey) {
                    mapped = weatherIDs[i];
                    break;
                }
            }
            return mapped;
        }

        private void ActivateWeather(WeatherPattern nextWeather)
        {
            activePattern = nextWeather;
            DayTimeController.ChangeWeather(activePattern.Type.name);
        }

        private uint MinutesSinceStart() {
            return MinutesSinceStart(DayTimeController.Hour, DayTimeController.Minutes);
        }

        private uint MinutesSinceStart(int hour, int minutes) {
            // Example: day 2 at 13:05 gives 1440·2 + 60·13 + 5 = 3665 minutes.
            return (uint)(DayToMinutes * DayTimeController.DaySinceStart + HourToMinutes * hour + minutes);
        }
        
        private WeatherType NextWeather(DayTimeController.TimeOfYear season, WeatherType currentWeather)
        {
            // The season dictionary holds only configured tsvNames, so an unknown one makes this
            // lookup throw.
            WeatherTransition currentTypeChances = GetWeatherTransitions(season)[currentWeather];
            float chance = UnityEngine.Random.value;
            int weatherID = currentTypeChances[chance];
            // The drawn index counts columns after the first header, the same order used to fill
            // tsvPatterns.
            string singleTsvWeatherKey = tsvPatterns[weatherID];
            return TsvToMap(singleTsvWeatherKey);
        }

        /// <summary>
        /// Initializes the entire weather mapping based on <see cref="WeatherType"/> (not recommended at varying times) 
        /// </summary>
        private void InitMapping() {
            mapping = ObjectPool.GetFromGenericPool<Dictionary<DayTimeController.TimeOfYear, IDictionary<WeatherType, WeatherTransition>>>();
            tsvPatterns = ObjectPool.GetFromGenericPool<List<string>>();
            
            // Initialize the pattern list by column name
            for(int i = 1; i < GameData.WeatherPatterns.Headers.Length; i++) {
                tsvPatterns.Add(GameData.WeatherPatterns.Headers[i]);
            }
            // Table rows are looked up by lowercase season name.
            mapping[DayTimeController.TimeOfYear.Spring] = DecodeSeasonMapping("spring");
            mapping[DayTimeController.TimeOfYear.Summer] = DecodeSeasonMapping("summer");
            mapping[DayTimeController.TimeOfYear.Autumn] = DecodeSeasonMapping("autumn");
            mapping[DayTimeController.TimeOfYear.Winter] = DecodeSeasonMapping("winter");
        }
        /// <summary>
        /// Uses TSV data to create a mapping of <see cref="WeatherType"/>-> <see cref="WeatherTransition"/> based on cells at specific season rows
        /// </summary>
        private IDictionary<WeatherType, WeatherTransition> DecodeSeasonMapping(string season) {
            Dictionary<WeatherType, WeatherTransition> seasonMapping = ObjectPool.GetFromGenericPool<Dictionary<WeatherType, WeatherTransition>>();
            for (int i = 0; i < weatherIDs.Length; i++) {
                // Entries that share a tsvName are equal keys, so only the first of them gets a
                // row.
                if (!seasonMapping.ContainsKey(weatherIDs[i])) {
                    // The season row's cell for this column key, with one entry per transition
                    // target column.
                    string[] cell = GameData.WeatherPatterns[season].GetCell(weatherIDs[i].tsvName);
                    var mapping = new WeatherTransition(cell);
                    seasonMapping.Add(weatherIDs[i], mapping);
                }
            }
            return seasonMapping;
        }
        private IDictionary<WeatherType, WeatherTransition> GetWeatherTransitions (DayTimeController.TimeOfYear currentSeason) {
            return mapping[currentSeason];
        }


    }
}
