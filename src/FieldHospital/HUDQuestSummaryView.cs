/*
 * A quest sub-view listing the description and objectives. AssignQuest takes one
 * HUDQuestSummaryObjective from the UI_Objective pool per trigger, parents it under
 * questObjectives and records it. OnDeactivate returns every recorded row to the pool and clears
 * the list, so each activation starts empty. The accept button uses one lockit key for a newly
 * started quest and another for a preview.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class HUDQuestSummaryView : HUDView
    {
        private static string OBJECTIVE_POOL = "UI_Objective";

        private const string TEXT_FOR_NEXT_QUEST = "button_accept_close";
        private const string TEXT_FOR_PREVIEW_QUEST = "HUD_Info_Close_Simple";

        [SerializeField] private TextFormattable questDescription = null;
        [SerializeField] private Transform questObjectives = null;
        [SerializeField] private TextLocalised acceptButtonText = null;

        private List<HUDQuestSummaryObjective> _objectives;

        public override bool IsInteractible
        {
            get { return true; }
        }

        public override void Awake()
        {
            base.Awake();
            _objectives = new List<HUDQuestSummaryObjective>();
        }

        public void AssignQuest(GameEventQuest quest, bool isNew)
        {
            questDescription.SetText(GameData.Lang[quest.DescriptionLockit]);
            for (int i = 0; i < quest.QuestTriggers.Count; i++)
            {
                var item = ObjectPool.GetFromPool(OBJECTIVE_POOL).GetComponent<HUDQuestSummaryObjective>();
                // Only the final row is flagged, which hides its spacer; with three triggers only
                // i = 2 is flagged.
                item.AssignObjective(quest.QuestTriggers[i], i >= quest.QuestTriggers.Count - 1);
                item.transform.SetParent(questObjectives);
                item.transform.LocalReset();
                _objectives.Add(item);
            }

            acceptButtonText.SetText(isNew ? TEXT_FOR_NEXT_QUEST : TEXT_FOR_PREVIEW_QUEST);
        }

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
            // Rows are returned through their Poolable, which was set by AssignPoolable when the
            // pool created them.
            for (int i = 0; i < _objectives.Count; i++)
            {
                ObjectPool.ReturnToPool(_objectives[i].Poolable);
            }

            _objectives.Clear();
        }

        protected override void OnRefresh()
        {
        }
    }
}
