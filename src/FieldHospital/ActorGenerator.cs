/*
 * A singleton asset that hands out randomized actor identity data and face sprites from named
 * presets, and maps face sprites to and from string IDs. Presets are found by a linear search on
 * Name. Face IDs come from a dictionary built lazily on the first ID query and kept for the
 * asset's lifetime, so presets edited afterwards are not reflected in it.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "ActorGenerator", menuName = "Singleton/ActorGenerator")]
    public class ActorGenerator : ScriptableSingleton<ActorGenerator>
    {
        [SerializeField]
        private ActorPreset[] presets;

        private Dictionary<string, Sprite> _faces;

        /// <summary>
        /// For an unknown preset this logs an error and assigns fixed fallback values, so every out
        /// parameter is always set.
        /// </summary>
        public static void GetRandomizedActorData(string preset, out string name, out string surname, out int age, out Sprite icon, out ActorHuman.Race race)
        {
            var p = Instance.FindPreset(preset);
            if (p == null)
            {
                Debug.LogError("No preset named " + preset + " found for actor creation!", Instance);
                age = 25;
                name = "Mike";
                surname = "Strange";
                icon = null;
                race = ActorHuman.Race.White;
                return;
            }

            age = p.RandomAge;
            name = p.RandomName;
            surname = p.RandomSurname;
            icon = p.RandomIcon;
            race = p.Race;
        }

        public static string GenerateRandomName(string preset)
        {
            var p = Instance.FindPreset(preset);
            if (p == null)
            {
                // An unknown preset yields an empty string rather than null.
                return "";
            }
            return p.RandomName + " " + p.RandomSurname;
        }

        /// <summary>
        /// Returns the first preset whose Name matches, so a later preset with the same Name is
        /// never reached.
        /// </summary>
        private ActorPreset FindPreset(string name)
        {
            for (int i = 0; i < presets.Length; i++)
            {
                if (presets[i].Name == name)
                {
                    return presets[i];
                }
            }
            return null;
        }

        public static Sprite GetRandomFace(string preset)
        {
            var p = Instance.FindPreset(preset);
            if (p == null)
            {
                return null;
            }
            return p.RandomIcon;
        }

        /// <summary>
        /// A reverse lookup that scans the dictionary values. A sprite belonging to no preset falls
        /// back to its own asset name, which FindFaceByID may not accept as a key.
        /// </summary>
        public static string FindFaceID(Sprite icon)
        {
            if (Instance._faces == null)
            {
                Instance.CreateFacesDatabase();
            }

            foreach (var face in Instance._faces)
            {
                if (face.Value == icon)
                {
                    return face.Key;
                }
            }
            return icon.name;
        }

        public static Sprite FindFaceByID(string id)
        {
            if (Instance._faces == null)
            {
                Instance.CreateFacesDatabase();
            }

            // A missing id leaves result at its default, so null is returned.
            Instance._faces.TryGetValue(id, out var result);
            return result;
        }

        public static Sprite FindFaceByName(string name)
        {
            foreach (var preset in Instance.presets)
            {
                var result = preset.FindFaceByName(name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys join preset.name and the face index, so preset "X" at index 2 gives "X_2". A
        /// repeated key is overwritten by the later preset.
        /// </summary>
        private void CreateFacesDatabase()
        {
            _faces = new Dictionary<string, Sprite>();
            foreach (var preset in presets)
            {
                for (int i = 0; i < preset.FacesCount; i++)
                {
                    _faces[string.Format("{0}_{1}", preset.name, i)] = preset.GetFaceByID(i);
                }
            }
        }
    }
}
