using UnityEngine;
using FSM;
using Base.Events;

namespace FieldHospital
{
	/// <inheritdoc />
    public class GameplayEvents : EventsHolder
    {
        #region Internal Holders

        /// <summary>
        /// Events related to time events
        /// </summary>
        public TimeHolder Time { get; private set; } = new TimeHolder();

        /// <summary>
        /// Events related to operating
        /// </summary>
        public OperationHolder Operation { get; private set; } = new OperationHolder();

        /// <summary>
        /// Events related to hospitalizing and wounded 
        /// </summary>
        public WoundedHolder Wounded { get; private set; } = new WoundedHolder();

        /// <summary>
        /// Events related to quests and conditions (Obsolete, used only by Flow FSM being left as is)
        /// </summary>
        public QuestHolder Quest { get; private set; } = new QuestHolder();
        
        /// <summary>
        /// Events related to bubble quests (the new way of quests)
        /// </summary>
        public BubbleHolder Bubble { get; private set; } = new BubbleHolder();

        /// <summary>
        /// Events related to emergency encounters
        /// </summary>
        public EmergencyHolder Emergency { get; private set; } = new EmergencyHolder();

        /// <summary>
        /// Events related to scouts missions
        /// </summary>
        public ScoutingHolder Scouting { get; private set; } = new ScoutingHolder();

        /// <summary>
        /// Events related to trains
        /// </summary>
        public TrainHolder Train { get; private set; } = new TrainHolder();

        /// <summary>
        /// Events related to the direct interaction with the map
        /// </summary>
        public MapHolder Map { get; private set; } = new MapHolder();

        /// <summary>
        /// Events related to combat
        /// </summary>
        public CombatHolder Combat { get; private set; } = new CombatHolder();
        
        /// <summary>
        /// Events related to workers
        /// </summary>
        public WorkerHolder Workers { get; private set; } = new WorkerHolder();

        /// <summary>
        /// Events related to logic flow fsm
        /// </summary>
        public FlowHolder Flow { get; private set; } = new FlowHolder();
        
        /// <summary>
        /// Events related to the player sending personnel somewhere
        /// </summary>
        public SendHolder Send { get; private set; } = new SendHolder();
        
        /// <summary>
        /// Events related to resources
        /// </summary>
        public ResourcesHolder Resources { get; private set; } = new ResourcesHolder();
        
        /// <summary>
        /// Events related to plague
        /// </summary>
        public PlagueHolder Plague { get; private set; } = new PlagueHolder();

        #endregion

        #region Events

        /// <summary>
        /// Events related to in-game time and day/night cycles
        /// </summary>
        public class TimeHolder
        {
            /// <summary>
            /// Usually invoked at 4 points of the day when map lighting needs to update.
            /// </summary>
            public Event OnTimeOfDayChange = new Event();

            /// <summary>
            /// Invoked on in-game minute pass.
            /// arg №1 : Minutes passed 
            /// arg №2 : How many times did user advanced time in a row (1x, 2x, 3x) 
            /// </summary>
            public Event<int, int> OnMinutePass = new Event<int, int>();

            /// <summary>
            /// Invoked at the midnight
            /// arg №1 : Days amount in progress
            /// </summary>
            public Event<int> OnDayStart = new Event<int>();
        }

        /// <summary>
        /// Events related to operating
        /// </summary>
        public class OperationHolder
        {
            /// <summary>
            /// Invoked by operation behaviour on emergency state activation
            /// arg №1 : Behaviour that activated emergency state
            /// </summary>
            public Event<AIBehaviourOperate> OnEmergency = new Event<AIBehaviourOperate>();

            /// <summary>
            /// Invoked by operation behaviour on emergency state continuation
            /// arg №1 : Behaviour that reacted to emergency state
            /// </summary>
            public Event<AIBehaviourOperate, int> OnEmergencyReaction = new Event<AIBehaviourOperate, int>();

            /// <summary>
            /// Invoked by operation behaviour on emergency state forced finish
            /// </summary>
            public Event OnEmergencyCancel = new Event();

            /// <summary>
            /// Invoked on behaviour shift from idle to operating
            /// arg №1 : Behaviour that started operation 
            /// </summary>
            public Event<AIBehaviourOperate> OnStart = new Event<AIBehaviourOperate>();

