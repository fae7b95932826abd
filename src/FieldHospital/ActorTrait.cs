/*
 * Describes one trait from the trait table in Base.GameData, keyed by its ID. It holds the trait's
 * type, the jobs it applies to, the traits it excludes, its spawn chance, its icon and a list of
 * numeric effects. The constructor reads effect names and values in pairs and turns a "_solo" or
 * "_coworker" tag in a name into a purpose, stripping the tag, so lookups use the bare name plus a
 * purpose. GetEffectValueForType picks among those purposes by worker count. Localised text,
 * related buildings, dispose time and the limit flag are read from the table on every access.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using System;
using System.Linq;

namespace FieldHospital
{
    public class ActorTrait
    {
        public enum TraitType { Positive, Neutral, Negative };

        public enum EffectPurpose { Neutral, Solo, Coworker };

        /// <summary>
        /// One parsed effect: the name with any purpose tag removed, the purpose that tag gave, and
        /// the numeric value.
        /// </summary>
        public struct Effect
        {
            public EffectPurpose purpose;
            public string id;
            public float value;
        }

        public string ID { get; private set; }

        public string Description { get; private set; }

        public string NameLocalised
        {
            get
            {
                return Base.GameData.Lang[ID];
            }
        }

        public string DescriptionLocalised
        {
            get
            {
                return Base.GameData.Lang[Description];
            }
        }

        public string[] RelatedBuilding
        {
            get
            {
                return Base.GameData.Traits[ID].related_building_cell;
            }
        }

        public TraitType Type { get; private set; }

        public List<string> Jobs { get; private set; }

        public List<string> IncompatibleTraits { get; private set; }

        public List<Effect> Effects { get; private set; }

        public float SpawnChance { get; private set; }

        /// <summary>
        /// If only one bound is positive, that bound is used. Both positive, such as 10 and 20,
        /// gives a random value in that range truncated to int, so each read may differ. Both 0
        /// gives 0.
        /// </summary>
        public int DisposeTime
        {
            get
            {
                float min = Base.GameData.Traits[ID].dispose_time_min_float;
                float max = Base.GameData.Traits[ID].dispose_time_max_float;
                if (min <= 0 && max > 0) { return (int)max; }
                if (min > 0 && max <= 0) { return (int)min; }
                return (int)UnityEngine.Random.Range(min, max);
            }
        }

        public bool IgnoresLimit
        {
            get
            {
                // A trait with this flag is not counted against the trait_max_count cap in
                // ActorTraitManager.CheckCompatibility and is skipped by GetRandomTraits.
                return Base.GameData.Traits[ID].ignore_limit_int != 0;
            }
        }

        public Sprite Icon { get; private set; }

        public bool IsTriggerEffective
        {
            get
            {
                // True when any effect name contains "start_".
                return FindShiftTriggers();
            }
        }

        public bool IsTemporary
        {
            get
            {
                // DisposeTime is evaluated afresh here; a positive result makes the trait
                // temporary.
                return DisposeTime > 0;
            }
        }

        public ActorTrait(string id)
        {
            ID = id;

            // The description is a language key formed from the ID and is localised through Lang
            // on access.
            Description = ID + "_desc";

            TraitType t;
            // If the table's type string does not parse, t keeps its default, Positive, the first
            // enum member.
            Enum.TryParse(Base.GameData.Traits[id].type, true, out t);
            Type = t;

            // An empty job field gives an empty list, which IsJobCompatible treats as fitting
            // every job.
            Jobs  = string.IsNullOrEmpty(Base.GameData.Traits[id].job) ? new List<string>() : new List<string>(Base.GameData.Traits[id].job_cell);

            IncompatibleTraits = new List<string>(Base.GameData.Traits[id].incompatible_traits_cell);

            Effects = new List<Effect>();
            string[] ps = Base.GameData.Traits[id].param_cell;
            string[] es = Base.GameData.Traits[id].effects_cell;
            // Names and values are paired by index up to the shorter array, and a pair whose value
            // does not parse as a float is dropped. "speed_solo" with "1.5" becomes purpose Solo,
            // id "speed" and value 1.5.
            for (int i = 0; i < ps.Length && i < es.Length; i++)
            {
                float value;
                bool parsable = float.TryParse(es[i], System.Globalization.NumberStyles.Any, Base.GameData.FloatParseInfo, out value);
                if (parsable)
                {
                    EffectPurpose purpose = GetEffectPurpose(ps[i]);
                    ps[i] = ChangeEffectName(ps[i], purpose);
                    Effect effect = new Effect
                    {
                        purpose = purpose,
                        id = ps[i],
                        value = value,
                    };
                    Effects.Add(effect);
                }
            }

            SpawnChance = Base.GameData.Traits[id].spawn_chance_float;

            Icon = ScriptableSingleton<IconContainer>.Instance.FindTraitIcon(id);
        }

        public bool IsJobCompatible(string job)
        {
            // A trait with no listed jobs fits any job. Otherwise one listed job that
            // ActorMovable.IsJobCompatible accepts is enough.
            if (Jobs.Count == 0) { return true; }
            for (int i = 0; i < Jobs.Count; i++)
            {
                if (ActorMovable.IsJobCompatible(job, Jobs[i])) { return true; }
            }
            return false;
        }

        private EffectPurpose GetEffectPurpose(string effectId)
        {
            // "_solo" is tested first, so a name containing both tags counts as Solo.
            if (effectId.Contains("_solo")) { return EffectPurpose.Solo; }
            if (effectId.Contains("_coworker")) { return EffectPurpose.Coworker; }
            return EffectPurpose.Neutral;
        }

        private string ChangeEffectName(string effectId, EffectPurpose purpose)
        {
            switch (purpose)
            {
                case EffectPurpose.Solo:    return effectId.Replace("_solo", "");
                case EffectPurpose.Coworker:    return effectId.Replace("_coworker", "");
                default:    return effectId;
            }
        }

        /// <summary>
        /// Returns the first effect matching both name and purpose. A missing effect also gives 0,
        /// so ContainEffect is the way to tell it apart from a stored zero.
        /// </summary>
        public float GetEffectValue(string effectId, EffectPurpose purpose = EffectPurpose.Neutral)
        {
            foreach (Effect effect in Effects)
            {
                if (effect.id == effectId && effect.purpose == purpose)
                {
                    return effect.value;
                }
            }
            return 0;
        }

        public bool ContainEffect(string effectId, EffectPurpose purpose = EffectPurpose.Neutral)
        {
            foreach (Effect effect in Effects)
            {
                if (effect.id == effectId && effect.purpose == purpose)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends matches of every purpose without clearing the list first, so the caller must
        /// supply a non-null list.
        /// </summary>
        public void FetchEffects(string effectId, ref List<Effect> fetchedEffects)
        {
            foreach (Effect effect in Effects)
            {
                if (effect.id == effectId)
                {
                    fetchedEffects.Add(effect);
                }
            }
        }

        /// <summary>
        /// break only leaves the switch, so the search continues past a purpose that doesn't fit.
        /// With speed_solo 2 and speed_coworker 3, one worker gives 2, three workers give 3 and
        /// zero workers give 0. A Neutral entry wins as soon as it is reached.
        /// </summary>
        public float GetEffectValueForType(string effectId, int workersCount)
        {
            foreach (Effect effect in Effects)
            {
                if (effect.id == effectId)
                {
                    switch (effect.purpose)
                    {
                        case EffectPurpose.Neutral:
                            return effect.value;

                        case EffectPurpose.Solo:
                            if (workersCount == 1) 
                            {
                                return effect.value; 
                            }
                            break;

                        case EffectPurpose.Coworker:
                            if (workersCount > 1)
                            {
                                return effect.value;
                            }
                            break;
                    }
                }
            }
            return 0;
        }

        private bool FindShiftTriggers()
        {
            foreach (ActorTrait.Effect effect in Effects)
            { 
                if (effect.id.Contains("start_")) 
                {
                    return true;
                }
            }
            return false;
        }
    }
}
