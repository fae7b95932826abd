/*
 * Declares the game's data tables as static fields of GameData, each filled once by Load with a
 * sheet name when the type is first initialized, and the row classes that give those tables typed
 * columns. A table either has its own sheet class, which adds fields named after particular rows,
 * or is a bare DataSheetBase over a row class. Row classes declare one field per column, and the
 * suffix gives the type: _int is int, _float is float, _cell is string[], and anything else is a
 * string. LangSheet instead turns keys into text for CurrentLanguage and groups numbered variants
 * of a key.
 */
using System.Collections.Generic;

namespace Base
{
    public partial class GameData
    {
        /// <summary>
        /// Lang is the only table typed as LangSheet, which derives from DataSheet rather than
        /// DataSheetBase, so its rows are read as plain DataRow cells through the lookups below and
        /// not through typed row fields.
        /// </summary>
        public static readonly LangSheet Lang = Load<LangSheet>("TEC_Lang");
        public static readonly DataSheet_Units Units = Load<DataSheet_Units>("TEC_Units");
        public static readonly DataSheet_Injuries Injuries = Load<DataSheet_Injuries>("TEC_Injuries");
        public static readonly DataSheet_Upgrades Upgrades = Load<DataSheet_Upgrades>("TEC_Upgrades");
        public static readonly DataSheet_Items Items = Load<DataSheet_Items>("TEC_Game_Resources");
        public static readonly DataSheet_Buildings Buildings = Load<DataSheet_Buildings>("TEC_Buildings");
        /// <summary>
        /// Traits, Feedback, Emergencies and the other tables declared as a bare DataSheetBase have
        /// no sheet class of their own, so they offer no fields naming particular rows.
        /// </summary>
        public static readonly DataSheetBase<DataRow_Traits> Traits = Load<DataSheetBase<DataRow_Traits>>("TEC_Units_Traits");
        public static readonly DataSheet_Shifts Shifts = Load<DataSheet_Shifts>("TEC_Shifts");
        public static readonly DataSheet_Etc Etc = Load<DataSheet_Etc>("TEC_Etc");
        public static readonly DataSheet_Food Food = Load<DataSheet_Food>("TEC_Food");
        public static readonly DataSheetBase<DataRow_Feedback> Feedback = Load<DataSheetBase<DataRow_Feedback>>("TEC_Feedback");
        public static readonly DataSheet_Weapons Weapons = Load<DataSheet_Weapons>("TEC_Weapons");
        public static readonly DataSheetBase<DataRow_Emergencies> Emergencies = Load<DataSheetBase<DataRow_Emergencies>>("TEC_Emergencies");
        public static readonly DataSheet_Morale Morale = Load<DataSheet_Morale>("TEC_Morale");
        public static readonly DataSheetBase<DataRow_SocialReactions> SocialReactions = Load<DataSheetBase<DataRow_SocialReactions>>("TEC_SocialReactions");
        public static readonly DataSheetBase<DataRow_WorkerPreferences> WorkerPreferences = Load<DataSheetBase<DataRow_WorkerPreferences>>("TEC_WorkerPreferences");
        public static readonly DataSheetBase<DataRow_Units_Specializations_Doctor> Units_Specializations_Doctor = Load<DataSheetBase<DataRow_Units_Specializations_Doctor>>("TEC_Units_Specializations_Doctor");
        /// <summary>
        /// WeatherPatterns uses plain DataRow as its row type, so no typed columns are declared for
        /// it in this file.
        /// </summary>
        public static readonly DataSheetBase<DataRow> WeatherPatterns = Load<DataSheetBase<DataRow>>("TEC_WeatherPatterns");
        public static readonly DataSheetBase<DataRow_AdInformation> AdInformation = Load<DataSheetBase<DataRow_AdInformation>>("TEC_AdInformation");

        public class LangSheet : DataSheet
        {
            /// <summary>
            /// Reads the cell in the column named by CurrentLanguage; if that cell is null or empty
            /// it falls back to the column named by Headers[1], the second header. The
            /// two-character sequence backslash-n is then turned into a real line break, so a cell
            /// holding First\nSecond comes back as two lines.
            /// </summary>
            private string Text(DataRow row)
            {
                string text = row.GetString(CurrentLanguage);
                if (string.IsNullOrEmpty(text))
                {
                    text = row.GetString(Headers[1]);
                }
                return text.Replace("\\n", "\n");
            }

            /// <summary>
            /// Unlike TryGetValue, this never gives null: a key with no row comes back unchanged,
            /// so Lang["menu_start"] gives "menu_start" when there is no such row, and the missing
            /// translation shows up as its key.
            /// </summary>
            public new string this[string key] => TryGetValue(key, out string text) ? text : key;

            /// <summary>
            /// Returns false only when TryGetRow finds no row for key, leaving text null; otherwise
            /// text is what Text builds from the found row.
            /// </summary>
            public bool TryGetValue(string key, out string text)
            {
                text = TryGetRow(key, out DataRow row) ? Text(row) : null;
                return text != null;
            }

