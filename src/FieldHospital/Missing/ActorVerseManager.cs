using System.Collections.Generic;
using Base;

namespace FieldHospital
{
    // The voice lines a patient says at admission: verse keys (FMOD programmer sound keys) from the injury sheet,
    // columns verses_young / verses_old, looked up by injury type and tier.
    public class ActorVerseManager : Singleton<ActorVerseManager>
    {
        private readonly List<string[]> _matches = new List<string[]>();

        // The verses of an injury of this type and tier (of a random one when several match), or null when it has none.
        public string[] GetRandomVerse(string type, int tier, bool young)
        {
            _matches.Clear();
            foreach (string key in GameData.Injuries.Keys)
            {
                GameData.DataRow_Injuries row = GameData.Injuries[key];
                if (row.type != type || row.tier_int != tier)
                {
                    continue;
                }
                string[] verses = young ? row.verses_young_cell : row.verses_old_cell;
                if (verses != null && verses.Length > 0)
                {
                    _matches.Add(verses);
                }
            }
            if (_matches.Count == 0)
            {
                return null;
            }
            return _matches[UnityEngine.Random.Range(0, _matches.Count)];
        }
    }
}
