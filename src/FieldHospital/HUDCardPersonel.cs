/*
 * Personnel card that keeps its state in step with the assigned human and asks the view to re-sort
 * whenever the state changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDCardPersonel : HUDCardPersonelBase
    {
        #region Methods

        protected override void Update()
        {
            base.Update();
            if (CheckForEmergencies())
                CardParent.SortCards();
        }

        public override void AssignHuman(ActorHuman human)
        {
            base.AssignHuman(human);
            CheckForEmergencies();
        }

        private bool CheckForEmergencies()
        {
            // Under 10% energy or health gives Negative, which wins over energy above 90% giving
            // Positive.
            var state = Human.EnergyPercentage < 0.1f || Human.HealthPercentage < 0.1f ? CardState.Negative : Human.EnergyPercentage > 0.9f ? CardState.Positive : CardState.Regular;
            if (State == state) return false;
            SetState(state);
            return true;
        }

        protected override void OnInputPerformed(string id)
        {
        }
        #endregion
    }
}
