/*
 * Compares the player's stock of one resource with ProgressMax, using the equal, above and below
 * flags. Any enabled comparison that holds satisfies the condition. On initialization, if the
 * event's triggers are not locked and the condition already holds, progress jumps straight to
 * ProgressMax and no subscription is made. Otherwise it subscribes to changes of that resource. On
 * each change it forces progress to ProgressMax or back to 0, so progress mirrors the current
 * condition instead of accumulating. ForceRecheck runs the same evaluation on demand.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts players resources <code>resource</code> amount.
    /// </summary>
    public class GameEventTriggerResourceCount : GameEventTrigger
    {
        private string resource;
        private bool countEqual;
        private bool countBelow;
        private bool countAbove;


        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.ResourceCount; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("count", typeof(int)),
                    new KeyValuePair<string, Type>("resource", typeof(string)),
                    new KeyValuePair<string, Type>("equal", typeof(bool)),
                    new KeyValuePair<string, Type>("above", typeof(bool)),
                    new KeyValuePair<string, Type>("below", typeof(bool))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            resource = source.GetString("resource");
            countEqual = source.GetBool("equal");
            countAbove = source.GetBool("above");
            countBelow = source.GetBool("below");

            // When triggers are locked the check is skipped, and the subscription is made even if
            // the condition already holds.
            if (!gEvent.TriggersLocked && CheckProgress())
            {
                ChangeProgress(ProgressMax);
            }
            else
            {
                // Subscription is keyed by the resource id, and Dispose unsubscribes with the same
                // key.
                Events.Player.State.OnResourceChange.Subscribe(resource, OnResourceStateChanged);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.State.OnResourceChange.Unsubscribe(resource, OnResourceStateChanged);
        }

        private void OnResourceStateChanged(string resource)
        {
            // Progress is forced rather than changed, so a condition that stops holding drops
            // progress back to 0.
            ForceProgress(CheckProgress() ? ProgressMax : 0f);
        }

        private bool CheckProgress()
        {
            // Reads player agent 0 cast to PlayerHuman and casts the amount to int before
            // comparing.
            int resCount = (int)(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Resources[resource];

            // Example with ProgressMax 10: with only below set, 9 passes and 10 fails. With equal
            // and above both set, 10 and 11 pass and 9 fails.
            if (countEqual && resCount == ProgressMax)
            {
                return true;
            }
            if (countAbove && resCount > ProgressMax)
            {
                return true;
            }
            if (countBelow && resCount < ProgressMax)
            {
                return true;
            }

            // If none of the flags is set, no branch can return true, so the condition never
            // holds.
            return false;
        }

        public override void ForceRecheck()
        {
            // Runs the same evaluation as a resource-change event, so the forced progress reflects
            // the current stock.
            OnResourceStateChanged(resource);
        }
    }
}
