using Base.Events;

namespace FieldHospital
{
	/// <inheritdoc />
    public class HolderEvents : EventsHolder
    {
        /// <summary>
        /// Invoked when actor enters a holder
        /// arg №1 : Holder with enter
        /// arg №2 : Actor that entered holder
        /// </summary>
        public Event<ActorHolder, ActorHuman> OnEnter = new Event<ActorHolder, ActorHuman>();

        /// <summary>
        /// Invoked when actor leaves a holder
        /// arg №1 : Holder with leave
        /// arg №2 : Actor that left holder
        /// </summary>
        public Event<ActorHolder, ActorHuman> OnLeave = new Event<ActorHolder, ActorHuman>();

        #region Internal Holders

        /// <summary>
        /// Events related to actor holders (i.e empty or filled with currently selected actors)
        /// </summary>
        public SlotEvents Slot { get; private set; } = new SlotEvents();

        #endregion
        
        #region Events

        /// <summary>
        /// Events related to actor holders in general
        /// </summary>
        public class SlotEvents
        {
            /// <summary>
            /// Invoked when actor enters the holder
            /// arg №1 : Holder with enter
            /// arg №2 : Actor that entered holder
            /// </summary>
            public Event<ActorHolder, ActorHuman> OnEnter = new Event<ActorHolder, ActorHuman>();
            
            /// <summary>
            /// Invoked when actor leaves the holder
            /// arg №1 : Holder with leave
            /// arg №2 : Actor that left holder
            /// </summary>
            public Event<ActorHolder, ActorHuman> OnLeave = new Event<ActorHolder, ActorHuman>();
            
            /// <summary>
            /// Invoked when holder end states must update to match an upgrade
            /// arg №1 : Name of the upgrade that triggered this change
            /// </summary>
            public Event<string> OnUpgrade = new Event<string>();
            
            /// <summary>
            /// Invoked anim must be triggered from code
            /// arg №1 : Holder that will perform anim
            /// </summary>
            public Event<HolderSlot> OnAnimationChange = new Event<HolderSlot>();
        }

        #endregion
    }
}
