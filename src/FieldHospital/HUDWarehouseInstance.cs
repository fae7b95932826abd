/*
 * Shows the net change of one resource in the warehouse over the last day of game time, taken from
 * either its train events or its general events, and colors it by sign. The value is recomputed
 * only on enable. Computing it also prunes events older than a day from the warehouse's own list.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDWarehouseInstance : MonoBehaviour
    {
        [SerializeField] private string resource;
        [SerializeField] private TMP_Text text;
        [SerializeField] private Color positiveColor;
        [SerializeField] private Color negativeColor;
        [SerializeField] private bool isTrain = false;
        private StringBuilder builder;
        private int digits;

        private void Awake()
        {
            digits = Base.MathUtility.CountDigits(99999);
            builder = new StringBuilder(digits);
            builder.Append("99999");
        }

        private void OnEnable()
        {
            if (PlayersManager.PlayersCount > 0)
            {
                SetUsageValue(resource, isTrain);
            }
        }

        private void SetUsageValue(string resource, bool isTrain)
        {
            var agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            ActorBuilding warehouse = agent.Actors.FindBuilding("warehouse");

            // With no warehouse, or a behaviour of another type, nothing is written and the text
            // keeps its previous value.
            if (warehouse == null)
            {
                return;
            }
            
            var warehouseBehavior = warehouse.CurrentBehaviour as AIBehaviourWarehouse;
            if (warehouseBehavior == null)
            {
                return;
            }
            int amount = 0;
            List<ResourceEvent> events = isTrain ? warehouseBehavior.TrainResourceEvents : warehouseBehavior.ResourceEvents;
            // Walking backwards lets expired events be removed without skipping any.
            for (int i = events.Count - 1; i >= 0; i--)
            {
                // 1440 minutes is one day. Older events are removed from the shared list, not just
                // skipped, whichever resource they belong to.
                if (DayTimeController.FullDate - events[i].time > 1440)
                {
                    events.Remove(events[i]);
                    continue;
                }
                if (events[i].resource != resource) continue;
                amount += events[i].amount;
            }


            // A negative total puts '-' at index 0 and writes the magnitude from index 1, so -42
            // reads as a minus then 42. Otherwise digits start at index 0.
            if (amount < 0)
            {
                builder[0] = '-';
                builder.FillIntToStringBuilder(Mathf.Abs(amount), 1, digits - 1);
            }
            else
            {
                builder.FillIntToStringBuilder(Mathf.Abs(amount), 0, digits - 1);
            }

            text.SetText(builder);
            text.color = amount >= 0 ? positiveColor : negativeColor;
        }

    }
}
