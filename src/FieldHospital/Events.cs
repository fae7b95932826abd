namespace FieldHospital
{
    /// <summary>
    /// FH implementation of event system
    /// </summary>
    public static class Events
    {
        #region Internal Holders

        /// <summary>
        /// This is filled on the first read of Player. Every later read returns that same instance,
        /// so subscribers and invokers share one set of events.
        /// </summary>
        private static PlayerEvents _player;
        /// <summary>
        /// Events related to player input and global state
        /// </summary>
        public static PlayerEvents Player => _player ?? (_player = new PlayerEvents());

        /// <summary>
        /// This is created on the first read of Actors and stays for the life of the static class.
        /// Handlers added here are never dropped by a new instance.
        /// </summary>
        private static ActorEvents _actor;
        /// <summary>
        /// Events related to actors
        /// </summary>
        public static ActorEvents Actors => _actor ?? (_actor = new ActorEvents());

        /// <summary>
        /// This backs ActorsHolder and is created on first access, then reused. The property name
        /// differs from the HolderEvents type, so search by type when tracing it.
        /// </summary>
        private static HolderEvents _holder;
        /// <summary>
        /// Events related to holders
        /// </summary>
        public static HolderEvents ActorsHolder => _holder ?? (_holder = new HolderEvents());

        /// <summary>
        /// It is lazily created the same way as the other holders. Nothing here clears it, so one
        /// BuildingEvents instance serves every caller.
        /// </summary>
        private static BuildingEvents _building;
        /// <summary>
        /// Events related to buildings
        /// </summary>
        public static BuildingEvents Building => _building ?? (_building = new BuildingEvents());

        /// <summary>
        /// This is created on the first read of Gameplay. All nested holders, such as Time and
        /// Combat, are built at that moment, through their inline initializers.
        /// </summary>
        private static GameplayEvents _gameplay;
        /// <summary>
        /// Events related to core gameplay mechanics (excluding general actor state)
        /// </summary>
        public static GameplayEvents Gameplay => _gameplay ?? (_gameplay = new GameplayEvents());

        /// <summary>
        /// This backs UI and uses the same create-on-first-read pattern as the other static holders
        /// in this class.
        /// </summary>
        private static UIEvents _ui;
        /// <summary>
        /// Events related to UI
        /// </summary>
        public static UIEvents UI => _ui ?? (_ui = new UIEvents());

        #endregion
    }
}
