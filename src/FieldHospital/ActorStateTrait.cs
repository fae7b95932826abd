/*
 * Holds an actor's list of trait ids and answers GetParam by combining the matching "_shift"
 * effects of those traits. OnFire adds its parameters to the list, except while a save is loading;
 * in that case ApplyCustomSerializationData rebuilds the list from the traitsCount and traitMaker
 * keys. When the last trait is removed through RemoveTrait, the state is marked for disposal.
 * Setting suspendTraitsParam makes GetParam return 0 for every parameter.
 */
using System.Collections.Generic;
using System.Globalization;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class ActorStateTrait : ActorStateEffect
    {
        public bool suspendTraitsParam;
        private List<string> traits = new List<string>();
        /// <summary>
        /// Despite its name, this string is checked as a suffix by EndsWith.
        /// </summary>
        private static readonly string shiftPrefix = "_shift";

        public override string Type => "effectiveTrait";

        public List<string> Traits => traits;

        protected override void OnFire(List<string> parameters)
        {
            // During a load the list is filled from saved data instead, so it is not also filled
            // from parameters.
            if (GameSave.LoadPending)
            {
                return;
            }

            suspendTraitsParam = false;
            // Traits are appended without a duplicate check.
            traits.AddRange(parameters);
        }

        protected override void OnDispose()
        {
            traits.Clear();
        }

        protected override void OnRareUpdate(int count)
        {
        }

        public void RemoveTrait(string trait)
        {
            traits.Remove(trait);
            if (traits.Count == 0)
            {
                ShouldBeDisposed = true;
            }
        }

        public override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["traitsCount"] = traits.Count.ToString();
            for (int i = 0; i < traits.Count; i++)
            {
                container["traitMaker" + i] = traits[i];
            }
        }

        public override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            if (container.TryGetValue("traitsCount", out string data) && int.TryParse(data, out int count))
            {
                for (int i = 0; i < count; i++)
                {
                    // Every index below the saved count must have its key, or the indexer throws.
                    traits.Add(container["traitMaker" + i]);
                }
            }
        }

        public override float GetParam(string param)
        {
            if (suspendTraitsParam)
            {
                return 0;
            }

            float value = 0f;

            // The first matching effect is taken as it is, and later ones multiply it: 1.2 then
            // 0.5 gives 0.6. Names are matched with Contains, so the param "speed" also matches
            // "move_speed_shift". An effect of 0 leaves value at 0, so the next effect replaces it
            // instead of multiplying. With no match the result is 0.
            foreach (string trait in traits)
            {
                for (int i = 0; i < GameData.Traits[trait].param_cell.Length; i++)
                {
                    string parsParam = GameData.Traits[trait].param_cell[i];
                    if (parsParam.EndsWith(shiftPrefix) && parsParam.Contains(param) && float.TryParse(GameData.Traits[trait].effects_cell[i], NumberStyles.Any, GameData.FloatParseInfo, out float effect))
                    {
                        if (Mathf.Approximately(value, 0f))
                        {
                            value = effect;
                        }
                        else
                        {
                            value *= effect;
                        }
                    }
                }
            }

            return value;
        }
    }
}
