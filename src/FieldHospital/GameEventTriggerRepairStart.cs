/*
 * Counts repair starts of one building taken from the "building" input. On initialization it tries
 * to complete at once, but only when a building is set and that building's current behaviour is
 * already a repair. If completion succeeds no handler is attached. Otherwise each repair-start
 * event for the same building instance adds one to progress, and Dispose clears the building and
 * detaches the handler.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Counts repair starts of building <code>building</code>.
    /// </summary>
    public class GameEventTriggerRepairStart : GameEventTrigger
    {
        private ActorBuilding building;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.RepairStart; }
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                return new List<KeyValuePair<string, Type>>
                {
                    new KeyValuePair<string, Type>("building", typeof(ActorBuilding))
                };
            }
        }

        protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
        {
            building = source.GetObject<ActorBuilding>("building");
            if (AutoComplete())
            {
                return;
            }

            Events.Building.Repair.OnStart += OnRepairStart;
        }

        protected override bool AutoComplete(int count = 1)
        {
            if (building == null)
            {
                // With no building there is nothing to inspect, so auto-completion is refused and
                // the trigger falls through to waiting for start events.
                return false;
            }

            // We are already repairing this building. Complete now.
            if (!(building.CurrentBehaviour is AIBehaviourRepair))
            {
                // A building not currently repairing must wait for a start event. This is the
                // reverse of the repair-finish check.
                return false;
            }
            return base.AutoComplete(count);
        }

        public override void Dispose()
        {
            base.Dispose();
            building = null;

            Events.Building.Repair.OnStart -= OnRepairStart;
        }

        private void OnRepairStart(ActorBuilding building)
        {
            // The parameter shadows the field, so this compares the event's building against the
            // configured one by reference.
            if (this.building == building)
            {
                ChangeProgress(1);
            }
        }
    }
}
