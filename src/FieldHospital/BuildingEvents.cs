/*
 * Groups building events into an upgrade holder and a repair holder, each created once with the
 * BuildingEvents instance and kept behind private setters, so every subscriber attaches to the
 * same holders; Events.Building creates one shared instance on first access.
 */
using Base.Events;

namespace FieldHospital
{
	/// <inheritdoc />
    public class BuildingEvents : EventsHolder
    {
        #region Internal Holders

        public UpgradesHolder Upgrade { get; private set; } = new UpgradesHolder();
        public RepairHolder Repair { get; private set; } = new RepairHolder();

        #endregion

        #region Upgrade Events

        /// <summary>
        /// Events related to building state changes
        /// </summary>
        public class UpgradesHolder
        {
            public Event<BuildingRoom, string> OnStart = new Event<BuildingRoom, string>();
            public Event<BuildingRoom, string> OnFinish = new Event<BuildingRoom, string>();
            public Event<BuildingRoom, string> OnProgress = new Event<BuildingRoom, string>();
            /// <summary>
            /// Unlike the other upgrade events, this one carries a float and a string instead of a
            /// room.
            /// </summary>
            public Event<float, string> OnButtonUpdate = new Event<float, string>();
        }

        #endregion

        #region Repair Events

        /// <summary>
        /// Events related to building repair
        /// </summary>
        public class RepairHolder
        {
            public Event<ActorBuilding> OnStart = new Event<ActorBuilding>();
            public Event<ActorBuilding> OnFinish = new Event<ActorBuilding>();
        }

        #endregion
    }
}
