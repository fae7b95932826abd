/*
 * Counts completed repairs of one building taken from the "building" input. On initialization it
 * first tries to complete at once. That is allowed only when a building is set and it is not
 * running a repair behaviour, and if it succeeds no handler is attached. Otherwise each
 * repair-finish event for the same building instance adds one to progress.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    /// <summary>
    /// Zlicza jeden progres za każdym razem, gdy budynek [building] został naprawiony.
    /// </summary>
    public class GameEventTriggerRepairFinish : GameEventTrigger
    {
        private ActorBuilding building;

        public override GameEvent.TriggerType EnumType
        {
            get { return GameEvent.TriggerType.RepairFinish; }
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
            // When auto-completion succeeds the handler is never subscribed. Dispose still
            // unsubscribes, and removing a delegate that was never added to a C# event does
            // nothing.
            if (AutoComplete())
            {
                return;
            }

            Events.Building.Repair.OnFinish += OnRepairFinish;
        }

        protected override bool AutoComplete(int count = 1)
        {
            if (building == null)
            {
                return false;
            }

            // A building that is mid-repair is not treated as already repaired, so it has to reach
            // the finish event instead.
            if (building.CurrentBehaviour is AIBehaviourRepair)
            {
                return false;
            }
            return base.AutoComplete(count);
        }

        public override void Dispose()
        {
            base.Dispose();
            building = null;

            Events.Building.Repair.OnFinish -= OnRepairFinish;
        }

        private void OnRepairFinish(ActorBuilding building)
        {
            // The parameter shadows the field, so this compares the event's building with the
            // configured one by reference. Finishes of any other building are ignored.
            if (this.building == building)
            {
                ChangeProgress(1);
            }
        }
    }
}