            /// <summary>
            /// Invoked on correct operation finish
            /// arg №1 : Behaviour that finished operation 
            /// </summary>
            public Event<AIBehaviourOperate> OnFinish = new Event<AIBehaviourOperate>();

            /// <summary>
            /// Invoked on operation cancel by user or the system
            /// arg №1 : Behaviour that cancelled operation 
            /// </summary>
            public Event<AIBehaviourOperate> OnCancel = new Event<AIBehaviourOperate>();

            /// <summary>
            /// Invoked on wearing off all patience during operation when surgeon gives up
            /// arg №1 : Behaviour that has failed operation 
            /// </summary>
            public Event<AIBehaviourOperate> OnFail = new Event<AIBehaviourOperate>();

            /// <summary>
            /// Invoked every operation tick that progress this behaviour making; used by corresponding behaviours to update their UI 
            /// arg №1 : Behaviour of a surgeon 
            /// </summary>
            public Event<AIBehaviourOperate> OnProgress = new Event<AIBehaviourOperate>();
        }

        /// <summary>
        /// Events related to hospitalizing and wounded
        /// </summary>
        public class WoundedHolder
        {
            /// <summary>
            /// Invoked when the wounded list is updated.
            /// </summary>
            public Event OnListRefresh = new Event();

            /// <summary>
            /// Arg₁: newly appeared actor | Arg₂: moved on position index
            /// </summary>
            public Event<ActorHuman, int> OnPriorityChange = new Event<ActorHuman, int>();

            /// <summary>
            /// Arg₁: Decision type | Arg₂: Chosen actor
            /// </summary>
            public Event<AdmissionTableManager.DecisionType, ActorHuman> OnFateDecidedInitial = new Event<AdmissionTableManager.DecisionType, ActorHuman>();
            
            /// <summary>
            /// Arg₁: Decision type
            /// </summary>
            public Event<string> OnFateDecided = new Event<string>();
            
            /// <summary>
            /// Arg₁: Chosen actor
            /// </summary>
            public Event<ActorHuman> OnActorFateDecided = new Event<ActorHuman>();
            

            /// <summary>
            /// Arg₁: Actor being identified
            /// </summary>
            public Event<ActorHuman> OnIdentify = new Event<ActorHuman>();

            /// <summary>
            /// Arg₁: Actor being waiting
            /// </summary>
            public Event<ActorHuman> OnWaitingAfterRehab = new Event<ActorHuman>();
            
            /// <summary>
            /// Arg₁: Actor being finished rehabilitation
            /// </summary>
            public Event<ActorHuman> OnRehabFinished = new Event<ActorHuman>();

            /// <summary>
            /// Invoked on rehab limit being exceeded.
            /// </summary>
            public Event OnRehabOverflow = new Event();

            /// <summary>
            /// Invoked Admission limit being exceeded.
            /// </summary>
            public Event OnAdmissionOverflow = new Event();


            /// <summary>
            /// Arg₁: Actor that checks wounded | Arg₂: Preferred actor | Arg₃: id of feedback text
            /// </summary>
            public Event<ActorHuman, ActorHuman, string, bool> OnFeedback = new Event<ActorHuman, ActorHuman, string, bool>();

            /// <summary>
            /// Arg₁: Ambulance 
            /// </summary>
            public Event<ActorVehicle> OnAmbulanceSpawned = new Event<ActorVehicle>();
        }

        /// <summary>
        /// Events related to quests and conditions
        /// </summary>
        public class QuestHolder
        {
            /// <summary>
            /// Arg₁: Trigger whose progs has changed
            /// </summary>
            public Event<GameEventTrigger> OnProgress = new Event<GameEventTrigger>();

            /// <summary>
            /// Arg₁: Quest that started
            /// </summary>
            public Event<GameEventQuest> OnStart = new Event<GameEventQuest>();
            
            /// <summary>
            /// Arg₁: Quest that finished successfully
            /// </summary>
            public Event<GameEventQuest> OnSuccess = new Event<GameEventQuest>();
            
            /// <summary>
            /// Arg₁: Trigger that triggered 
            /// </summary>
            public Event<GameEventTrigger> OnConditionsMet = new Event<GameEventTrigger>();
            
            /// <summary>
            /// Arg₁: Trigger that failed trigger conditions
            /// </summary>
            public Event<GameEventTrigger> OnFailConditionsMet = new Event<GameEventTrigger>();
            
