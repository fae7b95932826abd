/*
 * Represents a movable human unit that keeps names, face, race, traits and a dictionary of
 * randomized biography entries, and turns those entries into localized card text. Card and
 * biography text is built from GameData.Lang templates on demand and cached in string fields until
 * the game's language differs from the currentLanguage field. GetParam folds trait effects into
 * the base parameters, and the result drives energy drain, resource theft, luck and many checks.
 * SetData needs the job to be set and fills identity, traits, biography and work preference. Awake
 * subscribes the daily resource roll, and OnDestroy and KillActorInner remove it again.
 */
using Base;
using FMODUnity;
using FMOD.Studio;
using FSM;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FieldHospital
{
    public class ActorHuman : ActorMovable, ILineOfSight, IWorkerTaskTarget
    {
        /// <summary>
        /// Static, so it is built once from whichever actor first reads animatorParams and then
        /// shared by every ActorHuman; all of them need the same animator parameter layout.
        /// </summary>
        private static Actor.AnimatorParams[] _animatorParams;

        /// <summary>
        /// Keys under which the shared RandomDecksCache holds this class's decks.
        /// </summary>
        private const string LuckSeedDeck = "luckSeed";
        private const string EfficiencyDeck = "personalEfficiency";
        /// <summary>
        /// SetData replaces the contents, and AddTrait and RemoveTrait change them one at a time;
        /// GetParam combines their effects and RareUpdateTraits ages the temporary ones.
        /// </summary>
        public List<ActorTrait> Traits { get; private set; } = new List<ActorTrait>();


        /// <summary>
        /// Invalid means no wound; GetWoundedLimb picks among the others.
        /// </summary>
        public enum Limb : int
        {
					Invalid = 0,

                    Head = 1,
                    Torso = 2,
                    ArmL = 3,
                    ArmR = 4,
                    LegL = 5,
                    LegR = 6,
                    }

        public enum Race : int
        {
					White = 0,

                    Black = 1,
                    Asian = 2,
                    Unknown = 3,
                    }

        /// <summary>
        /// Each key is a row of GameData.AdInformation whose randomize_type groups it, and each
        /// value picks a text variant or fills in a number. The dictionary is created empty in
        /// Awake, passed to AdditionalInformationManager in InitializeAdInformation and replaced
        /// whole by DeserializeAdInformation. ad_birthday and ad_join_date hold day counts from the
        /// game epoch.
        /// </summary>
        private Dictionary<string, int> additionalInf;
        /// <summary>
        /// Elapsed rare-update counts of temporary traits, keyed by trait id. RareUpdateTraits
        /// indexes this directly, so every temporary trait in Traits needs an entry; AddTrait
        /// creates one at 0.
        /// </summary>
        private Dictionary<string, int> traitTimes = new Dictionary<string, int>();

        /// <summary>
        /// Holds animator state while the animator's GameObject is off for an actor that isn't
        /// visible, and restores it when the object is switched back on.
        /// </summary>
        private CachedAnimatorData _cachedAnimatorData = new CachedAnimatorData();

        /// <summary>
        /// Animator integer parameters that Update redraws as 0 or 1 every 10 seconds.
        /// </summary>
        private int SeedHash = Animator.StringToHash("Seed");
        private int Seed2Hash = Animator.StringToHash("Seed2");

        /// <summary>
        /// Time.time after which Update checks visibility. Only OnEnable sets it, to 0.05 s ahead,
        /// so after that the check block runs every frame and the costly IsVisible call is
        /// throttled by PlayerHuman.ShouldUpdateActorHeavyMethods.
        /// </summary>
        private float _isVisibleCheckDelay;
        /// <summary>
        /// Last visibility result, kept between throttled checks; OnEnable resets it to visible.
        /// </summary>
        private bool _lastIsVisibleResult;

        private float _reseedTimer;

        /// <summary>
        /// Set by LerpTo and cleared by the next SetAnimatorSpeedValue, so it affects exactly one
        /// animator update.
        /// </summary>
        protected bool _simulatedMovementLastFrame;

        public string FirstName { get; private set; }
        public string LastName { get; private set; }

        public Actor ActorContaining { get; private set; }

        public HolderSlot ContainingSlot { get; private set; }
        public SubHolderSlot ContainingSubSlot { get; private set; }

        public bool IsDetected;

        /// <summary>
        /// Cached text of PreferenceString, cleared by ClearWorkerPreferenceString and whenever
        /// GetActorAdditionalInfo rebuilds a card.
        /// </summary>
        private string _preferenceString;

        /// <summary>
        /// stringParams key holding the id of the first injury state the actor received;
        /// OnStatesChanged writes it only once.
        /// </summary>
        public const string PERSONAL_PARAM_CACHED_WOUND = "FirstRegisteredWound";
        /// <summary>
        /// GameData.Lang keys of the templates and fragments that the text builders below fill in.
        /// </summary>
        public const string ADDINF_MAIN_BASIC = "additionalInf_basic";
        public const string ADDINF_MAIN_SOLDIER = "additionalInf_basic_soldier";
        public const string ADDINF_STATE = "additionalInf_state";
        public const string ADDINF_ORIGIN = "additionalInf_origin";
        public const string ADDINF_BORN = "additionalInf_born";
        public const string ADDINF_AGE_STATEMENT = "actor_age_statement";
        public const string ADDINF_DATE = "actor_dateView";
        public const string ADDINF_DATE_JOIN = "additionalInf_join_date";
        public const string ADDINF_FORMER = "additionalInf_before_war";

        /// <summary>
        /// stats[1] is energy and stats[0] is health, as set up in InitialiseStats.
        /// </summary>
        public int Energy { get { return this.stats[1].value; } }
        public int EnergyMax { get { return this.stats[1].maxValue; } }
        public int EnergyRestingPoint { get { return this.stats[1].restValue; } }  
        /// <summary>
        /// Can be negative, since energy may drop to -50 * STAT_RESOLUTION: energy -5 against a
        /// maximum of 10 gives -0.5.
        /// </summary>
        public float EnergyPercentage => (float)Energy / EnergyMax;

        public override Actor.AnimatorParams[] animatorParams
        {
            get
            {
                // Built from this actor's Animator on the first read; later reads from any actor
                // return the shared array.
                if(_animatorParams == null)
                {
                    AnimatorControllerParameter[] animatorParams = this.Animator.parameters;
                    _animatorParams = new Actor.AnimatorParams[animatorParams.Length];
                    for(int i = 0; i < animatorParams.Length; i++)
                    {
                        _animatorParams[i] = new Actor.AnimatorParams()
                        {
                            hash = animatorParams[i].nameHash,
                            type = animatorParams[i].type
                        };
                    }
                }

                return _animatorParams;
            }
        }


        public Race ActorRace { get; private set; }

        public string PreferenceString
        {
            get
            {
                // Rebuilt when empty or when the game's language differs from currentLanguage.
                if (string.IsNullOrEmpty(_preferenceString) || currentLanguage != GameData.CurrentLanguage)
                {
                    string workerPreference = GetStringParam("WorkerPreference");
                    string workerPreferenceContent = GetStringParam("WorkerPreferenceContent");
                    // No preference shows the staff_preference_any text.
                    if (string.IsNullOrEmpty(workerPreference))
                    {
                        _preferenceString = GameData.Lang["staff_preference_any"];
                    }
                    else
                    {
                        string languageLine = GameData.WorkerPreferences[workerPreference].lockit;
                        // The shift text is chosen from substrings of the content. Content
                        // containing "12" selects the 12-hour text and anything else the 8-hour
                        // text. "H3" and "H2" select shifts 3 and 2, and anything else shift 1.
                        // The template takes the shift as {0} and the hours as {1}.
                        if (workerPreference.Contains("shift"))
                        {
                            string hourLineKey = workerPreferenceContent.Contains("12")
                                ? "staff_preference_shift_12h"
                                : "staff_preference_shift_8h";
                            string shiftLineKey = workerPreferenceContent.Contains("H3")
                                ? "staff_preference_shift_3"
                                : workerPreferenceContent.Contains("H2") ? "staff_preference_shift_2" : "staff_preference_shift_1";
                            _preferenceString = string.Format(GameData.Lang[languageLine], GameData.Lang[shiftLineKey], GameData.Lang[hourLineKey]);
                        }
                        else
                        {
                            // Other preferences name a building. The content is tried first as a
                            // Lang key, then as a tier-less building id whose name key is looked
                            // up. If neither matches, building stays null and String.Replace with
                            // a null value deletes the {0} placeholder.
                            string building;
                            if (!GameData.Lang.TryGetValue(workerPreferenceContent, out building))
                            {
                                string buildingTypeAndTier = GameData.Buildings.GetMatch("id_no_tier", workerPreferenceContent);
                                if (!string.IsNullOrEmpty(buildingTypeAndTier))
                                {
                                    building = GameData.Lang[GameData.Buildings[buildingTypeAndTier].building_name_lockit];
                                }
                            }
                            _preferenceString = GameData.Lang[languageLine].Replace("{0}", building);
                        }
                    }
                }
                return _preferenceString;
            }
        }

        public override bool AnimateMovement
        {
            // Movement animation runs only while the actor isn't inside another actor.
            get { return ActorContaining == null; }
        }

        public override bool BlockVisualAids {
            get
            {
                // By definition, civilians will have their vis aids hidden in order to keep the battlefield uncluttered
                return base.BlockVisualAids || ConsideredCivilian;
            }
            // Blocking turns the outline off. Unblocking leaves it as it was; OnLeaveHolder and
            // ResetStats are where it is turned back on.
            set
            {
                base.BlockVisualAids = value;
                if (UnitOutline)
                {
                    UnitOutline.Toggled = !value && UnitOutline.Toggled;
                }
            }
        }

        /// <summary>
        /// True when any trait has a neutral shift_effect, which is what TraitsFromCoworkerImpact
        /// passes on to coworkers.
        /// </summary>
        private bool HaveImpactForCoworkers { get { return CheckImpactEffect(); } }
        public LineOfSight LineOfSight { get; private set; }
        public UnitOutline UnitOutline { get; private set; }

        /// <summary>
        /// Health and energy.
        /// </summary>
        protected override int StatsCount
        { get { return 2; } }

        public Sprite Face { get; private set; }
        public string Description { get; private set; }
				/// <summary>
				/// Each of these text properties goes through the language-keyed caches below, so a
				/// read is cheap only after the first build.
				/// </summary>
				public string AdditionalInfo => GetActorAdditionalInfo(AdditionalInformationManager.AdditionalInfType.normalView);
				public string AdditionalInfoShort => GetActorAdditionalInfo(AdditionalInformationManager.AdditionalInfType.shortView);
        public string BioInformation => GetActorAdditionalInfo(AdditionalInformationManager.AdditionalInfType.bio);
				public string BornInformation => GetBornInfo();
        public string RankInformation => GetRankInfo();
        public string UnitInformation => GetUnitInfo();
        public string JoinedInformation => GetJoinedInfo();
        public string RemainInformation => GetRemainInfo();
        public string DescriptionLockit { get; private set; }

        public bool ForceWalking { get; set; }
        /// <summary>
        /// Recomputed on each read from the short name and the Unity instance ID. GetWoundedLimb
        /// uses it, so an actor keeps the same wounded limb while both stay unchanged.
        /// </summary>
        public int RandomSeed { get { return CalculateSeed(); } }

        /// <summary>
        /// Null unless the actor is inside a building.
        /// </summary>
        public BuildingRoom TargetRoom
        {
            get
            {
                var building = ActorContaining as ActorBuilding;
                if (building == null) return null;
                return building.FindRoomOfActor(this);
            }
        }

        public bool ConsideredCivilian
        {
            get
            {
                // A civilian job counts outright. Otherwise the ConsideredCivilian param above 0.5
                // counts, unless the actor is in rehab.
                return IsJob("civilian") || (GetParam("ConsideredCivilian") > 0.5f && !HasState("rehab"));
            }
        }

        public bool IsOnBreak
        {
            get
            {
                return HasState("completely_exhausted") || HasState("breakTime_resting");
            }
        }

        public bool CanBeAddedToUpgradeTask
        {
            get
            {
                // Strictly above the exhaustion threshold, so an engineer exactly at it is
                // refused.
                return IsJob("engineer") && (EnergyPercentage > Base.GameData.Shifts.actor_exhausted.energy_threshold_float);
            }
        }

        public bool IsSoldierDummy
        {
            get
            {
                return
                    IsJob("soldier_dummy")
                    || IsJob("enemy_soldier")
                    || GetParamFlag("SoldierCampDummy")
                    || GetParamFlag("DummyAttacker")
                    || GetParamFlag("CarrierDummy");
            }
        }

        public bool AllowToEmergencyMeasure
        {
            get
            {
                // Only soldiers who aren't flagged civilian qualify. VIPs also need bit 0 of
                // allowedRehab: a value of 1 or 3 allows them, 2 doesn't.
                if(!IsJob("soldier"))
                {
                    return false;
                }
                if(GetParam("ConsideredCivilian") > 0.5f)
                {
                    return false;
                }
                if(GetParam("vip") > 0.5f)
                {
                    int allowedRehab = (int)GetParam("allowedRehab");

 									return (allowedRehab & 1) > 0;

                }
                return true;
            }
        }

        public bool CanBeIncludedToCP
        {
            get
            {
                // Soldiers who aren't civilians and have a DefensivePointLoop behaviour.
                if(!IsJob("soldier"))
                {
                    return false;
                }

                if(ConsideredCivilian)
                {
                    return false;
                }

                if(!HasBehaviourOfType(BehaviourType.DefensivePointLoop, true))
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsEmergencyMember
        {
            get
            {
                if (HasBehaviourOfType(BehaviourType.EmergencyMeasure, true))
                {
                    return true;
                }
                if (HasBehaviourOfType(BehaviourType.EmergencyTruck, true))
                {
                    return true;
                }
                return false;
            }
        }

		/// <summary>
		/// Copies the biography and trait timers into pair arrays for saving, along with both
		/// override keys; DeserializeAdInformation takes the same four values back.
		/// </summary>
		public void SerializeAdInformation(out StringIntPair[] additionalInfo,
			out string additionalInfoOverride,
			out string additionalInfoOverrideShort,
			out StringIntPair[] traitTimes)
		{
            additionalInfo = SpecificPairUtility.FromDictionary(this.additionalInf);
            additionalInfoOverride = this.additionalInfoOverride;
            additionalInfoOverrideShort = this.additionalInfoOverrideShort;
            traitTimes = SpecificPairUtility.FromDictionary(this.traitTimes);
        }

        /// <summary>
        /// Replaces both dictionaries wholesale, so entries set before loading are dropped. Cached
        /// text fields aren't cleared here and rebuild only under the language check.
        /// </summary>
        public void DeserializeAdInformation(StringIntPair[] additional,
            string adInfoOverride,
            string adInfoOverrideShort,
            StringIntPair[] traitTimes)
        {
            additionalInf = SpecificPairUtility.ToDictionary(additional);
            additionalInfoOverride = adInfoOverride;
            additionalInfoOverrideShort = adInfoOverrideShort;
            this.traitTimes = SpecificPairUtility.ToDictionary(traitTimes);
        }

        /// <summary>
        /// The unit's move_animation_type_int picks the gender passed on: 1 is female, 0 is male
        /// and any other value null. The actor's own dictionary object is handed to the manager.
        /// </summary>
        private void InitializeAdInformation(string overrideAdditionalInfo = null, string overrideAdditionalInfoShort = null, List<ActorTrait> traits = null)
        {
						additionalInfoOverride = overrideAdditionalInfo;
						additionalInfoOverrideShort = overrideAdditionalInfoShort;
						string gender = null;
					if(GameData.Units[Job].move_animation_type_int == 1) {gender = "female";}
					else if(GameData.Units[Job].move_animation_type_int == 0) {gender = "male";}

            Singleton<AdditionalInformationManager>.Instance.InitializeAdditionalInformation(Owner, additionalInf, GameData.Units[Job].base_id, gender, traits);
        }

        protected override void Awake()
        {
            base.Awake();

            // Must exist before SetData or DeserializeAdInformation use it.
            additionalInf = new Dictionary<string, int>();

            _footsteps = GetComponentInChildren<ActorFootstepSoundsController>();

            _animationObjects = GetComponentInChildren<AnimationObjectToggler>();

            _renderers = GetComponentsInChildren<Renderer>(true);

						// Starts with a full circle and zero range; ResetStats later sets the
						// range from the unit's main weapon.
						LineOfSight = new LineOfSight(transform, 360f, 0f);
            this.IsDetected = false;

            UnitOutline = GetComponent<UnitOutline>();

            // Paired with removals in OnDestroy and KillActorInner. Removing a handler that isn't
            // in a delegate's list is a no-op, so both can run.
            Events.Gameplay.Time.OnDayStart += LoseResources;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.Gameplay.Time.OnDayStart -= LoseResources;
        }

        public override void CheckStateForTimeline()
        {
            // Reads ActorContaining.Holder without a null check, so an actor in rehab must be
            // inside an actor when this runs.
            if (HasState("rehab") && ActorContaining.Holder.Building != null && ActorContaining.Holder.Building.IsType("rehab_tent"))
            {
                Events.UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd,this, "rehab");
            }
        }

        /// <summary>
        /// Builds fresh text on every call; the caching happens in GetActorAdditionalInfo.
        /// </summary>
        public string ConstructInformationForCard(AdditionalInformationManager.AdditionalInfType type)
        {

            switch (type)
            {
                case AdditionalInformationManager.AdditionalInfType.shortView:
                    return ConstructInformationShort();
                case AdditionalInformationManager.AdditionalInfType.normalView:
                    return ConstructInformationNormal();
                case AdditionalInformationManager.AdditionalInfType.bio:
                    return ConstructInformationBio();
                default:
                    return "";
            }
        }


        /// <summary>
        /// Short card: rank or name, division if present, short origin, civil state, then fun
        /// facts. A space follows facts 0 and 1 only, so three facts come out separated by single
        /// spaces with none after the last.
        /// </summary>
        private string ConstructInformationShort()
        {
            string finalText = "";
            if (IsJob("soldier"))
            {
                finalText = finalText + GetFilledAdditionalInfoByType("rank_short", 0, false) + ", ";
            }
            else
            {
                finalText += GameData.Lang[ADDINF_MAIN_BASIC];
                finalText = finalText.Replace("{firstName}", FirstName);
                finalText = finalText.Replace("{surname}", LastName);
                finalText += ", ";
            }



            if(CheckAdditionaInfOfType("division"))
            {
                finalText += GetFilledAdditionalInfoByType("division_number", 0, false);
                finalText += "\n";
            }

            finalText += GetOriginInformation(true);
            finalText += "\n";
            finalText += GetCivilStateInformation();
            finalText += "\n";

            for(int i = 0; i < Base.GameData.Etc.fun_fact.count_int; i++)
            {
				          finalText += GetFilledAdditionalInfoByType("fun_fact", i, false);
                      if(i < 2) {
                      finalText += " ";
											}
            }

            return finalText;
        }

        /// <summary>
        /// Prefix for the VIP override text in the normal view; the rank line appears only for
        /// soldiers whose vip param is 0.
        /// </summary>
        private string ConstructPersonalInfo()
        {
            string finalText = "";
            if (IsJob("soldier") && GetParam("vip") == 0)
            {
                finalText = GetFilledAdditionalInfoByType("rank", 0, false);
                finalText += "\n";
            }
            if (!string.IsNullOrEmpty(UnitInformation))
            {
                finalText += UnitInformation;
                finalText += "\n";
            }
                if (!string.IsNullOrEmpty(JoinedInformation))
                {
                    finalText += JoinedInformation;
                    finalText += "\n";
                }
                finalText += GetOriginInformation(false);
                finalText += "\n";


            return finalText;

        }

        /// <summary>
        /// Full card: rank for soldiers, unit, join date, origin, civil state, a blank line, then
        /// former profession and fun facts.
        /// </summary>
        private string ConstructInformationNormal()
        {
            string finalText = "";
            if (IsJob("soldier"))
            {
                finalText = GetFilledAdditionalInfoByType("rank", 0, false);
                finalText += "\n";
            }

            if (!string.IsNullOrEmpty(UnitInformation))
            {
                finalText += UnitInformation;
                finalText += "\n";
            }
                if (!string.IsNullOrEmpty(JoinedInformation))
                {
                    finalText += JoinedInformation;
                    finalText += "\n";
                }
                finalText += GetOriginInformation(false);
                finalText += "\n";

            finalText += GetCivilStateInformation();
            finalText += "\n\n";


            finalText += GetAboutUnitInformation();



            return finalText;
        }

        /// <summary>
        /// The biography is the full card without the join date and origin lines.
        /// </summary>
        private string ConstructInformationBio()
        {
            string finalText = "";
            if (IsJob("soldier"))
            {
                finalText = GetFilledAdditionalInfoByType("rank", 0, false);
                finalText += "\n";
            }

            if (!string.IsNullOrEmpty(UnitInformation))
            {
                finalText += UnitInformation;
                finalText += "\n";
            }

            finalText += GetCivilStateInformation();
            finalText += "\n";


            finalText += GetAboutUnitInformation();



            return finalText;
        }

        /// <summary>
        /// Every key in additionalInf must exist in GameData.AdInformation, since each is looked up
        /// by indexer.
        /// </summary>
        private bool CheckAdditionaInfOfType(string type)
        {

            foreach (KeyValuePair<string, int> kvp in additionalInf)
            {

                if (GameData.AdInformation[kvp.Key].randomize_type == type)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the index-th entry of a randomize_type in the dictionary's enumeration order and
        /// turns it into text; with fewer matches the result is empty. Index 0 takes the first
        /// match. For index 2, the first two matches each bump currentIndex, from 0 to 1 and then 1
        /// to 2, and the third match is used.
        /// </summary>
        private string GetFilledAdditionalInfoByType(string type, int index = 0, bool onlyValue = false)
        {
            string finalText = null;
            int value = 0;
            int currentIndex = 0;

            foreach (KeyValuePair<string, int> kvp in additionalInf)
            {
                if (GameData.AdInformation[kvp.Key].randomize_type == type)
                {
                    if (index != 0 && currentIndex != index)
                    {
                        currentIndex += 1;
                        continue;
                    }

                    // Rows with possible_keys_int above 0 have numbered variants: a value of 3
                    // selects the key lockit_cell[0] + "_3".
                    if (GameData.AdInformation[kvp.Key].possible_keys_int > 0)
                    {
                        finalText = GameData.Lang[GameData.AdInformation[kvp.Key].lockit_cell[0] + "_" + kvp.Value];
                    }
                    else
                    {
                        finalText = GameData.Lang[GameData.AdInformation[kvp.Key].lockit_cell[0]];
                    }

                    // The birthday entry's number becomes the computed age. onlyValue returns this
                    // number before any text is filled.
                    value = kvp.Key == "ad_birthday" ? GetAge() : kvp.Value;

                    if (onlyValue)
                    {
                        return value.ToString();
                    }

                    // Only the first placeholder form found is filled, %v and then {0}; text with
                    // neither is returned unchanged.
                    if (finalText.Contains("%v"))
                    {
                        finalText = finalText.Replace("%v", value.ToString());
                        break;
                    }

                    if (finalText.Contains("{0}"))
                    {
                        if (GameData.AdInformation[kvp.Key].randomize_type == "division_number")
                        {
                            // Division numbers get an ordinal suffix key from their last digit: 1
                            // to 3 use their own key and any other digit uses "other". 12 ends in
                            // 2 and takes suffix_2, while 104 takes suffix_other.
                            int oldLastDigit = value % 10;
                            var suffixKey = $"actor_military_unit_suffix_{(oldLastDigit > 0 && oldLastDigit < 4 ? oldLastDigit.ToString() : "other")}";
                            string suffix = GameData.Lang[suffixKey];
                            finalText = finalText.Replace("{0}", $"{value}{suffix}");
                            break;
                        }

                        finalText = finalText.Replace("{0}", value.ToString());
                        break;
                    }

                    break;
                }
            }

            if (string.IsNullOrEmpty(finalText))
                return "";

            return finalText;
        }


        /// <summary>
        /// Per-field text caches, reused only while currentLanguage equals
        /// GameData.CurrentLanguage.
        /// </summary>
        private string bornInf = "";
        private string rankInf = "";
        private string unitInf = "";
        private string joinedInf = "";
        private string remainInf = "";

        /// <summary>
        /// Language the caches were built in. Only GetActorAdditionalInfo sets it, and
        /// PreferenceString compares against it too.
        /// </summary>
        private string currentLanguage = "";

        /// <summary>
        /// Birthday line, then origin without its template.
        /// </summary>
        private string GetBornInfo() 
        {
            if (!string.IsNullOrEmpty(bornInf) && GameData.CurrentLanguage.Equals(currentLanguage))
            {
                return bornInf;
            }

            bornInf = "";
          bornInf += GetDateOfAddInf(false, "ad_birthday");
          bornInf += "\n";
          bornInf += GetPureOriginInformation();
          return bornInf;
        }

        private string GetRankInfo()
        {

            // VIP actors (vip exactly 1) show no rank, unit or join line.
            if (GetParam("vip") == 1)
            {
                return "";
            }

            if (!CheckAdditionaInfOfType("rank"))
            {
                return "";
            }

            if (!string.IsNullOrEmpty(rankInf) && GameData.CurrentLanguage.Equals(currentLanguage))
            {
                return rankInf;
            }


            rankInf = GetFilledAdditionalInfoByType("rank", 0, false);


            return rankInf;
        }

        private string GetUnitInfo()
        {
            if (GetParam("vip") == 1)
            {
                return "";
            }

            if (!CheckAdditionaInfOfType("division"))
            {
                return "";
            }

            if (!string.IsNullOrEmpty(unitInf) && GameData.CurrentLanguage.Equals(currentLanguage))
            {
                return unitInf;
            }


            unitInf = GetFilledAdditionalInfoByType("division_number", 0, false);

            return unitInf;
        }


        private string GetJoinedInfo()
        {

            if (GetParam("vip") == 1)
            {
                return "";
            }

            if (!string.IsNullOrEmpty(joinedInf) && GameData.CurrentLanguage.Equals(currentLanguage))
            {
                return joinedInf;
            }



            joinedInf = GetJoinInformation(false);

            return joinedInf;
        }

        private string GetRemainInfo()
        {
            if (!string.IsNullOrEmpty(remainInf) && GameData.CurrentLanguage.Equals(currentLanguage))
            {
                return remainInf;
            }

            remainInf = "";

            // VIPs with an override key show that text in place of the civil state and unit notes.
            if (GetParam("vip") == 1 && !string.IsNullOrEmpty(additionalInfoOverride))
            {
                remainInf += GameData.Lang[additionalInfoOverride];
            }
            else
            {
                remainInf += GetCivilStateInformation();
                remainInf += "\n";
                remainInf += GetAboutUnitInformation();
            }

            return remainInf;
        }



				/// <summary>
				/// Language-keyed caches of the three card views, filled by GetActorAdditionalInfo.
				/// </summary>
				string additionalInfoText = "";
				string additionalInfoTextLong = "";
				string additionalInfoBio = "";

				/// <summary>
				/// Lang keys whose text replaces the generated cards; empty means none.
				/// </summary>
				string additionalInfoOverride = "";
				string additionalInfoOverrideShort = "";

				/// <summary>
				/// Texts built from the override keys. They are filled once and not compared with
				/// the language afterwards.
				/// </summary>
				string vipAdditionalInfo = "";
				string vipAdditionalInfoShort = "";

				/// <summary>
				/// Resolution order: a short or normal override wins, a VIP biography falls back to
				/// the normal view, and then a cached text in the current language is returned.
				/// Otherwise currentLanguage is updated, the preference cache is cleared so
				/// PreferenceString rebuilds, and the requested view is built and stored.
				/// </summary>
				private string GetActorAdditionalInfo(AdditionalInformationManager.AdditionalInfType infType)
        {
					
            if (infType == AdditionalInformationManager.AdditionalInfType.shortView && !string.IsNullOrEmpty(additionalInfoOverrideShort))
            {
                if(string.IsNullOrEmpty(vipAdditionalInfoShort))
                {
                    vipAdditionalInfoShort = GameData.Lang[additionalInfoOverrideShort];
                }
                return vipAdditionalInfoShort;
            }

            if (infType == AdditionalInformationManager.AdditionalInfType.normalView && !string.IsNullOrEmpty(additionalInfoOverride))
            {
                if(string.IsNullOrEmpty(vipAdditionalInfo))
                {
                    vipAdditionalInfo = ConstructPersonalInfo() + GameData.Lang[additionalInfoOverride];
                }

                return vipAdditionalInfo;
            }

            if (infType == AdditionalInformationManager.AdditionalInfType.bio && GetParam("vip") == 1)
            {
                return GetActorAdditionalInfo(AdditionalInformationManager.AdditionalInfType.normalView);
            }

            switch (infType)
            {
                case AdditionalInformationManager.AdditionalInfType.shortView:
                    if (!string.IsNullOrEmpty(additionalInfoText) && GameData.CurrentLanguage.Equals(currentLanguage))
                        return additionalInfoText;
                    break;
                case AdditionalInformationManager.AdditionalInfType.normalView:
                    if (!string.IsNullOrEmpty(additionalInfoTextLong) && GameData.CurrentLanguage.Equals(currentLanguage))
                        return additionalInfoTextLong;
                    break;
                case AdditionalInformationManager.AdditionalInfType.bio:
                    if (!string.IsNullOrEmpty(additionalInfoBio) && GameData.CurrentLanguage.Equals(currentLanguage))
                        return additionalInfoBio;
                    break;
            }

           

            currentLanguage = GameData.CurrentLanguage;

            if (!string.IsNullOrEmpty(_preferenceString))
            {
                _preferenceString = null;
            }

						switch (infType)
            {
                case AdditionalInformationManager.AdditionalInfType.shortView:
                    additionalInfoText = ConstructInformationForCard(AdditionalInformationManager.AdditionalInfType.shortView);
                    return additionalInfoText;
                case AdditionalInformationManager.AdditionalInfType.normalView:
                    additionalInfoTextLong = ConstructInformationForCard(AdditionalInformationManager.AdditionalInfType.normalView);
                    return additionalInfoTextLong;
                case AdditionalInformationManager.AdditionalInfType.bio:
                    additionalInfoBio = ConstructInformationForCard(AdditionalInformationManager.AdditionalInfType.bio);
                    return additionalInfoBio;
                default:
                    return "";
            }

        }

        /// <summary>
        /// Fills the origin template; {age} takes the bare number of the first age entry.
        /// </summary>
        private string GetOriginInformation(bool shortVerion = false)
        {
            return ("" + GameData.Lang[ADDINF_ORIGIN])
                .Replace("{bornDate}", GetDateOfAddInf(shortVerion, "ad_birthday"))
                .Replace("{origin}", GetFilledAdditionalInfoByType("origin", 0, false))
                .Replace("{type_region}", GetFilledAdditionalInfoByType("type_region", 0, false))
                .Replace("{region}", GetFilledAdditionalInfoByType("region", 0, false))
                .Replace("{age}", GetFilledAdditionalInfoByType("age", 0, true));

        }

        /// <summary>
        /// Reads as the origin, a comma, the region type if any, then the region.
        /// </summary>
        private string GetPureOriginInformation()
        {
            string finalText = "";
            finalText += GetFilledAdditionalInfoByType("origin", 0, false);
            finalText += ", ";

            if(CheckAdditionaInfOfType("type_region"))
            {
                finalText += GetFilledAdditionalInfoByType("type_region", 0, false);
                finalText += " ";
            }

            finalText += GetFilledAdditionalInfoByType("region", 0, false);

            return finalText;
        }

        /// <summary>
        /// With a children entry, the state template joins marital status and children; without
        /// one, only marital status is shown.
        /// </summary>
        private string GetCivilStateInformation()
        {
            string finalText = "";
            if (CheckAdditionaInfOfType("children"))
            {
                finalText += GameData.Lang[ADDINF_STATE];
                finalText = finalText.Replace("{state}", GetFilledAdditionalInfoByType("is_married", 0, false));
                finalText = finalText.Replace("{children}", GetFilledAdditionalInfoByType("children", 0, false));
            }
            else
            {
                finalText += GetFilledAdditionalInfoByType("is_married", 0, false);
            }
            return finalText;
        }

				/// <summary>
				/// Empty without a join_date entry.
				/// </summary>
				public string GetJoinInformation(bool shortVerion = false)
        {
            string finalText = "";
            if (CheckAdditionaInfOfType("join_date"))
            {
                finalText += GameData.Lang[ADDINF_DATE_JOIN];
                finalText = finalText.Replace("{joinDate}", GetDateOfAddInf(shortVerion, "ad_join_date"));
            }

            return finalText;
        }


        /// <summary>
        /// Former profession if known, then fun facts. VIPs (vip above 0) get neither the line
        /// break nor the facts.
        /// </summary>
        private string GetAboutUnitInformation()
        {
            string finalText = "";

            bool isVip = GetParam("vip") > 0;

            if (CheckAdditionaInfOfType("old_profession"))
            {
                finalText += GameData.Lang[ADDINF_FORMER];
                finalText = finalText.Replace("{0}", GetFilledAdditionalInfoByType("old_profession", 0, false));

                if (!isVip)
                {
                    finalText += "\n";
                }
            }


            if (!isVip)
            {
                for (int i = 0; i < GameData.Etc.fun_fact.count_int; i++)
                {
																		finalText += GetFilledAdditionalInfoByType("fun_fact", i, false);
																			if(i < 2) {
																			finalText += " ";
																			}
                }
            }

            return finalText;
        }

        /// <summary>
        /// A missing key gives 0.
        /// </summary>
        public int GetAdditionalInfo(string name)
        {
            int value;
            additionalInf.TryGetValue(name, out value);

            return value;
        }

        /// <summary>
        /// Copies the coworker's shift-effect traits into this actor's effectiveTrait state, or
        /// takes them out again when remove is set. Nothing happens for the actor itself, for
        /// coworkers without such traits, or when effect_shift_resistance is exactly 1.
        /// </summary>
        public void TraitsFromCoworkerImpact(ActorHuman coworker, bool remove = false)
        {
            if (!coworker.HaveImpactForCoworkers || GetParam("effect_shift_resistance") == 1 || coworker == this)
                return;

            // Pooled list that goes back to the pool at the end, so it is valid only during the
            // AddState call.
            List<string> traitToAdd = ObjectPool.GetFromGenericPool<List<string>>();

            foreach(ActorTrait trait in coworker.Traits)
            {
                if(trait.ContainEffect("shift_effect", ActorTrait.EffectPurpose.Neutral))
                {
                    traitToAdd.Add(trait.ID);
                }
            }

            if (traitToAdd.Count > 0)
            {
                if (remove)
                {
                    var state = GetState("effectiveTrait") as ActorStateTrait;
                    if (state != null)
                    {
                        // Remove all the traits from the state
                        foreach (string traitId in traitToAdd)
                        {
                            state.RemoveTrait(traitId);
                        }


                    }
                }


                else
                    AddState("effectiveTrait", -1, -1, traitToAdd);
            }

            ObjectPool.ReturnToGenericPool<List<string>>(traitToAdd);

        }

        bool CheckImpactEffect()
        {
            foreach (ActorTrait trait in Traits)
            {
                if (trait.ContainEffect("shift_effect", ActorTrait.EffectPurpose.Neutral))
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// On a real death, the message and the morale cause come from the first healable state, or
        /// from starvation, before the base kill runs. After it, the actor becomes a cadaver, may
        /// count toward sum_deaths and changes morale. It then drops its task and takes a
        /// replacement model when it dies in a building or vehicle slot. With dispose set,
        /// messages, cadaver state and morale are skipped; the actor leaves its holder and gets its
        /// original model back.
        /// </summary>
        protected override void KillActorInner(bool dispose = false)
        {
            string deathCause = null;
            if (!dispose)
            {
                var healableState = GetFirstHealableState();
                if (healableState != null)
                {
                    deathCause = healableState.StateID;

                    var building = ActorContaining as ActorBuilding;
                    // ready_for_operation picks the message: -1 means denied, 0 in admission, 1
                    // waiting, and any other value generic. The matching morale value divided by
                    // 10 goes along as text, and messages are sent only in an admission tent.
                    int opCase = (int)GetParam("ready_for_operation");
                    var wound = GameData.Injuries[deathCause];
                    float ratio = 0;
                    if (building && building.IsType("admission_tent"))
                    {
                        CommunicateType communicateType;
                        switch (opCase)
                        {
                            case -1:
                                communicateType = CommunicateType.PatientDiedDenied;
                                if (wound != null)
                                {
                                    ratio = wound.morale_mercy_float / 10f;
                                }

                                break;

                            case 0:
                                communicateType = CommunicateType.PatientDiedAdmission;
                                if (wound != null)
                                {
                                    ratio = wound.morale_other_float / 10f;
                                }

                                break;

                            case 1:
                                communicateType = CommunicateType.PatientDiedWaiting;
                                if (wound != null)
                                {
                                    ratio = wound.morale_op_float / 10f;
                                }

                                break;

                            default:
                                communicateType = CommunicateType.Generic;
                                break;
                        }

                        this.SpawnCommunicateAboutActor(communicateType, new string[] { this.ToStringShort(), this.ToStringVeryShort(), ratio.ToString() });
                    }
                }
                else if (HasState("starvation"))
                {
                    SpawnCommunicateAboutActor(CommunicateType.StarvationDeath, new string[] { GameData.Lang[JobNoTier], ToStringShort() });
                    deathCause = "starvation";
                }
            }

            base.KillActorInner(dispose);
            Events.Gameplay.Time.OnDayStart -= LoseResources;

            if (!dispose)
            {
                AddState("cadaver", -1, -1);

                if (!IsSoldierDummy)
                {
                    // Only player 0's actors count toward sum_deaths. They count when inside a
                    // building other than the two CCS trench types, or while carrying or
                    // operating.
                    if (Owner == 0)
                    {
                        var containingBuilding = ActorContaining as ActorBuilding;
                        bool dyingOnDefense = containingBuilding != null && (containingBuilding.TypeNoTier != "ccs_trench_1" && containingBuilding.TypeNoTier != "ccs_trench_2");
                        bool behaviourCarry = CurrentBehaviour is AIBehaviourCarry || CurrentBehaviour is AIBehaviourOperate;
                        if (dyingOnDefense || behaviourCarry)
                        {
                            TempData.ChangeNumber("sum_deaths", 1);
                        }
                    }

                    HandleMoraleChange(deathCause);
                }


            }

            // Without Movement, the task and model cleanup is skipped.
            if (Movement != null)
            {
                var sideData = GetSideData<ActorSideDataWorker>();
                if (sideData && sideData.HasTaskAssignment)
                {
                    sideData.AssignTask(null, true);
                }

                if (dispose && ActorContaining != null)
                {
                    ActorContaining.Holder.ActorLeave(this, true, Vector3.zero);
                }

                if (!dispose)
                {
                    // The replacement model is skipped during scene loading and when the actor has
                    // no slot in its holder.
                    if (ActorContaining && ActorContaining.Holder.GetActorsSlot(this) && !Base.SceneLoader.IsLoadingScene && (ActorContaining is ActorBuilding || ActorContaining is ActorVehicle))
                    {
                        ReplaceModel(ActorModelsContainer.FindReplacementModel(this));
                    }
                }
                else
                {
                    RestoreOriginalModel();
                }
            }

        }

        /// <summary>
        /// Daily roll, skipped while a save is loading or before a job is set. Each of five
        /// resources of player 0 may be stolen according to this actor's own params. The day
        /// argument isn't read.
        /// </summary>
        private void LoseResources(int day)
        {
            if (GameSave.LoadPending)
            {
                return;
            }

            if (Job == null)
            {
                return;
            }

            // The player is cast to PlayerHuman; TryReduceResources touches its resources only
            // after a roll succeeds.
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            TryReduceResources(player, "chance_steal_food", "food", "min_steal_food", "max_steal_food");
            TryReduceResources(player, "chance_steal_alcohol", "alcohol", "min_steal_alcohol", "max_steal_alcohol");
            TryReduceResources(player, "chance_steal_redMed", "physical_medicine", "min_steal_redMed", "max_steal_redMed");
            TryReduceResources(player, "chance_steal_greenMed", "chemical_medicine", "min_steal_greenMed", "max_steal_greenMed");
            TryReduceResources(player, "chance_steal_blueMed", "psychological_medicine", "min_steal_blueMed", "max_steal_blueMed");

        }

        /// <summary>
        /// A chance of 0 returns without rolling. The amount is drawn between the min and max
        /// params first, and the theft happens when the chance beats a roll in [0, 1]: chance 0.3
        /// steals on a roll of 0.2 but not on 0.5. The amount is capped at the current stock, so
        /// wanting 5 from 3 takes 3.
        /// </summary>
        public bool TryReduceResources(PlayerGameAgent player, string traitName, string resourceName, string minValue, string maxValue)
        {
            float traitChance = this.GetParam(traitName);
            if (Mathf.Approximately(traitChance, 0f))
            {
                return false;
            }
            float resourceChange = Random.Range(this.GetParam(minValue), this.GetParam(maxValue));
            if(traitChance <= Random.Range(0f, 1f))
            {
                return false;
            }
            float currentResource = (float)player.Resources.GetAmount(resourceName);
            if (currentResource < resourceChange)
            {
                resourceChange = currentResource;
            }
            player.Resources.ChangeAmount(resourceName, -resourceChange);
            return true;
        }

        /// <summary>
        /// The morale loss is the unit weight times a cause factor, divided by the handicap ratio
        /// and rounded. Starvation uses the global and per-unit starvation factors, while a wound
        /// uses the negated mercy, operation or other value by the sign of ready_for_operation.
        /// Weight 2, morale_op_float -3, ready_for_operation 1 and ratio 2 give 2 * 3 / 2 = 3, so
        /// globalMorale falls by 3; a positive table value raises it. An empty cause changes
        /// nothing.
        /// </summary>
        void HandleMoraleChange(string deathCause)
        {
            if(string.IsNullOrEmpty(deathCause))
            {
                return;
            }

            float weight = GameData.Units[Job].unit_weight_float;

            if(deathCause == "starvation")
            {
                weight = weight * GameData.Etc.starvation_data.death_morale_impact_float * GameData.Units[Job].starve_death_mod_float;
            }
            else
            {
                var dataInjury = GameData.Injuries[deathCause];
                float opCase = GetParam("ready_for_operation");
                if (opCase < 0)
                {
                    weight = weight * -dataInjury.morale_mercy_float;
                }
                else if (opCase > 0)
                {
                    weight = weight * -dataInjury.morale_op_float;
                }
                else
                {
                    weight = weight * -dataInjury.morale_other_float;
                }
            }


            PlayerAgent player = PlayersManager.GetPlayerAgent(0) as PlayerAgent;
            weight = weight / GameManager.GetHandicapRatio(-1);


            player.Metadata["globalMorale"] -= Mathf.RoundToInt(weight);
        }


        /// <summary>
        /// Treats the actor as visible and switches the animator back on; the first visibility
        /// check waits 0.05 s.
        /// </summary>
        void OnEnable()
        {
            _lastIsVisibleResult = true;
            _isVisibleCheckDelay = Time.time + 0.05f;

            Animator.gameObject.SetActive(true);
        }

        protected override void Update()
        {
            base.Update();

            // Follows the slot whenever it reports IsDirty.
            if (ContainingSlot && ContainingSlot.IsDirty)
            {
                RefreshHolderPosition();
            }

            if (_isVisibleCheckDelay < Time.time)
            {
                if (PlayerHuman.ShouldUpdateActorHeavyMethods(Index))
                {
                    _lastIsVisibleResult = IsVisible();
                }

                // While hidden, the animator state is cached and its GameObject turned off, except
                // during a pending load. The rest of Update, footsteps and reseeding, is skipped.
                if (!_lastIsVisibleResult)
                {
                    if (!GameSave.LoadPending && Animator.gameObject.activeSelf)
                    {
                        _cachedAnimatorData.FetchData(this, Animator);
                        Animator.gameObject.SetActive(false);
                    }
                    return;
                }

                // The animator is switched back on only for the original model or for a
                // replacement that has its own animator.
                if (!HasReplacedModel || ReplacementAnimator)
                {
                    if (!Animator.gameObject.activeSelf)
                    {
                        Animator.gameObject.SetActive(true);
                        _cachedAnimatorData.SetData(Animator, true);
                    }
                }
            }

            if (_footsteps)
            {
                _footsteps.ProcessFootstepsSounds(CurrentSpeed);
            }

            // Subtracting 10 keeps the remainder, so long frames don't drift the schedule. Integer
            // Random.Range excludes its maximum, so each value is 0 or 1.
            if ((_reseedTimer += Time.deltaTime) > 10f)
            {
                _reseedTimer -= 10f;
                Animator.SetInteger(SeedHash, UnityEngine.Random.Range(0, 2));
                Animator.SetInteger(Seed2Hash, UnityEngine.Random.Range(0, 2));
            }
        }

        /// <summary>
        /// A null slot leaves the actor where it is and turns off its animation props.
        /// </summary>
        public void AssignContainingSlot(HolderSlot slot, SubHolderSlot subslot = null)
        {
            ContainingSlot = slot;
            ContainingSubSlot = subslot;

            if (slot)
            {
                RefreshHolderPosition();
            }
            else
            {
                if (_animationObjects)
                {
                    _animationObjects.DisableAll();
                }
            }
        }

        private void RefreshHolderPosition()
        {
            // A sub-slot takes precedence over its slot.
            var target = ContainingSubSlot == null ? ContainingSlot.transform : ContainingSubSlot.transform;
            transform.Copy(target, false);
        }

        protected override void RareUpdate(int count)
        {
            base.RareUpdate(count);

            ApplyBlood();

            RareUpdateTraits(count);
        }

        void RareUpdateTraits(int count)
        {
            // Backward loop so RemoveAt doesn't skip entries. A temporary trait expires once its
            // accumulated count reaches DisposeTime; counts of 3 and then 2 reach a DisposeTime of
            // 5 on the second update. The removal event fires after the trait is gone.
            for(int i = Traits.Count - 1; i >= 0; --i)
            {
                if (Traits[i].IsTemporary)
                {
                    string traitId = Traits[i].ID;
                    traitTimes[traitId] += count;

                    if (traitTimes[traitId] >= Traits[i].DisposeTime)
                    {
                        Traits.RemoveAt(i);
                        traitTimes.Remove(traitId);

                        Events.Actors.States.OnTraitRemoved.Invoke(traitId, this);
                    }
                }
            }
        }

        private void ApplyBlood()
        {
            // The blood amount is half the missing health fraction: 40 percent health gives 0.5 *
            // 0.6 = 0.3, and full health gives 0.
            var percentage = (float)Health / HealthMax;

            if (unitDirt != null)
            {
                unitDirt.SetDirt(UnitDirt.DirtTypes.Blood, 0.5f * (1 - percentage));
            }
        }

        protected override bool ShouldGetMudThisSecond
        {
            get
            {
                // The actor must be faster than 1 and not inside a non-human actor.
                return
                CurrentSpeed > 1f
                   && (ActorContaining == null || ActorContaining is ActorHuman);
            }
        }

        public override bool CanMove()
        {
            return true;
        }

        public string ToStringShort()
        {
            return textRepresentationShort;
        }

        public string ToStringVeryShort()
        {
            return textRepresentationVeryShort;
        }

        public override string ToString()
        {
            return textRepresentation ?? base.ToString();
        }

        string textRepresentation;
        string textRepresentationShort;
        string textRepresentationVeryShort;

        public void SetData(string firstName, string surname, Sprite face, string description, Race race, List<ActorTrait> traits, string additionalInfoOverride = null, string additionalInfoOverrideShort = null, int forcedBirthday = -1, bool vipSpawn = false)
        {
            FirstName = firstName;
            LastName = surname;

            // isSpecial is true for every job except enemy_soldier, and for a VIP spawn. Other
            // actors keep only the first name and get no traits, biography or preference.
            bool isSpecial = !IsJob("enemy_soldier") || vipSpawn;
            if(isSpecial)
            {
                textRepresentationShort = string.Format("{0} {1}", firstName, surname);
                // The very short form needs a non-empty first name: an initial, a period, a space
                // and the surname.
                textRepresentationVeryShort = string.Format("{0}. {1}", firstName.Substring(0, 1), surname);
            }
            else
            {
                textRepresentationShort = textRepresentationVeryShort = firstName;
            }

            string actorJob = GameData.Units[Job].id_no_tier;

            // Traits are copied from the given list, not shared with it.
            Traits.Clear();
            if (isSpecial && traits != null)
            {
                if (traits.Count > 0)
                {
                    Traits.AddRange(traits);
                }
            }

            if (isSpecial)
            {
                InitializeAdInformation(additionalInfoOverride, additionalInfoOverrideShort, Traits);
                // The forced birthday overrides what the manager produced; -1 means none, so 0 is
                // a valid day.
                if (forcedBirthday > -1)
                {
                    additionalInf["ad_birthday"] = forcedBirthday;
                }

                textRepresentation = string.Format("{0}, {1}", textRepresentationShort, GameData.Lang[actorJob]);
            }
            else
            {
                textRepresentation = firstName;
            }

            Face = face;
            DescriptionLockit = description;
            Description = string.IsNullOrEmpty(description) ? "" : GameData.Lang[description];

            ActorRace = race;
            if(isSpecial)
            {
                GenerateWorkerPreference();
            }

            if(IsJob("soldier"))
            {
                GenerateCompositeFaceSeed();
            }
        }

        public int GetAge()
        {
            // The stored day count becomes minutes for the year lookup. One is always subtracted,
            // whatever the month and day, so current year 1917 and birth year 1898 give 18.
            return DayTimeController.Year - RealTimeUtility.GetYear(additionalInf["ad_birthday"] * RealTimeUtility.DayToMinutes, true) - 1;
        }

				public string GetDateOfAddInf(bool isShort, string addInfKey)
        {
            // Fills day, month name (short if asked) and year of a day-count entry; the key must
            // exist in additionalInf.
            string finalText = GameData.Lang[ADDINF_DATE];
            int time = additionalInf[addInfKey] * RealTimeUtility.DayToMinutes;

            return finalText.Replace("{day}", RealTimeUtility.GetDay(time).ToString())
                .Replace("{month}", RealTimeUtility.GetElaborateMonth(time, isShort))
                .Replace("{year}", RealTimeUtility.GetYear(time, true).ToString());
        }

        public bool HasBirthday()
        {
            int time = additionalInf["ad_birthday"] * RealTimeUtility.DayToMinutes;
            // The year is ignored; only month and day must match the game calendar.
            return DayTimeController.Month == RealTimeUtility.GetMonth(time) && DayTimeController.Day == RealTimeUtility.GetDay(time);
        }

        protected override void InitialiseStats()
        {
            base.InitialiseStats();

            // Health 100 and energy 10 in stat units, and energy can drop to -50. The energy
            // maximum gains the energy_pool_size effects of the traits present now; AddTrait and
            // RemoveTrait adjust it later.
            stats[0].maxValue = stats[0].restValue = 100 * STAT_RESOLUTION;

            stats[0].resistStat = "hp_depletion_resistance";

            stats[1].maxValue = stats[1].restValue = 10 * STAT_RESOLUTION;
            stats[1].minValue = -50 * STAT_RESOLUTION;

            foreach (ActorTrait trait in Traits)
            {
                if (trait.ContainEffect("energy_pool_size", ActorTrait.EffectPurpose.Neutral))
                    stats[1].maxValue += (int)trait.GetEffectValue("energy_pool_size", ActorTrait.EffectPurpose.Neutral);
            }
        }

        public override void ResetStats()
        {
            base.ResetStats();
            if(UnitOutline)
            {
                UnitOutline.Toggled = !BlockVisualAids;
            }
            // Voice type is 0 or 1, and sight range comes from the unit's main weapon.
            SetParamModifier("voiceType", UnityEngine.Random.Range(0, 2));
            LineOfSight.Range = GameData.Weapons[GameData.Units[Job].main_weapon].range_float;
        }

        ActorFootstepSoundsController _footsteps;
        AnimationObjectToggler _animationObjects;


        Renderer[] _renderers;

        protected override void SetAnimatorSpeedValue()
        {
            float lerp = Movement.SpeedAnimationLerp;
            if (_simulatedMovementLastFrame)
            {
                _simulatedMovementLastFrame = false;

                // Lerping 0.0 - 1.0 will always fully use the running animation if moving through
                // simulation code, but this makes it look like they're running in place halfway
                // through the lerp, so just don't do that
                lerp = 1.0f;
            }

            // ForceWalking halves the normalized speed, so at full speed the blend value is 0.5.
            if (ForceWalking)
            {
                Animator.SetFloat(ActorMovable._animatorSpeedHash, CurrentSpeed / MaxSpeed / 2);
            }
            else
            {
                Animator.SetFloat(ActorMovable._animatorSpeedHash, lerp);
            }

            // A standing actor gets a playback rate of 1 instead of the lerp value.
            if (Mathf.Approximately(CurrentSpeed, 0f))
            {
                Animator.SetFloat(ActorMovable._animatorMovementSpeedHash, 1f);
            }
            else
            {
                Animator.SetFloat(ActorMovable._animatorMovementSpeedHash, lerp);
            }
        }

        /// <summary>
        /// Copies both speed values from another actor's animator so the two play in step.
        /// </summary>
        public void SetSideAnimatorSpeedValue(Actor mainActor)
        {
            Animator.SetFloat(ActorMovable._animatorSpeedHash, mainActor.Animator.GetFloat(ActorMovable._animatorSpeedHash));
            Animator.SetFloat(ActorMovable._animatorMovementSpeedHash, mainActor.Animator.GetFloat(ActorMovable._animatorMovementSpeedHash));
        }

        public void ResetAnimator()
        {
            // The cached data is reset before being applied, so no stored state from an earlier
            // hide carries over; Play runs only while the animator is active in the hierarchy.
            _cachedAnimatorData.ResetData();
            _cachedAnimatorData.SetData(Animator, false);

            SetMovementType();
            if (Animator.gameObject.activeInHierarchy)
            {
                Animator.Play("Movement");
            }
        }

        public void OnEnterHolder(ActorHolder holder)
        {
            ActorContaining = holder.Actor;

            HolderSlot slot = holder.GetActorsSlot(this);
            // The outline is hidden in slots that show no actor icon, unless the slot forces it.
            if (UnitOutline && slot && !slot.ShowActorIcon && !slot.ForceShowOutline)
            {
                UnitOutline.Toggled = false;
            }

            // Workspace traits refresh only for building holders, and only when the actor isn't on
            // break.
            if (!IsOnBreak && holder.Building)
            {
                var sideData = GetSideData<ActorSideDataWorker>();
                if (sideData)
                {
                    sideData.RefreshTraitsFromActor(this, false);
                }
            }
        }

        public void OnLeaveHolder(ActorHolder holder)
        {
            if (ActorContaining != holder.Actor)
            {
                // This can be called during scene unload, in which case we end up removing the actor we were just
                // placed INTO because of deinit scripts running after the initialize scripts

                // No need to perform the next steps if this is the case
                return;
            }

            ActorContaining = null;

            if (UnitOutline)
            {
                UnitOutline.Toggled = !BlockVisualAids;
            }

            if(holder.Building == null)
            {
                return;
            }

            var sideData = GetSideData<ActorSideDataWorker>();
            if (sideData)
            {
                sideData.RefreshTraitsFromActor(this, IsOnBreak);
            }
        }

        public override void OnParamChanged(string param, float value)
        {
            base.OnParamChanged(param, value);

            if (GameSave.LoadPending)
                return;

            // Fires each time the param is set above 0.5, whether or not the actor was already
            // civilian; skipped while loading.
            if (param == "ConsideredCivilian" && value > 0.5f)
            {
                Events.Actors.States.OnMadeCivilian.Invoke(this);
            }
        }

        public bool IsHealthy()
        {
            if (HasNegativeStates())
                return false;

            if (Health < HealthMax)
                return false;

            if (HasState("cadaver"))
                return false;

            return true;
        }

        public bool UnhealthyOrInRehab
        {
            get { return !IsHealthy() || HasState("rehab"); }
        }

        protected override void ApplyStatChanges()
        {
            base.ApplyStatChanges ();
        }

        protected override void OnStatesChanged(string newState = "")
        {
            base.OnStatesChanged(newState);

            // Runs when a non-disease injury arrives as the actor's only healable state, that is,
            // its first wound. All behaviours are cleared until idle and movement stops. The lying
            // animation plays unless the actor is in a holder slot that isn't outside.
            if (GameData.Injuries.HasKey(newState) && newState != "disease_1" && newState != "disease_2" && CountHealableStates() == 1)
            {
                while (!IsIdle)
                {
                    ClearAndDisposeBehaviour();
                }

                StopMoving();

                if (Animator)
                {
                    if (ActorContaining == null || ActorContaining.Holder.GetActorsSlot(this) == null || ActorContaining.Holder.GetActorsSlot(this).IsOutside)
                    {
                        Animator.SetBool(ActorMovable._lyingAnimationHash, true);
                    }
                }

                // Keeps the very first wound id; later wounds don't overwrite it.
                if (stringParams.ContainsKey(PERSONAL_PARAM_CACHED_WOUND))
                    return;

                stringParams[PERSONAL_PARAM_CACHED_WOUND] = newState;
            }

        }

        /// <summary>
        /// Unknown or incompatible traits are ignored. Temporary ones start timing at 0, and the
        /// energy maximum takes the trait's pool bonus.
        /// </summary>
        public void AddTrait(string traitID)
        {
            var trait = ActorTraitManager.Instance[traitID];
            if(trait == null)
            {
                return;
            }

            if (!ActorTraitManager.CheckCompatibility(trait, Traits, Job))
            {
                return;
            }

            Traits.Add(trait);
            if (trait.IsTemporary)
            {
                traitTimes.Add(traitID, 0);
            }

            Events.Actors.States.OnTraitAdded.Invoke(trait.ID, this);

            if (trait.ContainEffect("energy_pool_size", ActorTrait.EffectPurpose.Neutral))
                stats[1].maxValue += (int)trait.GetEffectValue("energy_pool_size", ActorTrait.EffectPurpose.Neutral);

        }

        public void RemoveTrait(string traitID)
        {
            var trait = ActorTraitManager.Instance[traitID];
            if(trait == null)
            {
                return;
            }

            Traits.Remove(trait);
            if (trait.IsTemporary)
            {
                traitTimes.Remove(traitID);
            }

            Events.Actors.States.OnTraitRemoved.Invoke(traitID, this);

            if (trait.ContainEffect("energy_pool_size", ActorTrait.EffectPurpose.Neutral))
                stats[1].maxValue -= (int)trait.GetEffectValue("energy_pool_size", ActorTrait.EffectPurpose.Neutral);

        }

        public int CountTraitsWithType(ActorTrait.TraitType type)
        {
            int res = 0;

            for(int i = 0; i < Traits.Count; ++i)
            {
                if (Traits[i].Type == type) ++res;
            }

            return res;
        }

        /// <summary>
        /// Checks one direction: whether any of this actor's traits lists one of the other actor's
        /// traits as incompatible.
        /// </summary>
        public bool HasTraitConflict(ActorHuman otherActor)
        {
            foreach (ActorTrait myTrait in Traits)
            {
                foreach (string conflictTraitID in myTrait.IncompatibleTraits)
                {
                    foreach (ActorTrait otherTrait in otherActor.Traits)
                    {
                        if (otherTrait.ID == conflictTraitID) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Needs a healable state, as its result is used without a check.
        /// </summary>
        public void ForceDeteriorateWound() {
            GetFirstHealableState().ResetDeteriorationTime();
        }

        /// <summary>
        /// Combines the base parameter with trait effects. Traits tied to a building are skipped
        /// for an engineer assigned to such a building without a task type. Every other trait
        /// contributes its value for the current coworker count.
        /// </summary>
        public override float GetParam(string param)
        {
            float traitParam = 0f;

            // A human with workspace assignment needs to check for global and local bounds in the context of their assignment
            ActorSideDataWorker workerSideData = GetSideData<ActorSideDataWorker>();

            // Pull coworkers count from its special dict
            float coworkersCount;
            paramModifiers.TryGetValue("CoworkersCount", out coworkersCount);

            if (Traits != null)
            {
                float paramFromTrait;
                for (int i = 0; i < Traits.Count; ++i)
                {
                    if (Traits[i].RelatedBuilding != null && workerSideData != null)
                    {
                        // If the building parameter is set, check if the main context matches (if it doesn't, don't count local effects)
                        if (Traits[i].RelatedBuilding.Contains(workerSideData.AssignedBuildingType) && JobNoTier == "engineer" && string.IsNullOrEmpty(workerSideData.AssignedTaskType))
                        {
                            continue;
                        }

                        paramFromTrait = Traits[i].GetEffectValueForType(param, (int)coworkersCount);
                    }
                    else
                    {
                        // If the building parameter is empty, count all effects
                        paramFromTrait = Traits[i].GetEffectValueForType(param, (int)coworkersCount);
                    }

                    // Zero values count as absent: the first non-zero trait value starts the
                    // product and later zeros become 1. Values 0, 1.2, 0 and 0.5 give 1.2 * 0.5 =
                    // 0.6.
                    if (!Mathf.Approximately(traitParam, 0f))
                    {
                        if (Mathf.Approximately(paramFromTrait, 0f))
                        {
                            // Coerce ineffective traits to neutral multiplier to prevent actors from being unable to work
                            // if they have an ineffective trait
                            paramFromTrait = 1f;
                        }

                        traitParam *= paramFromTrait;
                    }
                    else
                    {
                        traitParam = paramFromTrait;
                    }
                }
            }

            float paramFromActorParams = base.GetParam(param);
            // With no trait effect, the base value is returned untouched. Otherwise a zero base
            // becomes 1, so with a trait product of 0.6 a base of 0 gives 0.6 and a base of 2
            // gives 1.2.
            if (Mathf.Approximately(traitParam, 0f))
            {
                return paramFromActorParams;
            }

            if (Mathf.Approximately(paramFromActorParams, 0f))
            {
                // Coerce ineffective staff preferences to neutral multiplier to prevent actors from being unable to work
                // if they have an ineffective preference
                paramFromActorParams = 1f;
            }

            return paramFromActorParams * traitParam;
        }

        // Trait checking
        public bool CheckContainTrait(string traitId)
        {
            foreach (ActorTrait trait in Traits)
            {
                if (trait.ID == traitId)
                {
                    return true;
                }
            }

            return false;
        }

        public bool CheckContainTraits(string[] traitsId)
        {
            // True if any of the given ids is present.
            foreach (string traitId in traitsId)
            {
                foreach (ActorTrait trait in Traits)
                {
                    if (trait.ID == traitId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private int CalculateSeed()
        {
            // XOR of the name hash and the instance ID, made non-negative.
            return Mathf.Abs(ToStringShort().GetHashCode() ^ GetInstanceID().GetHashCode());
        }

        /// <summary>
        /// The choice depends only on RandomSeed. Physical wounds pick arm, leg, torso or head by
        /// seed % 4, chemical wounds hit the torso and all others the head, and seed parity then
        /// picks the side. Seed 13 gives 13 % 4 = 1, a leg, and being odd LegL. For model swaps,
        /// unless to_be_disabled is set, arms and legs become Torso. The healable state is read
        /// without a check once negative states exist.
        /// </summary>
        public Limb GetWoundedLimb(bool forModelSwap = false)
        {
            if (!HasNegativeStates())
            {
                return Limb.Invalid;
            }

            int seed = RandomSeed;
            string wound = GetFirstHealableState().StateID;
            string limbString;
            var injury = GameData.Injuries[wound];
            switch (injury.type)
            {
                case "physical":
                    limbString = "ALTH";
                    break;
                case "chemical":
                    limbString = "T";
                    break;
                default:
                    limbString = "H";
                    break;
            }

            char limb = limbString[0];
            if (limbString.Length > 1)
            {
                limb = limbString[seed % limbString.Length];
            }

            Limb limbOutput = Limb.Invalid;

            switch (limb)
            {
                case 'A':
                    limbOutput = (seed % 2 == 0) ? Limb.ArmL : Limb.ArmR;
                    break;
                case 'L':
                    limbOutput = (seed % 2 == 0) ? Limb.LegR : Limb.LegL;
                    break;
                case 'T':
                    limbOutput = Limb.Torso;
                    break;
                case 'H':
                    limbOutput = Limb.Head;
                    break;
            }

            if (forModelSwap && (int)GetParam("to_be_disabled") == 0)
            {
                if (limbOutput != Limb.Torso && limbOutput != Limb.Head)
                {
                    limbOutput = Limb.Torso;
                }
            }

            return limbOutput;
        }

        public bool IsContainedWithinActor(Actor actor)
        {
            return ActorContaining == actor;
        }

        public void ToggleRenderers(bool state)
        {
            // Includes renderers that were inactive when Awake cached them.
            for (int i = 0; i < _renderers.Length; i++)
            {
                _renderers[i].enabled = state;
            }
        }

        public void RecalculateLuck()
        {
            // The constants load once, on first use, and are shared by all actors.
            if (MISS_LUCK_LOG_BASE < 0)
            {
                // Cache values
                MISS_LUCK_LOG_BASE = GameConsts.Float("miss_luck_log_base");
                MISS_LUCK_MIN = GameConsts.Int("miss_luck_min");
                MISS_LUCK_MAX = GameConsts.Int("miss_luck_max");
            }

            // Takes the logarithm base (1 - miss_luck_log_base) of a draw / 100 from the shared
            // luck deck, scales it by 100 * base and clamps it to miss_luck_min..max. With base
            // 0.1, a draw of 50 gives log0.9(0.5) ≈ 6.58, then 65.8, truncated to 65 before
            // clamping.
            float log = Mathf.Log(GetSeedDeck().Next() * 0.01f, 1 - MISS_LUCK_LOG_BASE);
            int modifier = Mathf.Clamp((int)(100f * MISS_LUCK_LOG_BASE * log), MISS_LUCK_MIN, MISS_LUCK_MAX);
            SetParamModifier("miss_luck", modifier);
        }

        /// <summary>
        /// -1 marks the constants as not loaded yet.
        /// </summary>
        static float MISS_LUCK_LOG_BASE = -1f;
        static int MISS_LUCK_MIN = -1;
        static int MISS_LUCK_MAX = -1;

        /// <summary>
        /// One deck per run lives in the shared cache and is created and registered on first use;
        /// GetEfficiencyDeck follows the same pattern.
        /// </summary>
        private static RandomDeck<int> GetSeedDeck()
        {
            var cache = Singleton<RandomDecksCache>.Instance;
            if (!cache.IsRegistered(LuckSeedDeck))
            {
                RandomDeck<int> seedDeck = new RandomDeck<int>(RandomDeckUtilities.CreateRange(100));
                cache.Register(LuckSeedDeck, seedDeck);
                return seedDeck;
            }
            else
            {
                return cache.GetDeck<RandomDeck<int>>(LuckSeedDeck);
            }
        }


        /// <summary>
        /// Applies the wounded blend shape at full weight on the new model after the base swap.
        /// </summary>
        public override void ReplaceModel(PoolableObject newModelPoolable)
        {
            base.ReplaceModel(newModelPoolable);

            if (newModelPoolable != null)
            {
                SetBlendShapeForWounded(100, newModelPoolable.GetComponentInChildren<SkinnedMeshRenderer>());
            }

        }

        public override void RestoreOriginalModel()
        {
            // The replacement's blend shape is reset before the base call, while ReplacementModel
            // still refers to it.
            if (ReplacementModel != null)
            {
                SetBlendShapeForWounded(0, ReplacementModel.GetComponentInChildren<SkinnedMeshRenderer>());
            }
            base.RestoreOriginalModel();
        }

        /// <summary>
        /// Only blend shape 0 is touched. A weight of 0 is always applied; a non-zero weight only
        /// to living wounded actors.
        /// </summary>
        public void SetBlendShapeForWounded(int value, SkinnedMeshRenderer render)
        {
            if (render == null)
            {
                return;
            }
            if (render.sharedMesh.blendShapeCount >= 1)
            {
                if (value == 0)
                {
                    render.SetBlendShapeWeight(0, (float)value);
                }
                else
                {
                    if (!IsHealthy() && !HasState("cadaver"))
                    {
                        render.SetBlendShapeWeight(0, (float)value);
                    }
                }
            }
        }

        private static RandomDeck<int> GetEfficiencyDeck()
        {
            var cache = Singleton<RandomDecksCache>.Instance;
            if (!cache.IsRegistered(EfficiencyDeck))
            {
                RandomDeck<int> efficiencyDeck = new RandomDeck<int>(RandomDeckUtilities.CreateRange(100));
                cache.Register(EfficiencyDeck, efficiencyDeck);
                return efficiencyDeck;
            }
            else
            {
                return cache.GetDeck<RandomDeck<int>>(EfficiencyDeck);
            }
        }

        public override void LerpTo(Vector3 start, Vector3 end)
        {
            base.LerpTo(start, end);
            // Makes the next animator update use the full run blend.
            _simulatedMovementLastFrame = true;
        }

        public int GetMoraleModifier(string key)
        {
            return GetMoraleModifier(GameData.Morale[key]);
        }

        /// <summary>
        /// Reads the modifier from the owning player's morale data.
        /// </summary>
        public int GetMoraleModifier(GameData.DataRow_Morale dataRow)
        {
            var player = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
            return player.Metadata.GetMoraleModifier(dataRow);
        }

        /// <summary>
        /// Only energy losses are scaled, by the morale modifier as a percentage and by
        /// energy_cost, with 0 counting as 1. energy_cost_incremental_tier times the job building's
        /// upgrade tier plus one is added to the cost, and engineers use engineering_depot. A
        /// change of -100 with modifier 150, cost 1, incremental 0.5 and tier 1 gives a cost of 1 +
        /// 0.5 * 2 = 2, then -100 * 1.5 * 2 = -300. The cast truncates toward zero, and everything
        /// else goes to the base.
        /// </summary>
        protected override int ModifyStatChangeAmount(int stat, int changeAmount)
        {
            if(stat == 1 && changeAmount < 0)
            {
                float mMod = GetMoraleModifier(GameData.Morale.energy_depletion);
                float energyCost = GetParam("energy_cost");
                
                energyCost = Mathf.Approximately(energyCost, 0f) ? 1f : energyCost;

                float incrementalTier = GetParam("energy_cost_incremental_tier");
                if (incrementalTier > 0)
                {
                    var playerAgent = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
                    BuildingRoom selectedBuilding = null;
                    if(JobNoTier == "engineer")
                    {
                        selectedBuilding = playerAgent.Actors.FindBuildingRoom("engineering_depot");
                    }
                    else
                    {
                        selectedBuilding = playerAgent.Actors.FindBuildingRoom(GameData.Units[Job].default_building);
                    }

                    if (selectedBuilding)
                        incrementalTier *= (selectedBuilding.UpgradeTier + 1);
                    energyCost += incrementalTier;
                }
                
                changeAmount = (int)(changeAmount * (mMod / 100f) * energyCost);
                return changeAmount;
            }

            return base.ModifyStatChangeAmount(stat, changeAmount);
        }

        void GenerateCompositeFaceSeed()
        {
            // A random int stored as text; Random.Range excludes int.MaxValue.
            SetStringParam("FaceRand", UnityEngine.Random.Range(int.MinValue, int.MaxValue).ToString());
        }

        /// <summary>
        /// Picks a random preference among those whose jobs list matches this actor, and a random
        /// context value, or "" when the preference has none; AssignmentMoraleAwarded is reset.
        /// With no match, the stored preference params keep their old values and only the text
        /// cache is cleared.
        /// </summary>
        public void GenerateWorkerPreference()
        {
            ClearWorkerPreferenceString();

            var units = ObjectPool.GetFromGenericPool<List<string>>();

            foreach (string preferenceKey in GameData.WorkerPreferences.Keys)
            {
                string[] jobs = GameData.WorkerPreferences[preferenceKey].jobs_cell;
                bool isSameType = false;
                foreach (string job in jobs)
                {
                    if (IsJob(job))
                    {
                        isSameType = true;
                    }
                }

                if (isSameType)
                {
                    units.Add(preferenceKey);
                }
            }

            if (units.Count > 0)
            {
                string workerPreference = units[UnityEngine.Random.Range(0, units.Count)];
                SetStringParam("WorkerPreference", workerPreference);
                SetParamModifier("AssignmentMoraleAwarded", 0);
                string[] preferenceContent = GameData.WorkerPreferences[workerPreference].context_cell;
                if (preferenceContent.Length == 0)
                {
                    SetStringParam("WorkerPreferenceContent", "");
                }
                else
                {
                    SetStringParam("WorkerPreferenceContent", preferenceContent[UnityEngine.Random.Range(0, preferenceContent.Length)]);
                }
            }

            ObjectPool.ReturnToGenericPool<List<string>>(units);
        }

        public void ClearWorkerPreferenceString()
        {
            _preferenceString = null;
        }

    }
}
