/*
 * A quest sub-view shown on success. AssignQuest writes the localised success description and
 * shows the reward block only when the quest has a reward lockit key, filling its text from that
 * key. The lifecycle overrides are empty, so all content comes from AssignQuest.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDQuestSuccessView : HUDView
    {
        [SerializeField] private TextFormattable questDescription = null;

        [SerializeField] private GameObject questReward = null;
        [SerializeField] private TextFormattable questRewardDesc = null;

        public void AssignQuest(GameEventQuest quest)
        {
            questDescription.SetText(GameData.Lang[quest.SuccessDescLockit]);

            if (string.IsNullOrEmpty(quest.RewardLockit))
            {
                questReward.SetActive(false);
            }
            else
            {
                questReward.SetActive(true);
                questRewardDesc.SetText(GameData.Lang[quest.RewardLockit]);
            }
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
        }
    }
}
