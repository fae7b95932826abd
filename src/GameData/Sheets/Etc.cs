/*
 * Describes the typed shape of the Etc data sheet: a sheet class with one public field per row,
 * and a small row class per row holding that row's tuning values. Each field's name matches its
 * row class suffix; for example, the field admission_modifiers has type
 * DataRow_Etc_admission_modifiers. Value names end in _int or _float to match their declared C#
 * types, and only the two spline fields are plain strings. The classes hold data only, with no
 * initializers, checks or logic, so unset values keep C# defaults: 0 for numbers and null for
 * strings.
 */
namespace Base
{
    public partial class GameData
    {
        /// <summary>
        /// Derives from DataSheetBase&lt;DataRow&gt; but also exposes each row as a typed field.
        /// The thirty fields are in alphabetical order, the same order as the row classes below.
        /// </summary>
        public class DataSheet_Etc : DataSheetBase<DataRow>
        {
            public DataRow_Etc_admission_modifiers admission_modifiers;
            public DataRow_Etc_casualty_clearing_station casualty_clearing_station;
            public DataRow_Etc_combat_power combat_power;
            public DataRow_Etc_combat_rules combat_rules;
            public DataRow_Etc_dog_scout_mod dog_scout_mod;
            public DataRow_Etc_draft_quests draft_quests;
            public DataRow_Etc_feedback_event feedback_event;
            public DataRow_Etc_feeding_times feeding_times;
            public DataRow_Etc_fun_fact fun_fact;
            public DataRow_Etc_hunger_data hunger_data;
            public DataRow_Etc_loading_screen loading_screen;
            public DataRow_Etc_nurse_hospital_mod nurse_hospital_mod;
            public DataRow_Etc_nurse_rehab_mod nurse_rehab_mod;
            public DataRow_Etc_operation_event operation_event;
            public DataRow_Etc_preferences preferences;
            public DataRow_Etc_reappear_chance reappear_chance;
            public DataRow_Etc_resource_icon resource_icon;
            public DataRow_Etc_rest_data rest_data;
            public DataRow_Etc_resting_rules resting_rules;
            public DataRow_Etc_scouting scouting;
            public DataRow_Etc_sending_soldiers sending_soldiers;
            public DataRow_Etc_social_reactions social_reactions;
            public DataRow_Etc_starvation_data starvation_data;
            public DataRow_Etc_timeline_music_data timeline_music_data;
            public DataRow_Etc_tooltip_data tooltip_data;
            public DataRow_Etc_trauma_consequence_chance trauma_consequence_chance;
            public DataRow_Etc_trauma_reappear_chance trauma_reappear_chance;
            public DataRow_Etc_upgrade_rules upgrade_rules;
            public DataRow_Etc_wound_identify wound_identify;
            public DataRow_Etc_wound_tier_exp_mod wound_tier_exp_mod;
        }

        public class DataRow_Etc_admission_modifiers : DataRow
        {
            public float nurse_float, overflow_penalty_float;
        }

        public class DataRow_Etc_casualty_clearing_station : DataRow
        {
            /// <summary>
            /// These are the only string fields in the sheet; a row left unset holds null here, not
            /// an empty string.
            /// </summary>
            public string spline_in, spline_out;
            public float ambulance_spacing_float;
        }

        public class DataRow_Etc_combat_power : DataRow
        {
            /// <summary>
            /// spawn_min_int and spawn_max_int form a pair, but nothing in this class keeps the
            /// minimum at or below the maximum.
            /// </summary>
            public int spawn_max_int, spawn_min_int, upgrade_chance_int, upgrade_max_int;
        }

        public class DataRow_Etc_combat_rules : DataRow
        {
            public float defender_sight_bonus_float;
        }

        public class DataRow_Etc_dog_scout_mod : DataRow
        {
            public float quest_lenght_float;
        }

        public class DataRow_Etc_draft_quests : DataRow
        {
            /// <summary>
            /// Eight ints share this one declaration. Easy has only a reward and a threshold, while
            /// medium and hard also carry a cd value.
            /// </summary>
            public int easy_reward_int, easy_threshold_int, hard_cd_int, hard_reward_int, hard_treshold_int, medium_cd_int, medium_reward_int, medium_threshold_int;
        }

