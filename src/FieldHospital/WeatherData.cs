/*
 * A singleton asset that lists named weather conditions, edited in the inspector. Each condition
 * sets fog, rain and snow levels as DayTimeController.RainStates plus a movement speed modifier.
 * The asset offers a list of names for selection and looks up a condition by its name.
 */
using System;
using UnityEngine;
using Base;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "WeatherData", menuName = "Singleton/WeatherData")]
    public class WeatherData : ScriptableSingleton<WeatherData>
    {
        [Serializable]
        public class WeatherCondition
        {
            [SerializeField]
            private string name;
            public string Name => name;

            [SerializeField]
            private DayTimeController.RainStates fogStrength;
            public DayTimeController.RainStates FogStrength => fogStrength;

            [SerializeField]
            private DayTimeController.RainStates rainStrength;
            public DayTimeController.RainStates RainStrength => rainStrength;

            [SerializeField]
            private DayTimeController.RainStates snowStrength;
            public DayTimeController.RainStates SnowStrength => snowStrength;

            [SerializeField]
            private float movementSpeedModifier;
            public float MovementSpeedModifier => movementSpeedModifier;
        }

        [SerializeField]
        private WeatherCondition[] weatherConditions;

        private string[] _conditionNames;
        public string[] WeatherConditionNames
        {
            get
            {
                // Rebuilt when the cache is missing or the number of conditions changed. Index 0
                // is "None", so name n maps to weatherConditions[n - 1]; three conditions give
                // four names.
                if (_conditionNames == null || _conditionNames.Length != weatherConditions.Length + 1)
                {
                    _conditionNames = new string[weatherConditions.Length + 1];
                    _conditionNames[0] = "None";
                    for (int i = 0; i < weatherConditions.Length; i++)
                    {
                        _conditionNames[i + 1] = weatherConditions[i].Name;
                    }
                }

                return _conditionNames;
            }
        }

        public static WeatherCondition GetWeather(string name)
        {
            // Linear search by exact string match. When names repeat, the first match wins, and
            // null is returned when nothing matches, including for "None".
            for (int i = 0; i < Instance.weatherConditions.Length; i++)
            {
                if (Instance.weatherConditions[i].Name == name) return Instance.weatherConditions[i];
            }
            return null;
        }
    }
}