            /// <summary>
            /// Arg₁: Quest that has failed
            /// </summary>
            public Event<GameEventQuest> OnFail = new Event<GameEventQuest>();

            /// <summary>
            /// Arg₁: Mail/Call for FICO to respond to
            /// </summary>
            public Event<Base.ICommunicateCallback> OnCommunicateStart = new Event<Base.ICommunicateCallback>();

            /// <summary>
            /// Arg₁: Mail/Call that FICO responded to
            /// </summary>
            public Event<Base.ICommunicateCallback> OnCommunicateFinish = new Event<Base.ICommunicateCallback>();

            /// <summary>
            /// Arg₁: Quest node (Trigger) that just got completed
            /// </summary>
            public Event<string> OnNodeComplete = new Event<string>();

            /// <summary>
            /// Arg₁: Quest node (Trigger) that just got failed
            /// </summary>
            public Event<string> OnNodeFail = new Event<string>();

            /// <summary>
            /// Arg: GameEventQuest to show in hud
            /// </summary>
            public Event<GameEventQuest> OnShowQuestHUD = new Event<GameEventQuest>();

             /// <summary>
            /// Invoked when closing hud quest window
            /// </summary>
            public Event OnCloseQuestHUD = new Event();

            /// <summary>
            /// Invoked when enabling quest sidebar
            /// </summary>
            public Event OnToggleQuestsSideHUDOn = new Event();

            /// <summary>
            /// Invoked when disabling quest sidebar
            /// </summary>
            public Event OnToggleQuestsSideHUDOff = new Event();

            /// <summary>
            /// Invoked when a Telegraph is dispatched
            /// Arg1: Telegraph Comm Object
            /// </summary>
            public Event<string> OnTelegraphOrder = new Event<string>();
        }

        /// <summary>
        /// Events related to opening bubble quests that is displayed on 3D map.
        /// All motifications from FICO is split into 3 categories: Letters, Calls and Bubble Quests (where bubble quest is some kind of notice that FICO cannot resolve via messaging/calling the player).
        /// </summary>
        public class BubbleHolder
        {
            /// <summary>
            /// Arg₁: Bubble quest that is opened
            /// </summary>
            public Event<BubbleQuestHandle> OnClickBubble = new Event<BubbleQuestHandle>();

            /// <summary>
            /// Arg₁: Quest HUD that is being closed
            /// </summary>
            public Event<BubbleQuestHandle> OnCloseBubble = new Event<BubbleQuestHandle>();
        }

        /// <summary>
        /// Events related to emergency encounters
        /// </summary>
        public class EmergencyHolder
        {
            /// <summary>
            /// Arg₁: ID of player's choice in scenario
            /// </summary>
            public Event<int> OnEmergencyChooseConsequence = new Event<int>();

            /// <summary>
            /// Arg₁: Emergency measures taken
            /// </summary>
            public Event<PlayerActorsContainer.EmergencyType> OnEmergencyMeasures = new Event<PlayerActorsContainer.EmergencyType>();
        }

        /// <summary>
        /// Events related to interaction with scouting mechanics
        /// </summary>
        public class ScoutingHolder
        {
            /// <summary>
            /// Arg₁: Region segment | Arg₂: Mission name | Arg₃: Marker type
            /// </summary>
            public Event<GlobalMapRegionSegment, string, MarkerType> OnMissionSelect = new Event<GlobalMapRegionSegment, string, MarkerType>();
            
            /// <summary>
            /// Arg₁: Region segment | Arg₂: Mission name | Arg₃: Marker type
            /// </summary>
            public Event<GlobalMapRegionSegment, string, MarkerType> OnMissionHover = new Event<GlobalMapRegionSegment, string, MarkerType>();
            
            /// <summary>
            /// Invoked when mouse leaves mission icon
            /// </summary>
            public Event<GlobalMapRegionSegment> OnMissionDehover = new Event<GlobalMapRegionSegment>();
            
            /// <summary>
            /// Arg₁: Depot | Arg₂: Whether hover started or is dropped
            /// </summary>
            public Event<GlobalMapRegionSegment, bool> OnDepotHover = new Event<GlobalMapRegionSegment, bool>();
            
            /// <summary>
            /// Arg₁: Depot ID | Arg₂: Truck ID
            /// </summary>
            public Event<string, string> OnSegmentSelect = new Event<string, string>();
            
