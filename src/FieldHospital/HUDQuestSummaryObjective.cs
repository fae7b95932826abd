/*
 * A pooled row in the quest summary for one objective. AssignObjective sets the localised name and
 * a "progress/max" counter for objectives whose maximum isn't 1. It also sets a completion tick
 * and hides the trailing spacer on the last row. The counter reuses one seven-character builder
 * seeded with a three-digit-per-side template.
 */
using Base;
using System.Text;
using UnityEngine;

namespace FieldHospital
{
    public class HUDQuestSummaryObjective : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private TextFormattable objective = null;
        [SerializeField] private TMPro.TMP_Text counter = null;
        [SerializeField] private GameObject spacer = null;
        [SerializeField] private GameObject progressTicked = null;

        private StringBuilder _builder;
        private GameEventTrigger _trigger;

        #region Poolable

        public PoolableObject Poolable { get; private set; }

        #endregion

        private void Awake()
        {
            _builder = new StringBuilder(7);
            _builder.Append("999/999");
        }

        public void AssignObjective(GameEventTrigger trigger, bool last)
        {
             _trigger = trigger;

            objective.SetText(GameData.Lang[_trigger.LOCKITKey]);
            if (_trigger.ProgressMax != 1)
			{
                counter.gameObject.SetActive(true);

                // Digits are written into "999/999" in place: progress fills the slots up to index
                // 2 and the maximum starts at index 4, around the "/" at index 3.
                TextUtility.FillIntToStringBuilder(_builder, (int)_trigger.Progress, -1, 2);
                TextUtility.FillIntToStringBuilder(_builder, (int)_trigger.ProgressMax, 4);

                counter.SetText(_builder);
			} 
            else
			{
                counter.gameObject.SetActive(false);
            }

            // The tick object is optional; without it completion is simply not shown.
            if (progressTicked)
            {
                progressTicked.SetActive(_trigger.IsComplete);
            }

            spacer.SetActive(!last);
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