            // The texts of key and of its numbered variants key_1, key_2...; each text's lines are split on '|'.
            public IEnumerable<List<string>> GetAll(string key)
            {
                // GetAll is an iterator, so no lookup runs until the caller enumerates, and each
                // one runs only when it is reached. The base key is optional: when it has no row,
                // enumeration still goes on to key_1.
                if (TryGetValue(key, out string text))
                {
                    // Split keeps empty parts, so "a||b" gives three entries with an empty one in
                    // the middle, and a text without '|' gives a one-entry list.
                    yield return new List<string>(text.Split('|'));
                }
                // Numbering starts at 1 and stops at the first missing index: with rows intro,
                // intro_1, intro_2 and intro_4, enumeration yields intro, intro_1 and intro_2 and
                // never reaches intro_4. The same text variable takes each lookup's out value.
                for (int i = 1; TryGetValue(key + "_" + i, out text); i++)
                {
                    yield return new List<string>(text.Split('|'));
                }
            }
        }

        public class DataSheet_Units : DataSheetBase<DataRow_Units>
        {
            public DataRow_Units commander_t1, doctor_spec_chemical_t1, doctor_spec_physical_t1, doctor_spec_psychological_t1, doctor_t1, engineer_t1, medic_t1, nurse_t1, scout_member_t1, scout_t1, soldier_t1;
        }

        public class DataRow_Units : DataRow
        {
            public string id_no_tier, base_id, default_building, icon, main_weapon, prefab_name;
            /// <summary>
            /// move_animation_type appears twice, as this float and as move_animation_type_int
            /// below; they are separate fields, so setting one does not change the other.
            /// </summary>
            public float move_animation_type_float, starve_death_mod_float, unit_weight_float, velocity_float;
            public int move_animation_type_int;
            /// <summary>
            /// prefab_name is also declared above as a single string, apart from this string[]
            /// prefab_name_cell; the two are separate fields.
            /// </summary>
            public string[] parameter_values_cell, parameters_cell, prefab_name_cell, preset_cell, preset_probability_cell, shop_cell;

            /// <summary>
            /// Attributes is a holder for string constants, not a column: a const is not an
            /// instance field of the row, and velocity_load's value is the same text as its name.
            /// </summary>
            public static class Attributes
            {
                public const string velocity_load = "velocity_load";
            }
        }

        public class DataSheet_Injuries : DataSheetBase<DataRow_Injuries>
        {
            public DataRow_Injuries chemical_3;
        }

        public class DataRow_Injuries : DataRow
        {
            public string type, tier, comp_structure;
            public int tier_int, hp_depletion_int, op_cost_int, op_energy_cost_int;
            /// <summary>
            /// The op_chance_ fields come in comp, fail and simp forms, the same three that
            /// DataRow_Units_Specializations_Doctor gives modifiers for further down.
            /// </summary>
            public float morale_op_float, morale_mercy_float, morale_other_float, morale_heal_float, op_chance_comp_float, op_chance_fail_float, op_chance_simp_float, op_time_float, reapear_time_max_float, reapear_time_min_float, rehab_time_float;
            public string[] verses_old_cell, verses_young_cell;
        }

        public class DataSheet_Upgrades : DataSheetBase<DataRow_Upgrades>
        {
            public DataRow_Upgrades BWH_U3, FKT_U3, GWH_U3, RWH_U3;
        }

        public class DataRow_Upgrades : DataRow
        {
            public string related_buildings, param, param_1, value;
            public int value_1_int, value_int;
            public float build_time_float;
            /// <summary>
            /// value and param exist both as a single string and as a _cell array, and value also
            /// has two int forms, value_int and value_1_int; each is a field of its own.
            /// </summary>
            public string[] build_cost_cell, param_cell, prerequisites_cell, related_buildings_cell, value_cell, tree_position_cell;
        }

        public class DataSheet_Items : DataSheetBase<DataRow_Items>
        {
            public DataRow_Items alcohol, chemical_medicine, food, freight, military_drafts, physical_medicine, psychological_medicine;
        }

        public class DataRow_Items : DataRow
        {
            public string passive_income_param, related_building, shop_icon, slot_name, unlock_upgrade;
            public int passive_income_int;
            public float production_time_float;
            public string[] production_cost_cell, shop_cell, warehouse_capacity_cell;
        }

        public class DataSheet_Buildings : DataSheetBase<DataRow_Buildings>
        {
            public DataRow_Buildings admission_tent_t1, cemetery_t1, field_kitchen_t1, hospital_chemical_ward_t1, hospital_psychological_ward_t1, hospital_surgical_ward_t1, rehab_tent_t1, scout_tent_t1, staff_lodging_t1, warehouse_t1;
        }

        public class DataRow_Buildings : DataRow
        {
            public string building_name_lockit, icon, id_no_tier, override_icon_pool;
            /// <summary>
            /// Build time is declared both as build_time_int here and as build_time_float below,
            /// while DataRow_Upgrades has only the float form.
            /// </summary>
            public int build_time_int, warning_icon_int;
            public float build_time_float;
            public string[] build_cost_cell, param_cell, slot_count_cell, slot_type_cell, unit_id_cell, value_cell;
        }