            /// <summary>
            /// Arg₁: Scout that was selected
            /// </summary>
            public Event<ActorHuman> OnScoutSelect = new Event<ActorHuman>();
            
            /// <summary>
            /// Arg₁: Scout behaviour that has started
            /// </summary>
            public Event<AIBehaviourScout> OnStart = new Event<AIBehaviourScout>();
            
            /// <summary>
            /// Arg₁: Team that has reached its destination
            /// </summary>
            public Event<Actor> OnLocationReached = new Event<Actor>();
            
            /// <summary>
            /// Arg₁: Segment that has been finished
            /// </summary>
            public Event<string> OnFinish = new Event<string>();
            
            /// <summary>
            /// Arg₁: Depot ID | Arg₂: Mission ID
            /// </summary>
            public Event<string, string> OnDepotSendTruck = new Event<string, string>();
            
            /// <summary>
            /// Arg₁: Depot ID where delayed truck has arrived
            /// </summary>
            public Event<string> OnDepotTruckArrived = new Event<string>();
            
            /// <summary>
            /// Arg₁: Depot ID | Arg₂: Truck that has returned
            /// </summary>
            public Event<string, ActorVehicle> OnDepotTruckReturned = new Event<string, ActorVehicle>();
            
            /// <summary>
            /// Arg₁: Depot ID 
            /// </summary>
            public Event<string> OnScoutReturned = new Event<string>();

            /// <summary>
            /// Arg₀: Initial Repo ID Arg₁: Target Repo ID Arg₂: Actor sent to find resources
            /// </summary>
            public Event<string, string, Actor> OnLootingSendActor = new Event<string, string, Actor>();

            /// <summary>
            /// Arg₀: Repo ID currently going to find resources | Arg₁: Repo that is the target of the resources funding| Arg₂: Actor sent later been given new orders
            /// </summary>
            public Event<string, string, Actor> OnLootingCancelActor = new Event<string, string, Actor>();

            /// <summary>
            /// Arg₀: Mission id | Arg₁: Actor sent on a mission has been has just been given new orders
            /// </summary>
            public Event<string, Actor> OnMissionCancel = new Event<string, Actor>();

            /// <summary>
            /// Arg₀: Depot that has ordered transport | Arg₁: Depot from which transport is ordered
            /// </summary>
            public Event<string, string> OnDepotCancelTruck = new Event<string, string>();

            /// <summary>
            /// Arg₀: Depot from which transport is ordered | Arg₁: Depot that has ordered the transport
            /// </summary>
            public Event<string, string> OnDepotFetchTruck = new Event<string, string>();
            
            /// <summary>
            /// Arg₀: Depot that started resource production
            /// </summary>
            public Event<Actor> OnProductionStart = new Event<Actor>();
            
            /// <summary>
            /// Arg₀: New team member
            /// </summary>
            public Event<ActorHuman> OnTeamGotNewMember = new Event<ActorHuman>();
            
            /// <summary>
            /// Arg₀: Was dog added or removed | Arg₁: Non-null, if a team got a new member
            /// </summary>
            public Event<bool, ActorHuman> OnTeamDogsCountChanged = new Event<bool, ActorHuman>();
        }
        
        /// <summary>
        /// Events related to trains activity
        /// </summary>
        public class TrainHolder
        {
            /// <summary>
            /// Arg₀: ID of train depot that have just awaited train arrival
            /// </summary>
            public Event<string> OnArrival = new Event<string>();
            
            /// <summary>
            /// Arg₀: Resource count to be transported from the backline to the frontline
            /// </summary>
            public Event<int> OnCall = new Event<int>();
            
            /// <summary>
            /// Arg₀: Resource count transferred from the backline to the frontline
            /// </summary>
            public Event<int> OnSendFront = new Event<int>();
            
            /// <summary>
            /// Arg₀: Wounded count to be transported from the frontline to the backline 
            /// </summary>
            public Event<float> OnSendHome = new Event<float>();
            
            /// <summary>
            /// Arg₀: Civilian count that is yet to be transported from the frontline to the backline 
            /// </summary>
            public Event<int> OnEmptyTrainArrived = new Event<int>();

            /// <summary>
            /// Arg₀: Wounded count transferred from the frontline to the backline 
            /// </summary>
            public Event<float> OnWoundedCome = new Event<float>();
            
