/*
 * Keeps named integer player stats in a dictionary, and a key that was never written reads as 0.
 * Every write through the indexer raises OnMetaParamChange. The "globalMorale" key is reshaped on
 * write: after the first write a change is scaled by how far morale sits from the edge it is
 * moving toward, the result is clamped to 0..1000, and crossings trigger an achievement, a
 * low-morale prompt, feedback sounds and an FMOD parameter. GetMoraleTreshold maps morale to one
 * of five bands, and GetMoraleModifier uses that band to pick a column from a morale data row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class PlayerMetadataContainer : Base.ICommunicateCallback
    {
        /// <summary>
        /// Prompt key passed to the center-prompt builder when morale drops below the low
        /// threshold.
        /// </summary>
        private static string LOW_MORALE_COMMUNICATE = "Communicate_LowMorale";

        public enum MoraleTreshold
        {
            DepressinglyLow,
            Low,
            Average,
            High,
            ExceptionallyHigh
        }
        Dictionary<string, int> _data;

        /// <summary>
        /// Assigned just before Communicate.OnIssue(this), so whoever handles the issue reads the
        /// prompt from this object.
        /// </summary>
        public Base.CallbackParam Param { get; private set; }
        PlayerAgent player;

        float initialAvgMoraleSoundDelay;
        bool initialMoraleSet = false;

        public void OnCallback(string marker)
        {
            
        }

        public PlayerMetadataContainer(PlayerAgent player)
        {
            this.player = player;
            _data = new Dictionary<string, int>(100);

            // Morale sounds are held back until 20 seconds of game time after construction.
            initialAvgMoraleSoundDelay = Time.time + 20f;

            // Seeded at construction, so this key is present (HasKey true) even before any write.
            _data["combatPowerModifier"] = Base.GameConsts.Int("actor_stat_resolution");
        }

        public int this[string val]
        {
            get
            {
                // On a missing key TryGetValue leaves value at 0, so reading an unknown stat
                // returns 0 instead of throwing.
                _data.TryGetValue(val, out var value);

                return value;
            }
            set
            {
                if(val == "globalMorale")
                {
                    var lastValue = this[val];
                    var delta = value - lastValue;

                    // The first morale write is stored unscaled, only clamped; every later write
                    // is scaled.
                    if(initialMoraleSet)
                    {
                        // Gains shrink as morale rises and losses shrink as it falls. Example:
                        // last 800, new 900 gives delta 100, tresh 1500-800=700, delta
                        // 100*700/1000=70, result 870. Last 200, new 100 gives delta -100, tresh
                        // 700, delta -70, result 130. Integer division truncates toward zero.
                        int tresh = delta < 0 ? lastValue + 500 : 1500 - lastValue;
                        delta = (delta * tresh) / 1000;
                    }
                    else
                    {
                        initialMoraleSet = true;
                    }

                    value = Mathf.Clamp(lastValue + delta, 0, 1000);

                    if (lastValue != value)
                    {
                        if (value >= 950)
                        {
                            Base.AchievementManager.UnlockAchievement("achievement_29");
                        }

                        int lowMoraleTreshold = Base.GameConsts.Int("low_morale_treshold");
                        // Both comparisons are strict: the prompt fires only when morale goes from
                        // above the threshold to below it, not when it lands exactly on it.
                        if(lastValue > lowMoraleTreshold && value < lowMoraleTreshold)
                        {
                            Param = CallbackParamBuilder.Prepare.PromptCenter(LOW_MORALE_COMMUNICATE).Create();
                            Base.Events.Generic.Communicate.OnIssue(this);
                        }

                        // Integer division by 5 groups morale into steps of 5, so 502 to 504 plays
                        // nothing while 504 to 506 plays the increase sound.
                        if (initialAvgMoraleSoundDelay < Time.time && value / 5 != lastValue / 5)
                        {
                            if (value > lastValue)
                            {
                                SceneAudioManager.Play2DSound("FB_Morale_Inc");
                            }
                            else
                            {
                                SceneAudioManager.Play2DSound("FB_Morale_Dec");
                            }
                        }

                        // Integer division maps the 0..1000 morale range onto 0..100 for the FMOD
                        // parameter.
                        FMODUnity.RuntimeManager.StudioSystem.setParameterByName("MoraleLvl", value / 10);
                    }
                }


                // For morale the stored value is the scaled and clamped one; other keys are stored
                // as given. The change event fires on every write, even when nothing changed.
                _data[val] = value;
                Events.Player.State.OnMetaParamChange.Invoke(val);
            }
        }

        public bool HasKey(string key)
        {
            return _data.ContainsKey(key);
        }

        public void GetDataForSerialization(out Base.StringIntPair[] container)
        {
            container = Base.SpecificPairUtility.FromDictionary(_data);
        }

        public MoraleTreshold GetMoraleTreshold()
        {
            int morale = this["globalMorale"];

            // Bands: below 100, 100..299, 300..699, 700..899, and 900 or more.
            if (morale < 100)
                return MoraleTreshold.DepressinglyLow;

            if (morale < 300)
                return MoraleTreshold.Low;

            if (morale < 700)
                return MoraleTreshold.Average;

            if (morale < 900)
                return MoraleTreshold.High;

            return MoraleTreshold.ExceptionallyHigh;
        }

        public int GetMoraleModifier(string key)
        {
            // The key is looked up in GameData.Morale and the row goes to the overload below.
            return GetMoraleModifier(Base.GameData.Morale[key]);
        }

        public int GetMoraleModifier(Base.GameData.DataRow_Morale dataRow)
        {
            int mod;
            switch (GetMoraleTreshold())
            {
                case MoraleTreshold.DepressinglyLow:
                    mod = dataRow.depressingly_low_int;
                    break;
                case MoraleTreshold.Low:
                    mod = dataRow.low_int;
                    break;
                case MoraleTreshold.Average:
                    mod = dataRow.average_int;
                    break;
                case MoraleTreshold.High:
                    mod = dataRow.high_int;
                    break;
                case MoraleTreshold.ExceptionallyHigh:
                    mod = dataRow.exceptionally_high_int;
                    break;
                default:
                    mod = 0;
                    break;
            }

            // The row value is an offset from 100, e.g. low_int of -20 during Low morale returns
            // 80.
            return 100 + mod;
        }
    }
}
