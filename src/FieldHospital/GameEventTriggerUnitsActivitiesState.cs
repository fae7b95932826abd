/*
 * Completes a game event once enough human actors with a given job are idle, working or resting in
 * a given building. Initialization reads the parameters and checks the current counts once,
 * auto-completing if the goal is already met. It then subscribes the handlers that match the
 * chosen state. Each later actor event triggers a recount that either advances progress or resets
 * it to zero. All counts are taken from player agent 0's actors.
 */
namespace FieldHospital {
    public class GameEventTriggerUnitsActivitiesState : GameEventTrigger {
        private string job;
        private string building;
        private ActivitiesState state;

        private int countOfActors;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.UnitsActivitiesState;
        protected override void InitializeInner (GameEventTrigger.ITriggerSource source) {
            job = source.GetString ("job");
            building = source.GetString ("building");
            // A building value of "---" is stored as an empty string, so later comparisons and
            // counts receive the empty string rather than that marker.
            if (building == "---") building = string.Empty;
            // The int maps onto the enum order below. A value outside 0 to 2 subscribes no
            // handler, and CheckStatesOfActors then returns false.
            state = (ActivitiesState) source.GetInt ("state");
            countOfActors = source.GetInt ("countOfActors");

            
            // This check runs before any handler is subscribed, so a goal that is already met
            // completes without waiting for an actor event.
            if (CheckStatesOfActors ()) {
                AutoComplete (1);
            }

            switch (state) {
                case ActivitiesState.idle:
                    Events.Actors.States.OnBecomeIdle += OnChangeIdleStatus;
                    Events.Actors.States.OnAddToBehaviour += OnChangeIdleStatus;
                    break;
                case ActivitiesState.working:
                    Events.Actors.States.OnBecomeIdle += OnChangeBehaviourStatus;
                    Events.Actors.States.OnAddToBehaviour += OnChangeBehaviourStatus;
                    break;
                case ActivitiesState.resting:
                    Events.ActorsHolder.OnEnter += CheckRestingActors;
                    Events.ActorsHolder.OnLeave += CheckRestingActors;
                    break;
            }
        }
        public override void Dispose () {
            base.Dispose();
            // This switch mirrors the one in InitializeInner so that exactly the handlers that
            // were added are removed. That only holds if state is unchanged since initialization.
            switch (state) {
                case ActivitiesState.idle:
                    Events.Actors.States.OnBecomeIdle -= OnChangeIdleStatus;
                    Events.Actors.States.OnAddToBehaviour -= OnChangeIdleStatus;
                    break;
                case ActivitiesState.working:
                    Events.Actors.States.OnBecomeIdle -= OnChangeBehaviourStatus;
                    Events.Actors.States.OnAddToBehaviour -= OnChangeBehaviourStatus;
                    break;
                case ActivitiesState.resting:
                    Events.ActorsHolder.OnEnter -= CheckRestingActors;
                    Events.ActorsHolder.OnLeave -= CheckRestingActors;
                    break;
            }
        }

        /// <summary>
        /// The goal is a threshold, not an exact match. For example, with countOfActors 3, a count
        /// of 4 returns true and a count of 2 returns false.
        /// </summary>
        private bool CheckStatesOfActors() {
            PlayerHuman player = Base.PlayersManager.GetPlayerAgent (0) as PlayerHuman;
            switch (state) {
                case ActivitiesState.idle:
                    return countOfActors <= player.Actors.CountWorkingOrIdleActorsInBuilding (job, building, true);
                case ActivitiesState.working:
                    return countOfActors <= player.Actors.CountWorkingOrIdleActorsInBuilding (job, building, false);
                case ActivitiesState.resting:
                    return countOfActors <= player.Actors.CountActorsWithBehaviour (BehaviourType.RestingPlaceLoop, true, job, building);
                default:
                    return false;
            }
        }
        private void OnChangeBehaviourStatus(Actor actor) {
            CheckActor (actor, false);
        }
        /// <summary>
        /// Both becoming idle and being added to a behaviour route here, so an actor leaving idle
        /// also forces a recount.
        /// </summary>
        private void OnChangeIdleStatus (Actor actor) {
            CheckActor (actor, true);
        }
        /// <summary>
        /// The recount happens only when the actor has the job, the building is found and
        /// ActorContaining holds; otherwise progress is left as it is. With countOfActors 2 and a
        /// count of 1, progress is forced back to 0.
        /// </summary>
        private void CheckActor (Actor actor, bool checkIdle) {
            if (actor is not ActorHuman human)
                return;

            if (human.IsJob (job)) {
                PlayerHuman player = Base.PlayersManager.GetPlayerAgent (0) as PlayerHuman;
                if (player.Actors.FindBuilding (building, "", 0) && human.ActorContaining) {
                    if (countOfActors <= player.Actors.CountWorkingOrIdleActorsInBuilding (job, building, checkIdle)) {
                        ChangeProgress(1);
                        return;
                    }
                    ForceProgress (0);
                }
            }
        }
        private void CheckRestingActors(ActorHolder holder, ActorHuman human) {
            if (!human.IsJob (job)) {
                return;
            }
            // Buildings are compared by TypeNoTier, so any tier of the building type matches.
            // Holders without a building are ignored.
            if (holder.Building != null && holder.Building.TypeNoTier == building) {
                PlayerHuman player = Base.PlayersManager.GetPlayerAgent (0) as PlayerHuman;
                if (countOfActors <= player.Actors.CountActorsWithBehaviour (BehaviourType.RestingPlaceLoop, true, job, building)) {
                    ChangeProgress(1);
                    return;
                }
                ForceProgress (0);
            }
        }
        
        /// <summary>
        /// These names and types match the keys read in InitializeInner, so renaming a key means
        /// changing both places.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors => new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> {
            new System.Collections.Generic.KeyValuePair<string, System.Type>("job", typeof (string)),
            new System.Collections.Generic.KeyValuePair<string, System.Type>("building", typeof (string)),
            new System.Collections.Generic.KeyValuePair<string, System.Type>("state", typeof (ActivitiesState)),
            new System.Collections.Generic.KeyValuePair<string, System.Type>("countOfActors", typeof (int))
        };

        /// <summary>
        /// The declaration order fixes the stored int values: idle is 0, working is 1 and resting
        /// is 2.
        /// </summary>
        private enum ActivitiesState {
            idle, working, resting
        }
    }
}
