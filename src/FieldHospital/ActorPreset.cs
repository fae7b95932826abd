/*
 * Holds editor-set data for generating an actor: an age range, face sprites, name and surname
 * pools, and a race. The random getters pick from these arrays, and picked names are looked up in
 * GameData.Lang, falling back to the raw key when no translation exists. Faces are addressed by
 * their index in icons, and GetFaceId and GetFaceByID convert between sprite and index.
 */
using System;
using Base;
using UnityEngine;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "ActorPreset", menuName = "BL/Actor/Preset")]
    public class ActorPreset : ScriptableObject
    {
        private string _name;
        /// <summary>
        /// Caches the asset's name on first read; while the cached value is empty it is read again
        /// on every access.
        /// </summary>
        public string Name => string.IsNullOrEmpty(_name) ? _name = name : _name;

        [Header("Base age")]
        [SerializeField]
        private Vector2Int ageRange;
        [SerializeField]
        private Sprite[] icons;
        [SerializeField]
        private string[] availableNames;
        [SerializeField]
        private string[] availableSurnames;

        [SerializeField]
        private ActorHuman.Race race;

        /// <summary>
        /// An id outside the array gives null instead of throwing, so the -1 that GetFaceId returns
        /// for an unknown sprite maps back to null.
        /// </summary>
        public Sprite GetFaceByID(int id)
        {
            if (id >= 0 && id < icons.Length)
            {
                return icons[id];
            }
            return null;
        }

        public int GetFaceId(Sprite face)
        {
            return Array.IndexOf(icons, face);
        }

        public Sprite FindFaceByName(string name)
        {
            foreach (var sprite in icons)
            {
                if (sprite.name == name)
                {
                    return sprite;
                }
            }
            return null;
        }

        public int FacesCount => icons.Length;

        /// <summary>
        /// The integer overload of Random.Range excludes its maximum, so an ageRange of (20, 40)
        /// yields ages 20 through 39.
        /// </summary>
        public int RandomAge => UnityEngine.Random.Range(ageRange.x, ageRange.y);
        public Sprite RandomIcon => icons.Length != 0 ? icons[UnityEngine.Random.Range(0, icons.Length)] : null;

        public string RandomName
        {
            get
            {
                // An empty pool yields an empty string rather than a lookup.
                if (availableNames.Length == 0) return "";
                string allias = availableNames[UnityEngine.Random.Range(0, availableNames.Length)];
                if (GameData.Lang.TryGetValue(allias, out string lang))
                {
                    return lang;
                }
                return allias;
            }
        }

        public string RandomSurname
        {
            get
            {
                if (availableSurnames.Length == 0) return "";
                string allias = availableSurnames[UnityEngine.Random.Range(0, availableSurnames.Length)];
                if (GameData.Lang.TryGetValue(allias, out string lang))
                {
                    return lang;
                }
                return allias;
            }
        }

        public ActorHuman.Race Race => race;
    }
}
