/*
 * Runs the field kitchen panel of the HUD. It lets the player pick a ration type and shows who
 * must be fed, who is hungry or starving, how much each ration consumes, the estimated meal morale
 * change and the time until the next feeding. Activation restores the chosen ration from FSM
 * temporary data, applies it and subscribes the refresh to actor state changes. Deactivation
 * removes that subscription. Each refresh recounts the owner's living non-soldier personnel,
 * writes the numbers into reused StringBuilders, then reads the kitchen's current AI loop for
 * consumption and morale. The countdown also refreshes about once a second from Update, and a
 * second layout rebuild is queued for the following frame.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Base;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Playables;
using TMPro;

using EPOOutline;
using Object = UnityEngine.Object;
using Base.Events;

namespace FieldHospital
{
    /// <summary>
    /// A refresh dereferences every serialized reference below without null checks, so each one
    /// must be assigned in the inspector.
    /// </summary>
    public class HUDKitchenSubview : HUDView
    {
        /// <summary>
        /// Each "Selected" object marks the chosen ration. The disabled overlay is shown exactly
        /// when the nutritious button is disabled.
        /// </summary>
        [SerializeField] private Button halfRationsButton = null;
        [SerializeField] private Button normalRationsButton = null;
        [SerializeField] private Button nutritiousRationsButton = null;
        [SerializeField] private GameObject halfRationsSelected = null;
        [SerializeField] private GameObject normalRationsSelected = null;
        [SerializeField] private GameObject nutritiousRationsSelected = null;
        [SerializeField] private GameObject nutritiousRationsDisabled = null;
        /// <summary>
        /// Per-ration consumption figures come from the kitchen loop. The alcohol label reads the
        /// nutritious rations entry.
        /// </summary>
        [SerializeField] private TMP_Text foodConsumptionHalfRationsCount = null;
        [SerializeField] private TMP_Text foodConsumptionNormalRationsCount = null;
        [SerializeField] private TMP_Text foodConsumptionNutritiousRationsCount = null;
        [SerializeField] private TMP_Text alcoholConsumptionNutritiousRationsCount = null;

        /// <summary>
        /// The to-feed, hungry and starving tables each have an overall cell plus one cell per
        /// group. The overall cell is not the sum of the group cells, because one actor can fall in
        /// the civilian column and a job column at once, or in neither.
        /// </summary>
        [SerializeField] private TMP_Text toFeedOverallCounter = null;
        [SerializeField] private TMP_Text toFeedCiviliansCounter = null;
        [SerializeField] private TMP_Text toFeedMedicsCounter = null;
        [SerializeField] private TMP_Text toFeedNursesCounter = null;
        [SerializeField] private TMP_Text toFeedDoctorsCounter = null;
        [SerializeField] private TMP_Text toFeedEngineersCounter = null;
        [SerializeField] private TMP_Text toFeedScoutsCounter = null;

        [SerializeField] private TMP_Text hungryOverallCounter = null;
        [SerializeField] private TMP_Text hungryCiviliansCounter = null;
        [SerializeField] private TMP_Text hungryMedicsCounter = null;
        [SerializeField] private TMP_Text hungryNursesCounter = null;
        [SerializeField] private TMP_Text hungryDoctorsCounter = null;
        [SerializeField] private TMP_Text hungryEngineersCounter = null;
        [SerializeField] private TMP_Text hungryScoutsCounter = null;

        [SerializeField] private TMP_Text starvingOverallCounter = null;
        [SerializeField] private TMP_Text starvingCiviliansCounter = null;
        [SerializeField] private TMP_Text starvingMedicsCounter = null;
        [SerializeField] private TMP_Text starvingNursesCounter = null;
        [SerializeField] private TMP_Text starvingDoctorsCounter = null;
        [SerializeField] private TMP_Text starvingEngineersCounter = null;
        [SerializeField] private TMP_Text starvingScoutsCounter = null;

        /// <summary>
        /// Effect colours follow the Low, High or Sated state. Morale colours follow the sign of
        /// the estimated morale change.
        /// </summary>
        [SerializeField] private Color effectLowColor = Color.yellow;
        [SerializeField] private Color effectHighColor = Color.red;
        [SerializeField] private Color effectNeutralColor = Color.blue;
        [SerializeField] private Color moralePositiveColor = Color.green;
        [SerializeField] private Color moraleNegativeColor = Color.red;
        [SerializeField] private Color moraleNeutralColor = Color.white;

        /// <summary>
        /// Each effect line shows a group-specific localized text for Low and High, and the shared
        /// "sated" text otherwise.
        /// </summary>
        [SerializeField] private TextFormattable effectOverall = null;
        [SerializeField] private TextFormattable effectCivilians = null;
        [SerializeField] private TextFormattable effectMedics = null;
        [SerializeField] private TextFormattable effectNurses = null;
        [SerializeField] private TextFormattable effectDoctors = null;
        [SerializeField] private TextFormattable effectEngineers = null;
        [SerializeField] private TextFormattable effectScouts = null;

        /// <summary>
        /// These layout roots are force-rebuilt after their text changes so the surrounding layout
        /// matches the new text widths.
        /// </summary>
        [SerializeField] private RectTransform nutriousRationsRect = null;
        [SerializeField] private RectTransform nextFeedingTimeRect = null;
        [SerializeField] private TMP_Text nextFeedingTimeText = null;
        [SerializeField] private TMP_Text moraleImpactNum = null;


        /// <summary>
        /// These hold the positions of the %i and %d placeholders in the localized morale template
        /// and are recomputed on each refresh.
        /// </summary>
        int integerIndex;
        int decimalIndex;
        ActorBuilding building = null;
        /// <summary>
        /// Consumption labels share this buffer. Only characters 0 to 2 are overwritten, so the
        /// trailing "/D" from the initial value stays on every consumption label.
        /// </summary>
        readonly StringBuilder consumptionBuilder = new StringBuilder("000/D");
        /// <summary>
        /// This four-character scratch buffer is reused for every headcount. Each value is written
        /// into positions 0 to 3 and passed to SetText before the next value overwrites it.
        /// </summary>
        readonly StringBuilder builder = new StringBuilder("0000");
        /// <summary>
        /// It is cleared and refilled from the template on each refresh, so its length follows the
        /// localized string.
        /// </summary>
        readonly StringBuilder moraleBuilder = new StringBuilder();
        /// <summary>
        /// The list is reused between refreshes. It is filled by reference from the owner's actors
        /// and then filtered in place.
        /// </summary>
        List<ActorHuman> personnel = new List<ActorHuman>();
        /// <summary>
        /// The kitchen is looked up on first use from player agent 0 and cached. While the lookup
        /// returns null, it repeats on every access.
        /// </summary>
        ActorBuilding Building
        {
            get
            {
                if (building != null)
                {
                    return building;
                }
                PlayerHuman human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                building = human.Actors.FindBuilding("field_kitchen", "");
                return building;
            }
        }
        /// <summary>
        /// The stored ration type is applied before subscribing, so the first redraw comes from
        /// SetRationType rather than from a state event. If the stored type is nutritious and the
        /// upgrade is absent, that call returns without redrawing.
        /// </summary>
        public override void Activate()
        {
            base.Activate();
            string foodRation = FSM.TempData.GetString("rationType");
            SetRationType(foodRation);
            Events.Actors.States.OnStatesChanged.Subscribe(OnRefresh);
        }
        protected override void OnActivate()
        {
        }
        /// <summary>
        /// This undoes the subscription made in Activate, so state changes stop driving OnRefresh
        /// while the panel is inactive.
        /// </summary>
        protected override void OnDeactivate()
        {
            Events.Actors.States.OnStatesChanged.Unsubscribe(OnRefresh);
        }
        /// <summary>
        /// Nutritious rations are refused unless the kitchen room has the FKT_U3 upgrade parameter.
        /// A refused call keeps the stored type, fires no event and does not redraw. An accepted
        /// type is stored before the event and the refresh, so the refresh reads the new value when
        /// it sets the selection markers.
        /// </summary>
        public void SetRationType(string type)
        {
            if (type == GameData.Food.nutritious_rations.id && !Building.GetRoom().HasParam(GameData.Upgrades.FKT_U3.value))
            {
                return;
            }
            FSM.TempData.SetString("rationType", type);
            Events.Gameplay.Resources.OnAssignedRationsChange.Invoke(type);
            Refresh();
        }
        /// <summary>
        /// Every count is rebuilt from scratch on each call. Only the reused list and builders
        /// carry over between refreshes.
        /// </summary>
        protected override void OnRefresh()
        {
            (PlayersManager.GetPlayerAgent(Building.Owner) as PlayerGameAgent).Actors.GetAllActorsWithJob("", ref personnel);
            // The loop walks backwards so RemoveAt does not shift entries that are still
            // unvisited. Dead actors and soldiers are left out of every count below.
            for (int i = personnel.Count - 1; i >= 0; i--)
            {
                if (personnel[i].HasState("cadaver") || personnel[i].IsJob("soldier"))
                    personnel.RemoveAt(i);
            }
            // The overall to-feed count is the filtered total, so it includes actors whose job
            // matches none of the group columns.
            int toFeedOverall = personnel.Count;
            int toFeedCivilians = 0;
            int toFeedMedics = 0;
            int toFeedNurses = 0;
            int toFeedDoctors = 0;
            int toFeedEngineers = 0;
            int toFeedScouts = 0;
            int hungryOverall = 0;
            int hungryCivilians = 0;
            int hungryMedics = 0;
            int hungryNurses = 0;
            int hungryDoctors = 0;
            int hungryEngineers = 0;
            int hungryScouts = 0;
            int starvingOverall = 0;
            int starvingCivilians = 0;
            int starvingMedics = 0;
            int starvingNurses = 0;
            int starvingDoctors = 0;
            int starvingEngineers = 0;
            int starvingScouts = 0;
            for (int i = personnel.Count - 1; i >= 0; i--)
            {
                // Medic and nurse exclude each other through else-if. Doctors cover the three
                // specialist ids plus the general doctor id. Civilian status is tested on its own,
                // so a civilian medic adds to both the medic and the civilian column.
                if (personnel[i].Job == GameData.Units.medic_t1.id)
                {
                    toFeedMedics++;
                }
                else if (personnel[i].Job == GameData.Units.nurse_t1.id)
                {
                    toFeedNurses++;
                }
                if (personnel[i].Job == GameData.Units.doctor_spec_chemical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_physical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_psychological_t1.id || personnel[i].Job == GameData.Units.doctor_t1.id)
                {
                    toFeedDoctors++;
                }
                if (personnel[i].Job == GameData.Units.engineer_t1.id)
                {
                    toFeedEngineers++;
                }
                if (personnel[i].Job == GameData.Units.scout_t1.id)
                {
                    toFeedScouts++;
                }
                if (personnel[i].ConsideredCivilian)
                {
                    toFeedCivilians++;
                }

                // Hunger is tested first, so an actor with both hunger and starvation counts only
                // as hungry. The starving counts include only actors without the hunger state.
                if (personnel[i].HasState("hunger"))
                {
                    hungryOverall++;
                    if (personnel[i].Job == GameData.Units.medic_t1.id)
                    {
                        hungryMedics++;
                    }
                    else if (personnel[i].Job == GameData.Units.nurse_t1.id)
                    {
                        hungryNurses++;
                    }
                    if (personnel[i].Job == GameData.Units.doctor_spec_chemical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_physical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_psychological_t1.id || personnel[i].Job == GameData.Units.doctor_t1.id)
                    {
                        hungryDoctors++;
                    }
                    if (personnel[i].Job == GameData.Units.engineer_t1.id)
                    {
                        hungryEngineers++;
                    }
                    if (personnel[i].Job == GameData.Units.scout_t1.id)
                    {
                        hungryScouts++;
                    }
                    if (personnel[i].ConsideredCivilian)
                    {
                        hungryCivilians++;
                    }
                }
                else if (personnel[i].HasState("starvation"))
                {
                    starvingOverall++;
                    if (personnel[i].Job == GameData.Units.medic_t1.id)
                    {
                        starvingMedics++;
                    }
                    else if (personnel[i].Job == GameData.Units.nurse_t1.id)
                    {
                        starvingNurses++;
                    }
                    if (personnel[i].Job == GameData.Units.doctor_spec_chemical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_physical_t1.id || personnel[i].Job == GameData.Units.doctor_spec_psychological_t1.id || personnel[i].Job == GameData.Units.doctor_t1.id)
                    {
                        starvingDoctors++;
                    }
                    if (personnel[i].Job == GameData.Units.engineer_t1.id)
                    {
                        starvingEngineers++;
                    }
                    if (personnel[i].Job == GameData.Units.scout_t1.id)
                    {
                        starvingScouts++;
                    }
                    if (personnel[i].ConsideredCivilian)
                    {
                        starvingCivilians++;
                    }
                }
            }
            // Fill and SetText alternate for each counter because all these labels share the one
            // buffer.
            TextUtility.FillIntToStringBuilder(builder, toFeedOverall, 0, builder.Length - 1);
            toFeedOverallCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedCivilians, 0, builder.Length - 1);
            toFeedCiviliansCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedMedics, 0, builder.Length - 1);
            toFeedMedicsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedNurses, 0, builder.Length - 1);
            toFeedNursesCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedDoctors, 0, builder.Length - 1);
            toFeedDoctorsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedEngineers, 0, builder.Length - 1);
            toFeedEngineersCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, toFeedScouts, 0, builder.Length - 1);
            toFeedScoutsCounter.SetText(builder);

            TextUtility.FillIntToStringBuilder(builder, hungryOverall, 0, builder.Length - 1);
            hungryOverallCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryCivilians, 0, builder.Length - 1);
            hungryCiviliansCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryMedics, 0, builder.Length - 1);
            hungryMedicsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryNurses, 0, builder.Length - 1);
            hungryNursesCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryDoctors, 0, builder.Length - 1);
            hungryDoctorsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryEngineers, 0, builder.Length - 1);
            hungryEngineersCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, hungryScouts, 0, builder.Length - 1);
            hungryScoutsCounter.SetText(builder);

            TextUtility.FillIntToStringBuilder(builder, starvingOverall, 0, builder.Length - 1);
            starvingOverallCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingCivilians, 0, builder.Length - 1);
            starvingCiviliansCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingMedics, 0, builder.Length - 1);
            starvingMedicsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingNurses, 0, builder.Length - 1);
            starvingNursesCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingDoctors, 0, builder.Length - 1);
            starvingDoctorsCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingEngineers, 0, builder.Length - 1);
            starvingEngineersCounter.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, starvingScouts, 0, builder.Length - 1);
            starvingScoutsCounter.SetText(builder);

            // Without the kitchen loop behaviour the method returns here. Consumption, morale,
            // ration selection, nutritious availability, effect texts and the countdown then keep
            // their previous values.
            AIBehaviourKitchenLoop loop = Building.CurrentBehaviour as AIBehaviourKitchenLoop;
            if (loop == null)
                return;
            // The three food figures pass their ration id with the flags true and false. The
            // alcohol figure reuses the nutritious id with the first flag false. Each value is
            // truncated to an int before it is written into the first three characters.
            int halfRationsConsumption = (int)loop.GetResourceConsumption(GameData.Food.half_rations.id, true, false);
            int normalRationsConsumption = (int)loop.GetResourceConsumption(GameData.Food.normal_rations.id, true, false);
            int nutritiousRationsConsumption = (int)loop.GetResourceConsumption(GameData.Food.nutritious_rations.id, true, false);
            int alcoholRationsConsumption = (int)loop.GetResourceConsumption(GameData.Food.nutritious_rations.id, false, false);
            TextUtility.FillIntToStringBuilder(consumptionBuilder, halfRationsConsumption, 0, 2);
            foodConsumptionHalfRationsCount.SetText(consumptionBuilder);
            TextUtility.FillIntToStringBuilder(consumptionBuilder, normalRationsConsumption, 0, 2);
            foodConsumptionNormalRationsCount.SetText(consumptionBuilder);
            TextUtility.FillIntToStringBuilder(consumptionBuilder, nutritiousRationsConsumption, 0, 2);
            foodConsumptionNutritiousRationsCount.SetText(consumptionBuilder);
            TextUtility.FillIntToStringBuilder(consumptionBuilder, alcoholRationsConsumption, 0, 2);
            alcoholConsumptionNutritiousRationsCount.SetText(consumptionBuilder);

            // Only the ones digit and the first decimal of the magnitude are shown. For -2.37,
            // morale is 2 and decimalMorale is int(23.7) = 23 % 10 = 3. For 12.5 the % 10 drops
            // the tens, giving 2 and 5. The sign is written separately.
            float moraleChange = loop.EstimateMoraleChange();
            int morale = (int)(Mathf.Abs(moraleChange) % 10);
            int decimalMorale = (int)(Mathf.Abs(moraleChange) * 10) % 10;
            string mLString = GameData.Lang["HUD_MoraleMeal"];
            moraleBuilder.Clear();
            moraleBuilder.Append(mLString);
            integerIndex = mLString.IndexOf("%i");
            decimalIndex = mLString.IndexOf("%d");
            // The template's first character is overwritten with the sign: a space for exactly
            // zero, otherwise + or -. Each digit is then written into the span from its
            // placeholder's index to index + 1.
            moraleBuilder[0] = moraleChange == 0f ? ' ' : moraleChange > 0f ? '+' : '-';
            TextUtility.FillIntToStringBuilder(moraleBuilder, morale, integerIndex, integerIndex + 1);
            TextUtility.FillIntToStringBuilder(moraleBuilder, decimalMorale, decimalIndex, decimalIndex + 1);
            moraleImpactNum.SetText(moraleBuilder);
            // The colour uses the same zero, positive and negative test as the sign character.
            moraleImpactNum.color = moraleChange == 0 ? moraleNeutralColor : (moraleChange > 0 ? moralePositiveColor : moraleNegativeColor);

            string rationType = FSM.TempData.GetString("rationType");
            halfRationsSelected.SetActive(rationType == GameData.Food.half_rations.id);
            // An unset or empty ration type counts as normal rations for the selection marker.
            normalRationsSelected.SetActive(rationType == GameData.Food.normal_rations.id || string.IsNullOrEmpty(rationType));
            nutritiousRationsSelected.SetActive(rationType == GameData.Food.nutritious_rations.id);
            // This uses the same upgrade check as SetRationType, so the button is disabled
            // whenever SetRationType would refuse nutritious rations.
            nutritiousRationsButton.enabled = Building.GetRoom().HasParam(GameData.Upgrades.FKT_U3.value);
            nutritiousRationsDisabled.SetActive(!nutritiousRationsButton.enabled);

            string matchSate = GameData.Lang["sated"];
            // For each group, any starving member gives High, else any hungry member gives Low,
            // else Sated. For example, 3 hungry doctors and 1 starving doctor give High.
            EffectState overallState = starvingOverall > 0 ? EffectState.High : (hungryOverall > 0 ? EffectState.Low : EffectState.Sated);
            EffectState civilianState = starvingCivilians > 0 ? EffectState.High : (hungryCivilians > 0 ? EffectState.Low : EffectState.Sated);
            EffectState medicState = starvingMedics > 0 ? EffectState.High : (hungryMedics > 0 ? EffectState.Low : EffectState.Sated);
            EffectState nurseState = starvingNurses > 0 ? EffectState.High : (hungryNurses > 0 ? EffectState.Low : EffectState.Sated);
            EffectState doctorState = starvingDoctors > 0 ? EffectState.High : (hungryDoctors > 0 ? EffectState.Low : EffectState.Sated);
            EffectState engineerState = starvingEngineers > 0 ? EffectState.High : (hungryEngineers > 0 ? EffectState.Low : EffectState.Sated);
            EffectState scoutState = starvingScouts > 0 ? EffectState.High : (hungryScouts > 0 ? EffectState.Low : EffectState.Sated);
            // Civilians use the Simple_ keys and scouts reuse the overall morale keys. Every group
            // falls back to the shared "sated" text.
            effectOverall.SetText(overallState == EffectState.Low ? GameData.Lang["morale_impact_low"] : overallState == EffectState.High ? GameData.Lang["morale_impact_high"] : matchSate);
            effectOverall.TMPText.color = overallState == EffectState.Low ? effectLowColor : overallState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectCivilians.SetText(civilianState == EffectState.Low ? GameData.Lang["Simple_morale_impact_low"] : civilianState == EffectState.High ? GameData.Lang["Simple_morale_impact_high"] : matchSate);
            effectCivilians.TMPText.color = civilianState == EffectState.Low ? effectLowColor : civilianState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectMedics.SetText(medicState == EffectState.Low ? GameData.Lang["medic_move_speed_low"] : medicState == EffectState.High ? GameData.Lang["medic_move_speed_high"] : matchSate);
            effectMedics.TMPText.color = medicState == EffectState.Low ? effectLowColor : medicState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectNurses.SetText(nurseState == EffectState.Low ? GameData.Lang["nurse_at_hp_slow_low"] : nurseState == EffectState.High ? GameData.Lang["nurse_at_hp_slow_high"] : matchSate);
            effectNurses.TMPText.color = nurseState == EffectState.Low ? effectLowColor : nurseState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectDoctors.SetText(doctorState == EffectState.Low ? GameData.Lang["doctor_rest_regen_low"] : doctorState == EffectState.High ? GameData.Lang["doctor_rest_regen_high"] : matchSate);
            effectDoctors.TMPText.color = doctorState == EffectState.Low ? effectLowColor : doctorState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectEngineers.SetText(engineerState == EffectState.Low ? GameData.Lang["engineer_prod_speed_low"] : engineerState == EffectState.High ? GameData.Lang["engineer_prod_speed_high"] : matchSate);
            effectEngineers.TMPText.color = engineerState == EffectState.Low ? effectLowColor : engineerState == EffectState.High ? effectHighColor : effectNeutralColor;
            effectScouts.SetText(scoutState == EffectState.Low ? GameData.Lang["morale_impact_low"] : scoutState == EffectState.High ? GameData.Lang["morale_impact_high"] : matchSate);
            effectScouts.TMPText.color = scoutState == EffectState.Low ? effectLowColor : scoutState == EffectState.High ? effectHighColor : effectNeutralColor;
            // The rations layout is rebuilt once, after all text in this pass has changed.
            // RefreshTime then updates the countdown, which happens only when the loop exists.
            LayoutRebuilder.ForceRebuildLayoutImmediate(nutriousRationsRect);
            RefreshTime();
        }
        /// <summary>
        /// This enum holds the severity picked per group in OnRefresh and selects both the text and
        /// the colour.
        /// </summary>
        private enum EffectState
        {
            Sated = 0,
            Low = 1,
            High = 2,
        }
        /// <summary>
        /// The rebuild that RefreshTime queued runs here on the next frame, after the immediate
        /// rebuild RefreshTime already did.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (_queuedRebuild)
            {
                _queuedRebuild = false;
                LayoutRebuilder.ForceRebuildLayoutImmediate(nextFeedingTimeRect);
            }

            // RareUpdate subtracts 1 instead of zeroing, so the timer keeps its remainder. At 60
            // fps the countdown therefore refreshes on average once per second. After a frame
            // longer than 2 s, it fires on consecutive frames until the timer drops below 1.
            rareUpdateTimer += Time.deltaTime;
            if (rareUpdateTimer < 1f)
            {
                return;
            }
            RareUpdate();

        }
        private float rareUpdateTimer;
        private void RareUpdate()
        {
            rareUpdateTimer = rareUpdateTimer - 1f;
            RefreshTime();
        }

        /// <summary>
        /// RefreshTime sets this flag and Update clears it, which gives the countdown layout a
        /// second rebuild one frame later.
        /// </summary>
        private bool _queuedRebuild;

        /// <summary>
        /// This computes the minutes until the next feeding and renders them into the countdown
        /// label.
        /// </summary>
        private void RefreshTime()
        {
            GameData.DataRow_Etc_feeding_times times = GameData.Etc.feeding_times;
            int nextFeedingTime = int.MaxValue;
            int currentHours = DayTimeController.Hour;
            // It picks the earliest listed hour strictly after the current hour. Each cell's first
            // value is parsed with GameData.FloatParseInfo and truncated to a whole hour. A
            // feeding at the current hour is skipped, so at 13:05 with times 8, 13 and 19 the next
            // one is 19.
            foreach (KeyValuePair<string, string[]> pair in times.GetCells())
            {
                int time = (int)float.Parse(pair.Value[0], GameData.FloatParseInfo);
                nextFeedingTime = time < nextFeedingTime && currentHours < time ? time : nextFeedingTime;
            }
            int hours;
            // When no feeding is left today, the countdown wraps to tomorrow's morning time. At
            // 20:15 with morning 8, hours is 8 + 24 - 20 = 12 and timeValue is 720 - 15 = 705
            // minutes.
            if (nextFeedingTime == int.MaxValue)
            {
                nextFeedingTime = times.feeding_time_morning_int;
                hours = nextFeedingTime + 24 - currentHours;
            } else
            {
                hours = nextFeedingTime - currentHours;
            }
            // The minutes already elapsed in the current hour are subtracted. At 14:20 with the
            // next feeding at 19, hours 5 gives 300 - 20 = 280.
            int timeValue = hours * 60 - DayTimeController.Minutes;
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(nextFeedingTimeText, timeValue, true);
            // The layout is rebuilt now and again on the next Update through _queuedRebuild.
            LayoutRebuilder.ForceRebuildLayoutImmediate(nextFeedingTimeRect);
            _queuedRebuild = true;
        }
    }
}
