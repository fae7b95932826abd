/*
 * Gives the sprite and sound for a character in a given mood, from data set up on a singleton
 * asset. A query names a character and a mood and gets back the face or body sprite plus one sound
 * event picked at random. Both lookups are linear scans that return the first exact string match.
 */
using System;
using Base;
using UnityEngine;
using Object = System.Object;
using Random = UnityEngine.Random;

namespace FieldHospital {

    [CreateAssetMenu(fileName = "CharacterMoodHolder", menuName = "Singleton/CharacterMoodHolder")] 
    public class CharacterMoodHolder : ScriptableSingleton<CharacterMoodHolder> {

        [Serializable]
        private class MoodInstance {
            public string   moodType;
            public Sprite   sprite;
            public Sprite   bodySprite;
            public string[] soundEvents;
        }

        [Serializable]
        private class CharacterInstance {
            public string         character;
            public MoodInstance[] moods;

            /// <summary>
            /// Exact, case-sensitive comparison. Returns null when no mood matches.
            /// </summary>
            public MoodInstance FindMood(string mood) {
                for (int i = 0; i < moods.Length; ++i) {
                    if (moods[i].moodType == mood) {
                        return moods[i];
                    }
                }

                return null;
            }
        }
        
        [SerializeField] private CharacterInstance[] characterMoods;

        /// <summary>
        /// Returns false, with both outputs null, when the character or the mood is missing. It
        /// returns true otherwise, even if the chosen sprite is unset. body picks bodySprite
        /// instead of sprite.
        /// </summary>
        public static bool GetCharacterMoodData(string character, string mood, bool body, out Sprite sprite, out string soundEvent) {
            var ch = Instance.FindCharacter(character);
            if (ch == null) {
                sprite = null;
                soundEvent = null;
                return false;
            }

            var m = ch.FindMood(mood);
            if (m == null) {
                sprite = null;
                soundEvent = null;
                return false;
            }

            sprite = body ? m.bodySprite : m.sprite;
            if (m.soundEvents.Length > 0) {
                // The integer Random.Range excludes its upper bound, so any index from 0 to
                // Length-1 can come up with equal chance.
                soundEvent = m.soundEvents[Random.Range(0, m.soundEvents.Length)];
            } else {
                // A mood with no sound events still counts as found, with a null sound.
                soundEvent = null;
            }

            return true;
        }

        private CharacterInstance FindCharacter(string character) {
            for (int i = 0; i < characterMoods.Length; ++i) {
                if (characterMoods[i].character == character) {
                    return characterMoods[i];
                }
            }

            return null;
        }
    }

}