        public class DataRow_Etc_feedback_event : DataRow
        {
            public float internal_cooldown_float, spawn_chance_float, spawn_chance_priority_float;
        }

        public class DataRow_Etc_feeding_times : DataRow
        {
            public int feeding_time_morning_int;
        }

        public class DataRow_Etc_fun_fact : DataRow
        {
            public int count_int;
        }

        public class DataRow_Etc_hunger_data : DataRow
        {
            /// <summary>
            /// Shares its four field names with the starvation row; the two classes are separate,
            /// so a change to one does not change the other.
            /// </summary>
            public float engineer_prod_speed_float, medic_move_speed_float, morale_impact_float, nurse_at_hp_slow_float;
        }

        public class DataRow_Etc_loading_screen : DataRow
        {
            public float text_time_float;
        }

        public class DataRow_Etc_nurse_hospital_mod : DataRow
        {
            public float op_chance_comp_float, op_chance_fail_float, op_chance_simp_float, op_time_float;
        }

        public class DataRow_Etc_nurse_rehab_mod : DataRow
        {
            public float rehab_time_float;
        }

        public class DataRow_Etc_operation_event : DataRow
        {
            public int decision_time_int;
        }

        public class DataRow_Etc_preferences : DataRow
        {
            /// <summary>
            /// Holds two pairs, each value paired with its own required time: a change chance, and
            /// a morale reward.
            /// </summary>
            public int change_chance_int, change_time_required_int, morale_reward_int, morale_reward_time_required_int;
        }

        public class DataRow_Etc_reappear_chance : DataRow
        {
            /// <summary>
            /// Holds a lower tier and a same tier value, whereas the trauma reappear row holds a
            /// higher tier and a same tier value.
            /// </summary>
            public float lower_tier_float, same_tier_float;
        }

        public class DataRow_Etc_resource_icon : DataRow
        {
            public float high_amount_float, low_amount_float, max_scale_animation_float, scale_animation_speed_float;
        }

        public class DataRow_Etc_rest_data : DataRow
        {
            public float close_to_collapse_threshold_float;
        }

        public class DataRow_Etc_resting_rules : DataRow
        {
            public float time_float;
        }

        public class DataRow_Etc_scouting : DataRow
        {
            /// <summary>
            /// Holds base and max counts for both dogs and scouts; as with the other pairs, no
            /// check keeps base at or below max.
            /// </summary>
            public int base_dog_count_int, base_scout_count_int, max_dog_count_int, max_scout_count_int;
            public float time_for_1_unit_float;
        }

        public class DataRow_Etc_sending_soldiers : DataRow
        {
            public int drafts_per_cp_int, morale_per_cp_int;
        }

        public class DataRow_Etc_social_reactions : DataRow
        {
            public int reactions_max_int;
            /// <summary>
            /// reaction_interval_min_float and reaction_interval_max_float form a range whose
            /// ordering rests on the data alone.
            /// </summary>
            public float reaction_interval_max_float, reaction_interval_min_float, reaction_min_distance_float, reaction_time_float;
        }

        public class DataRow_Etc_starvation_data : DataRow
        {
            /// <summary>
            /// Holds the four hunger field names plus death_morale_impact_float.
            /// </summary>
            public float death_morale_impact_float, engineer_prod_speed_float, medic_move_speed_float, morale_impact_float, nurse_at_hp_slow_float;
        }

        public class DataRow_Etc_timeline_music_data : DataRow
        {
            public int battle_marker_time_int;
        }

        public class DataRow_Etc_tooltip_data : DataRow
        {
            public float long_hover_time_float;
        }

        public class DataRow_Etc_trauma_consequence_chance : DataRow
        {
            public float breakdown_float, suicide_float;
        }

        public class DataRow_Etc_trauma_reappear_chance : DataRow
        {
            public float higher_tier_float, same_tier_float;
        }

        public class DataRow_Etc_upgrade_rules : DataRow
        {
            public float bonus_speed_add_worker_float;
        }

        public class DataRow_Etc_wound_identify : DataRow
        {
            public int time_int;
        }

        public class DataRow_Etc_wound_tier_exp_mod : DataRow
        {
            /// <summary>
            /// Holds one value per tier, from tier 1 to tier 3; there is no field for any other
            /// tier.
            /// </summary>
            public float tier_1_float, tier_2_float, tier_3_float;
        }
    }
}
