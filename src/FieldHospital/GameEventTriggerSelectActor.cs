/*
 * Counts selections of actors that match a single filter string. The filter is the "building"
 * input when that is non-empty, otherwise the "job" input. If player 0's current selection already
 * matches at initialization, the trigger tries to complete at once and, on success, skips
 * subscribing. Otherwise each selection event whose selectable is an Actor passing IsValidActor
 * adds one to progress.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts selections of an actor matching building or job.
    /// </summary>
    public class GameEventTriggerSelectActor : GameEventTrigger
    {
        private string actorFilter;

        
        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.SelectActor; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("building", typeof(string)),
                    new KeyValuePair<string, Type>("job", typeof(string))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            string building = source.GetString("building");
            string job = source.GetString("job");
            // Building takes priority. For example, with building "X" and job "Y" only "X" is
            // used, and job is used only when building is null or empty.
            actorFilter = string.IsNullOrEmpty(building) ? job : building;
            if (AutoComplete())
            {
                return;
            }

            Events.Player.Selection.OnSelect += OnSelect;
        }

        protected override bool AutoComplete(int count = 1)
        {
            // A selected object that is not an Actor becomes null through the as cast and is
            // handed to IsValidActor as such.
            Actor actor = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Selection.GetSelected() as Actor;
            if (!IsValidActor(actor, actorFilter))
            {
                return false;
            }
            return base.AutoComplete(count);
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.Selection.OnSelect -= OnSelect;
        }

        private void OnSelect(ISelectable actor)
        {
            // As at start-up, non-actor selectables reach IsValidActor as null, and that method
            // decides whether they count.
            if (!IsValidActor(actor as Actor, actorFilter))
            {
                return;
            }
            ChangeProgress(1);
        }
    }
}
