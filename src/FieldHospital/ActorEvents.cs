using Base.Events;
using UnityEngine;

namespace FieldHospital
{
	/// <inheritdoc />
    public class ActorEvents : EventsHolder
    {
        #region Internal Holders

        /// <summary>
        /// Events related to general actor state
        /// </summary>
        public StateHolder States { get; private set; } = new StateHolder();

        /// <summary>
        /// Events related to actor equipment
        /// </summary>
        public EquipmentHolder Equipment { get; private set; } = new EquipmentHolder();

        #endregion
        
        #region Events
        
        /// <summary>
        /// Events related to general actor state.
        /// </summary>
        public class StateHolder
        {
            /// <summary>
            /// Invoked when player takes possession of an actor. 
            /// arg №1 : Actor with a new owner
            /// </summary>
            public Event<Actor> OnOwnerChange = new Event<Actor>();
            
            /// <summary>
            /// Invoked on actor gameobject awake, used as starting point of actor lifespan. 
            /// arg №1 : Spawned actor 
            /// </summary>
            public Event<Actor> OnSpawn = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor changes its job state. 
            /// arg №1 : Actor with changed job 
            /// </summary>
            public Event<ActorHuman> OnJobChange = new Event<ActorHuman>();

            /// <summary>
            /// Invoked when wounded actor is healed in the hospital. 
            /// arg №1 : Healed actor 
            /// </summary>
            public Event<ActorHuman> OnBecomeHealthy = new Event<ActorHuman>();

            /// <summary>
            /// Invoked when wounded actor is diagnosed as disabled. 
            /// arg №1 : Disabled actor 
            /// </summary>
            public Event<ActorHuman> OnBecomeDisabled = new Event<ActorHuman>();
            
            /// <summary>
            /// Invoked when actor dies. 
            /// arg №1 : Actor that has died
            /// arg №2 : Is this the first death event?
            /// </summary>
            public Event<Actor, bool> OnDeath = new Event<Actor, bool>();
            /// <summary>
            /// Takes the same argument types as OnDeath, the actor and a bool. It is its own Event
            /// instance, so a handler added here is not on OnDeath's subscriber list, and the
            /// reverse.
            /// </summary>
            public Event<Actor, bool> OnDeathInitial = new Event<Actor, bool>();

            /// <summary>
            /// Invoked when actor is disposed of. 
            /// arg №1 : Actor that is being disposed of 
            /// </summary>
            public Event<Actor> OnDispose = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor tasks list becomes empty and actor is completely idle. 
            /// arg №1 : Actor that has no tasks left 
            /// </summary>
            public Event<Actor> OnBecomeIdle = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor gets new behavior added to its list. 
            /// arg №1 : Actor that has new behavior 
            /// </summary>
            public Event<Actor> OnAddToBehaviour = new Event<Actor>();
            
            /// <summary>
            /// Invoked next to OnAddToBehaviour with same arguments. 
            /// Need this to broadcast events related to behaviour finish in subclasses to avoid manual override.
            /// arg №1 : Behaviour that just became finished
            /// arg №2 : Actor whose behaviour is finished
            /// </summary>
            public Event<AIBehaviour, Actor> OnBackToBehaviour = new Event<AIBehaviour, Actor>();
            
            /// <summary>
            /// Invoked when actor state related to combat is changed; does not trigger when sprite/icon changes. 
            /// arg №1 : Actor with a changed combat state 
            /// </summary>
            public Event<Actor> OnStatesChanged = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor detects something nearby and can engage in combat with it. 
            /// arg №1 : Actor that made detection 
            /// </summary>
            public Event<Actor> OnDetection = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor changes sprite/icon to the appropriate one. 
            /// arg №1 : Actor with a changed sprite/icon 
            /// </summary>
            public Event<Actor> OnVisualStateChange = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor gets assigned to building as a worker. 
            /// arg №1 : Actor that was assigned 
            /// arg №2 : Building actor was assigned to
            /// </summary>
            public Event<ActorHuman, string> OnAssignToBuilding = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Invoked when actor is removed from building. 
            /// arg №1 : Actor that was removed 
            /// arg №2 : Building actor was removed at
            /// </summary>
            public Event<ActorHuman, string> OnRemoveFromBuilding = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Invoked when actor gets assigned/removed from building (i.e on both events above). 
            /// arg №1 : Building that had workers count changed
            /// </summary>
            public Event<string> OnAssignmentChange = new Event<string>();
            
            /// <summary>
            /// Invoked when new state enters actor state list (like a buffstate for a human, for example). 
            /// arg №1 : Name of the added state 
            /// arg №2 : Actor whose state list changed
            /// </summary>
            public Event<string, Actor> OnStateAdded = new Event<string, Actor>();
            