        public class DataRow_Traits : DataRow
        {
            public string type, job;
            public int ignore_limit_int;
            public float dispose_time_max_float, dispose_time_min_float, spawn_chance_float;
            public string[] effects_cell, incompatible_traits_cell, job_cell, param_cell, related_building_cell;
        }

        public class DataSheet_Shifts : DataSheetBase<DataRow_Shifts>
        {
            public DataRow_Shifts actor_close_to_collapse, actor_collapse, actor_exhausted, actor_extremely_exhausted, job_assiting_op, job_construct, job_graveyard, job_produce_alcohol, job_produce_blue_med, job_produce_food, job_produce_green_med, job_produce_red_med, job_rehabilitating, job_tending, job_transport_base, job_transport_mod_ambulance_ccs, job_transport_mod_asd_ccs, job_transport_mod_ccs_cemetery, job_transport_mod_ccs_hospital, job_transport_mod_hospital_cemetery, job_transport_mod_hospital_rehab, job_transport_mod_trainstation_ccs, job_transport_mod_trenches_asd, job_waiting, opposing_traits_mod;
        }

        public class DataRow_Shifts : DataRow
        {
            public float energy_threshold_float, enegy_loss_float, exp_gain_float, exp_gain_interval_float;
        }

        public class DataSheet_Food : DataSheetBase<DataRow_Food>
        {
            public DataRow_Food half_rations, normal_rations, nutritious_rations;
        }

        public class DataRow_Food : DataRow
        {
            public float alcohol_consumption_mod_float, food_consumption_mod_float, food_morale_hit_float;
        }

        public class DataRow_Feedback : DataRow
        {
            public string key_character;
            public string[] condition_cell, range_cell, requirements_cell;
        }

        public class DataSheet_Weapons : DataSheetBase<DataRow_Weapons>
        {
            public DataRow_Weapons machine_gun;
        }

        public class DataRow_Weapons : DataRow
        {
            public string sound_entente, sound_germans, sound_miss_entente, sound_miss_germans;
            public int mag_size_int, range_int, shot_cost_int;
            /// <summary>
            /// range and mag_size each exist both as an int field above and as a float field here;
            /// they are independent.
            /// </summary>
            public float attack_delay_float, damage_delay_float, range_float, reloading_delay_float, crate_size_float, mag_size_float;
            public string[] wound_distribution_cell;
        }

        public class DataRow_Emergencies : DataRow
        {
            public string type, event_desc;
            public string[] prereq_cell;
        }

        public class DataSheet_Morale : DataSheetBase<DataRow_Morale>
        {
            public DataRow_Morale civilians_food, doctor_comp, doctor_op_time, doctor_simp, energy_depletion, engineers_building, engineers_producing, medic, nurse, rehab;
        }

        public class DataRow_Morale : DataRow
        {
            /// <summary>
            /// Five int fields, one for each named level from depressingly_low up to
            /// exceptionally_high.
            /// </summary>
            public int depressingly_low_int, low_int, average_int, high_int, exceptionally_high_int;

            /// <summary>
            /// Like Attributes in DataRow_Units, InfoField only holds string constants and is not a
            /// column; move_speed's value is its own name.
            /// </summary>
            public static class InfoField
            {
                public const string move_speed = "move_speed";
            }
        }

        public class DataRow_SocialReactions : DataRow
        {
            /// <summary>
            /// effect_anim_bool is a string despite its name, and effect_anim_bool_value is a
            /// string as well.
            /// </summary>
            public string effect_text, effect_sound, effect_anim_bool, effect_anim_bool_value, effect_anim_trigger;
            public float chance_float;
            /// <summary>
            /// The min, max and exact prerequisite values are string[] like every _cell field, so
            /// any number in them is still text to whoever reads them.
            /// </summary>
            public string[] target_job_cell, target_building_cell, prerequisite_type_cell, prerequisite_resource_cell, prerequisite_building_cell, prerequisite_value_min_cell, prerequisite_value_max_cell, prerequisite_value_exact_cell;
        }

        public class DataRow_WorkerPreferences : DataRow
        {
            public string lockit;
            public string[] context_cell, jobs_cell;
        }

        public class DataRow_Units_Specializations_Doctor : DataRow
        {
            /// <summary>
            /// Each op_ measure has a _choosen and an _other modifier, except rehab_time, which has
            /// only the _choosen one; op_chance_comp_other_float lacks the _mod_ part that its
            /// siblings carry.
            /// </summary>
            public float op_chance_comp_mod_choosen_float, op_chance_comp_other_float, op_chance_fail_mod_choosen_float, op_chance_fail_mod_other_float, op_chance_simp_mod_choosen_float, op_chance_simp_mod_other_float, op_time_mod_choosen_float, op_time_mod_other_float, rehab_time_mod_choosen_float;
        }

        public class DataRow_AdInformation : DataRow
        {
            public string randomize_type;
            public int possible_keys_int;
            public string[] lockit_cell;
        }
    }
}