            /// <summary>
            /// Arg₀: Wounded actor transferred from the frontline to the backline
            /// </summary>
            public Event<Actor, int> OnWoundedActorCome = new Event<Actor, int>();

            /// <summary>
            /// Arg₀: Resource type purchased | Arg₁: Resource count purchased | Arg₂: Waiting time
            /// </summary>
            public Event<string, int, int> OnResourceBought = new Event<string, int, int>();
            
            /// <summary>
            /// Arg₀: Actor type purchased | Arg₁: Actor count purchased 
            /// </summary>
            public Event<string, int> OnActorBought = new Event<string, int>();

            /// <summary>
            /// Arg₀: Actor type ordered | Arg₁: Resource count ordered  
            /// </summary>
            public Event<string, int> OnActorOrder = new Event<string, int>();
            
            /// <summary>
            /// Arg₀: Actor type ordered | Arg₁: Resource count ordered  
            /// </summary>
            public Event<string, int> OnResourceOrder = new Event<string, int>();
            
            /// <summary>
            /// Arg₀: Actor type purchased | Arg₁: Waiting time
            /// </summary>
            public Event<ActorHuman, int> OnPersonelActorBought = new Event<ActorHuman, int>();
            
            /// <summary>
            /// Arg₀: Resource type canceled | Arg₁: Count canceled 
            /// </summary>
            public Event<string, int, int, int> OnTrainsCanceled = new Event<string, int, int, int>();
            
            /// <summary>
            /// Arg₀: Resource type delayed | Arg₁: Arg₂: Delay time of two trains
            /// </summary>
            public Event<string, int, Vector2, int> OnTrainsDelayed = new Event<string, int, Vector2, int>();
        }
        
        /// <summary>
        /// Events related to directly to the 3d map in general 
        /// </summary>
        public class MapHolder
        {
            /// <summary>
            /// Invoked just when the player has chosen where artillery gonna be.
            /// </summary>
            public Event OnArtilleryCall = new Event();
            
            /// <summary>
            /// Arg₀: Position of the target | Arg₁: Actor whose behaviour provoked it | Arg₂: Hits count | Arg₃: Ammo type
            /// </summary>
            public Event<Vector3, Actor, int, ArtilleryAttackController.StrikeType> OnArtilleryStrike = new Event<Vector3, Actor, int, ArtilleryAttackController.StrikeType>();
            
            /// <summary>
            /// Arg₀: Position of the target | Arg₁: Ammo type 
            /// </summary>
            public Event<Vector3, ArtilleryAttackController.StrikeType> OnShellImpact = new Event<Vector3, ArtilleryAttackController.StrikeType>();
            
            /// <summary>
            /// Invoked when artillery creates the final volley
            /// </summary>
            public Event OnArtilleryFinished = new Event();

            /// <summary>
            /// Invoked when gas creates the final wave
            /// </summary>
            public Event OnGasAttackFinished = new Event();
            
            /// <summary>
            /// Arg₀: Is the map zoomed in or out
            /// </summary>
            public Event<bool> OnGlobalMapToggle = new Event<bool>();
            /// <summary>
            /// The weather is passed as a string, while OnSeasonChanged below passes a typed
            /// TimeOfYear value. Handlers here must match on the string itself.
            /// </summary>
            public Event<string> OnWeatherChanged = new Event<string>();
            
            /// <summary>
            /// Arg₀: Current season
            /// </summary>
            public Event<DayTimeController.TimeOfYear> OnSeasonChanged = new Event<DayTimeController.TimeOfYear>();
        }
        
        /// <summary>
        /// Events related to combat
        /// </summary>
        public class CombatHolder
        {
            /// <summary>
            /// Invoked when a defense is successful
            /// </summary>
            public Event OnDefenseComplete = new Event();
            
            /// <summary>
            /// (Deprecated Event)
            /// </summary>
            public Event OnDefenseLost = new Event();
            
            /// <summary>
            /// Invoked whenever the Player has made a move to attack
            /// </summary>
            public Event OnAttack = new Event();
            
            /// <summary>
            /// Invoked when an enemy is detected but outside of attack range of players units, in order to kick off a window for the player to click on units that move upon enemy detection.
            /// </summary>
            public Event OnAttackIncoming = new Event();
            
            /// <summary>
            /// Arg₀: The actor that got struck
            /// </summary>
            public Event<ActorHuman> OnTargetStruck = new Event<ActorHuman>();
            
