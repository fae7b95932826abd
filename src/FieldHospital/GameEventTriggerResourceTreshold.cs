/*
 * Tracks the player's current amount of one resource toward a threshold. The "treshold" input
 * becomes ProgressMax, and the current amount is offered to AutoComplete. The resource-change
 * handler is attached only if that does not complete. Each later change of the same resource then
 * forces progress to the current amount cast to int, so progress can fall as well as rise.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts players resources <code>resource</code> amount.
    /// </summary>
    public class GameEventTriggerResourceTreshold : GameEventTrigger
    {
        private string resource;
        private float treshold;


        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.ResourceTreshold; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("resource", typeof(string)),
                    new KeyValuePair<string, Type>("treshold", typeof(float))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            resource = source.GetString("resource");
            treshold = source.GetInt("treshold");

            // The threshold is the target that progress is measured against, so it has to be set
            // before the AutoComplete call below uses the amount.
            ProgressMax = (int)treshold;
            // Finds the human player by type, not by index 0 as the resource-count trigger does.
            int resAmount = (int)Base.PlayersManager.FindPlayerAgent<PlayerHuman>().Resources[resource];
            if (!AutoComplete(resAmount))
            {
                Events.Player.State.OnResourceChange += OnResourceChange;
            }
        }

        protected override bool AutoComplete(int count = 1)
        {
            // Adds no condition of its own. The starting amount arrives here as count.
            return base.AutoComplete(count);
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.State.OnResourceChange -= OnResourceChange;
        }

        private void OnResourceChange(string id)
        {
            // The event is not keyed by resource, so every change reaches this handler and other
            // ids are filtered out here.
            if (id != resource)
            {
                return;
            }
            // Sets progress to the absolute amount rather than adding a difference. For example,
            // with threshold 50 and 30 in stock progress is 30, and spending down to 20 sets it to
            // 20.
            ForceProgress((int)Base.PlayersManager.FindPlayerAgent<PlayerHuman>().Resources[resource]);
        }
    }
}
