/*
 * Shows the main quest on the HUD in one of two modes: a GameEventQuest with its objective list,
 * or a MainQuestData entry with a translated title, description and time. Calls that arrive before
 * IsInitialized is true are stored and replayed from Awake once base.Awake has run.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDMainQuest : HUDQuest
    {
        // === COMPONENTS ===
        [SerializeField] private TMP_Text mainQuestDesc;

        /// <summary>
        /// Quest held until Awake can show it; null means nothing is pending.
        /// </summary>
        private GameEventQuest _queuedQuest;
        /// <summary>
        /// A struct cannot be null, so isQueued marks whether this holds pending data.
        /// </summary>
        private HUDMainQuestManager.MainQuestData _queuedQuestData;

        protected override void Awake()
        {
            base.Awake();

            if (_queuedQuest != null)
            {
                AssignQuest(_queuedQuest);
                _queuedQuest = null;
            }
            
            // Runs after the quest replay, so if both were queued, the description mode is what
            // stays on screen.
            if (_queuedQuestData.isQueued)
            {
                AssignQuestData(_queuedQuestData);
                _queuedQuestData.isQueued = false;
            }
        }

        public override void AssignQuest(GameEventQuest quest)
        {
            if (!IsInitialized)
            {
                _queuedQuest = quest;
                return;
            }
            
            questObjectives.gameObject.SetActive(true);
            mainQuestDesc.gameObject.SetActive(false);
            
            base.AssignQuest(quest);
        }

        public void AssignQuestData(HUDMainQuestManager.MainQuestData data)
        {
            // Clear objectives
            Dispose(null);
            
            // The objectives are cleared even when the data is only being queued.
            if (!IsInitialized)
            {
                _queuedQuestData = data;
                _queuedQuestData.isQueued = true;
                return;
            }
            
            mainQuestDesc.gameObject.SetActive(true);
            questObjectives.gameObject.SetActive(false);
            questLocationButton.gameObject.SetActive(false);
            
            SetQuestTime(data.time);

            // Title and description are keys into GameData.Lang, not display text.
            questNameText.SetText(GameData.Lang[data.title]);
            mainQuestDesc.SetText(GameData.Lang[data.description]);
        }

        public void Dispose()
        {
            
        }
    }
}