            /// <summary>
            /// Invoked when the final player defender is defeated
            /// </summary>
            public Event OnDefenderLost = new Event();
            
            /// <summary>
            /// Invoked when an enemy is spotted.
            /// </summary>
            public Event OnEnemyDetected = new Event();

            /// <summary>
            /// Arg₀: appearing: bool if this is appearing of disappearing
            /// </summary>
            public Event<bool> OnGasAttack = new Event<bool>();
        }
        
        /// <summary>
        /// Events related to workers
        /// </summary>
        public class WorkerHolder
        {
            /// <summary>
            /// Arg₀: The task target | Arg₁: Name of the task | Arg₂: Name of building for which this task is being created
            /// </summary>
            public Event<IWorkerTaskTarget, string, string> OnTaskCreated = new Event<IWorkerTaskTarget, string, string>();
            
            /// <summary>
            /// Arg₀: Name of the upgrade for which tasks are being created
            /// </summary>
            public Event<string> OnIssueUpgrade = new Event<string>();
            
            /// <summary>
            /// Arg₀: The task target | Arg₁: Name of the task | Arg₂: Name of building for which this task is being created
            /// </summary>
            public Event<IWorkerTaskTarget, string, string> OnTaskCompleted = new Event<IWorkerTaskTarget, string, string>();
            
            /// <summary>
            /// Arg₀: Name of the resource that was created | Arg₁: The amount of the resources created  
            /// </summary>
            public Event<string, int> OnResourceCreated = new Event<string, int>();
            
            /// <summary>
            /// Arg₀: Name of the resource being crafted | Arg₁: The progress made towards completion  
            /// </summary>
            public Event<string, float> OnResourceCreationProgress = new Event<string, float>();
            
            /// <summary>
            /// Arg₀: Whose assignment has changed | Arg₁: Name of the task they've been assigned to
            /// </summary>
            public Event<ActorHuman, string> OnWorkerAssignedToTask = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Arg₀: Whose assignment has changed | Arg₁: Name of the task they've been removed from
            /// </summary>
            public Event<ActorHuman, string> OnWorkerRemoveFromTask = new Event<ActorHuman, string>();
            
            /// <summary>
            /// Arg₀: The task that is now being assigned to
            /// </summary>
            public Event<CUIWorkersAssignmentEngineerTask> OnTaskGetAssign = new Event<CUIWorkersAssignmentEngineerTask>();
        }

        /// <summary>
        /// Events related to logic flow firing
        /// </summary>
        public class FlowHolder
        {
            /// <summary>
            /// Invoked when a `#` node is executed such as `#Restart()#`, `#AddTransitNode(1|Report_Position_FieldHospital|AIBehaviourReportSituation|Event|OnComplete)#`, `#Sector_D12_Discovered#` etc..
            /// Arg₁: Name of event
            /// </summary>
            public Event<string> OnEventTriggered = new Event<string>();
            
            /// <summary>
            /// Toggles scout marker on map via quest flow
            /// Arg 1: Marker ID
            /// Arg 2: True for SHOW and False for HIDE
            /// </summary>
            public Event<string, bool> OnToggleMarker = new Event<string, bool>();
        }
        
        /// <summary>
        /// Events related to the player sending personnel somewhere
        /// </summary>
        public class SendHolder
        {
            /// <summary>
            /// Arg₀: Id of the target link
            /// </summary>
            public Event<string> OnReachedDestination = new Event<string>();
        }
        
        /// <summary>
        /// Events related to reaching specific resource levels
        /// </summary>
        public class ResourcesHolder
        {
            /// <summary>
            /// Arg₀: Resource ID | Arg₁: Updated value (after spend)
            /// </summary>
            public Event<string, int> OnResourceSpent = new Event<string, int>();
            
            /// <summary>
            /// Arg₀: Resource ID
            /// </summary>
            public Event<string> OnAssignedRationsChange = new Event<string>();
        }

        /// <summary>
        /// This holds only argument-less events. Handlers learn that the plague started or ended,
        /// but get no state with the call.
        /// </summary>
        public class PlagueHolder
        {
            /// <summary>
            /// First time plague begun and player has to pick the treatments
            /// </summary>
            public Event OnPlagueStarted = new Event();
            
            /// <summary>
            /// Plague is over
            /// </summary>
            public Event OnPlagueEnded = new Event();
        }

        #endregion
    }
}
