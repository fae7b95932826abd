/*
 * Quest entry for tasks. AssignQuest clears the entry and fills in the timer, icon, extra text and
 * localized title, adding a prefix when a prefix key is given. It then sets up the location button
 * and stores the quest last.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDTask : HUDQuest
    {
        public string taskName;
        [SerializeField]
        private TMP_Text additionalData;

        public override void AssignQuest(GameEventQuest task)
        {
            // Disposing first lets a pooled or reused entry take a new task without keeping the
            // previous one's state.
            this.Dispose(null);
            this.SetQuestTime(task.QuestTimer);
            this.SetQuestIcon(task.Icon);
            this.additionalData.SetText(task.AdditionalData);
            this.taskName = task.QuestName;
            // With a prefix, both keys are localized and joined by one space; without one, only
            // the name key is shown.
            if (string.IsNullOrEmpty(task.QuestNamePrefix))
                this.questNameText.SetText(GameData.Lang[task.QuestName]);
            else
                this.questNameText.SetText(GameData.Lang[task.QuestNamePrefix] + " " + GameData.Lang[task.QuestName]);
            ((Component)this.questLocationButton).gameObject.SetActive(!string.IsNullOrEmpty(task.Location));
            this.GetLocation(task.Location);
            this.Quest = task;
        }
    }
}