            /// <summary>
            /// Invoked when state is removed for actor state list. 
            /// arg №1 : Name of the removed state 
            /// arg №2 : Actor whose state list changed
            /// </summary>
            public Event<string, Actor> OnStateRemoved = new Event<string, Actor>();
            
            /// <summary>
            /// Invoked when actor trauma is reappeared
            /// arg №1 : Actor whose trauma reappears
            /// </summary>
            public Event<Actor> OnReappearTrauma = new Event<Actor>();
            
            /// <summary>
            /// Invoked when actor blocker is changed (added/removed in general)
            /// arg №1: Actor that has changed blocker
            /// arg №2: Name of the blocker
            /// arg №3: Whether the blocker was just added or removed
            /// </summary>
            public Event<Actor, string, bool> OnChangedBlocker = new Event<Actor, string, bool>();

            /// <summary>
            /// Invoked when new trait enters actor state list. 
            /// arg №1 : Name of the added state 
            /// arg №2 : Actor whose state list changed
            /// </summary>
            public Event<string, Actor> OnTraitAdded = new Event<string, Actor>();

            /// <summary>
            /// Invoked when trait is removed for actor state list. 
            /// arg №1 : Name of the removed state 
            /// arg №2 : Actor whose state list changed
            /// </summary>
            public Event<string, Actor> OnTraitRemoved = new Event<string, Actor>();

            /// <summary>
            /// Invoked when weapon is fired
            /// arg №1 : Attacker
            /// </summary>
            public Event<ActorHuman> OnUnitFire = new Event<ActorHuman>();

            /// <summary>
            /// Arg1 - actor
            /// </summary>
            public Event<Actor> OnShiftChanged = new Event<Actor>();

            /// <summary>
            /// Unlike OnShiftChanged, which passes any Actor, the shift start and end events pass
            /// an ActorHuman, so handlers get the human type without a cast.
            /// </summary>
            public Event<ActorHuman> OnShiftStarted = new Event<ActorHuman>();
            /// <summary>
            /// This pairs with OnShiftStarted. It is a separate instance with its own subscribers,
            /// so listening to one does not deliver the other.
            /// </summary>
            public Event<ActorHuman> OnShiftEnded = new Event<ActorHuman>();

            /// <summary>
            /// Arg1 - actor
            /// </summary>
            public Event<ActorHuman> OnActorCollapsed = new Event<ActorHuman>();

            /// <summary>
            /// Arg1 - actor, Arg2 - days of depression
            /// </summary>
            public Event<ActorHuman, int> OnActorSentFromRehab = new Event<ActorHuman, int>();

            /// <summary>
            /// Arg1 - actor
            /// </summary>
            public Event<ActorHuman> OnMeal = new Event<ActorHuman>();

            /// <summary>
            /// Arg1 - actor
            /// </summary>
            public Event<ActorHuman> OnMadeCivilian = new Event<ActorHuman>();
        }

        /// <summary>
        /// Events related to actor equipment
        /// </summary>
        public class EquipmentHolder
        {
            /// <summary>
            /// Invoked when actor uses an item
            /// arg №1 : Actor that uses item 
            /// arg №2 : Item that is being used  
            /// </summary>
            public Event<ActorHuman, string> OnItemUse = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Invoked on weapon equip 
            /// arg №1 : Actor that equipped weapon
            /// arg №2 : Name of the weapon actor equipped
            /// </summary>
            public Event<ActorHuman, string> OnWeaponEquip = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Invoked on weapon equip 
            /// arg №1 : Actor that equipped weapon
            /// arg №2 : Slot actor equipped weapon to
            /// arg №3 : Weapon actor equipped
            /// </summary>
            public Event<ActorHuman, string, ActorWeaponInstance> OnSlotWeaponEquip = new Event<ActorHuman, string, ActorWeaponInstance>();

            /// <summary>
            /// Invoked on weapon unequip
            /// arg №1 : Actor that unequipped weapon 
            /// </summary>
            public Event<ActorHuman> OnWeaponUnequip = new Event<ActorHuman>();
            
            /// <summary>
            /// Invoked when weapon is fired
            /// arg №1 : Attacker 
            /// arg №2 : Weapon attach transform
            /// </summary>
            public Event<ActorHuman, Transform> OnWeaponShot = new Event<ActorHuman, Transform>();
            
            /// <summary>
            /// Invoked on weapon reload 
            /// arg №1 : Actor that reloaded its weapon 
            /// </summary>
            public Event<ActorHuman> OnWeaponReload = new Event<ActorHuman>();
        }

        #endregion
    }
}
