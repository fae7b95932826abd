/*
 * Fills one pooled history row. It writes the entry's time as hours and minutes into the date
 * text. It then picks a localized template by the entry key and fills its placeholders with the
 * entry's member name, its injury name and a second localized string. AssignPoolable stores the
 * PoolableObject that the row exposes through Poolable.
 */
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// Class representing single history entry.
    /// </summary>
    public class HistoryElement : MonoBehaviour, IAutoPoolable
    {
        // Fields
        [SerializeField] private TMP_Text historyDate;
        [SerializeField] private TextFormattable historyDescription;

        // Properties
        public TMP_Text Date => historyDate;
        public TextFormattable Description => historyDescription;

        public PoolableObject Poolable { get; private set; }

        // Methods
        /// <summary>
        /// Method assigns data from history to UI.
        /// </summary>
        public void AssingData(Actor.HistoryEntry episode)
        {
            RealTimeUtility.FillTimestampIntoTMPText(Date, episode.date, RealTimeUtility.StampBuilderType.OnlyHoursAndMinutes);
            string entryKey = episode.entryKey;
            string additionalKey = episode.additionalEntryKey;
            // The generic disease key is refined only once player 0's "diseaseUncovered" metadata
            // equals 1. After that, injuryKey "disease_1" or "disease_2" picks its own text, and
            // any other injury key keeps the generic text.
            if (entryKey == "actor_history_admission_disease")
            {
                if ((PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata["diseaseUncovered"] != 1)
                {
                    entryKey = "actor_history_admission_disease";
                }
                else if (episode.injuryKey == "disease_1")
                {
                    entryKey = "actor_history_admission_disease_1";
                }
                else if (episode.injuryKey == "disease_2")
                {
                    entryKey = "actor_history_admission_disease_2";
                }
            }

            string description = GameData.Lang[entryKey];
            if (description.Contains("{historyMember}"))
            {
                description = description.Replace("{historyMember}", episode.historyMemberName);
            }

            // When injuryName is null or empty, the "{injury}" placeholder stays in the displayed
            // text as written.
            if (description.Contains("{injury}") && !string.IsNullOrEmpty(episode.injuryName))
            {
                description = description.Replace("{injury}", episode.injuryName);
            }

            // additionalEntryKey is looked up only when the template contains "{0}", so entries
            // without that placeholder never touch it.
            if (description.Contains("{0}"))
            {
                string additionalString = GameData.Lang[additionalKey];
                description = description.Replace("{0}", additionalString);
            }

            Description.SetText(description);
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
