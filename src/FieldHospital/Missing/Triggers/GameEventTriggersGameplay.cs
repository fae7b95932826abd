/*
 * Defines the concrete game event triggers for gameplay events. Each trigger reads its parameters
 * from the trigger source in InitializeInner, subscribes to global events there, and unsubscribes
 * in Dispose. Handlers either add to progress with ChangeProgress, set progress to a value read
 * fresh with ForceProgress, or, in the GameEventTriggerTimeCounter subclasses, register and reset
 * minute snapshots. Triggers that track a current value read the player at index 0 as a
 * PlayerHuman. Each InConnectors list names the parameters its trigger takes.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    // Counts scouting missions started, optionally of one mission.
    public class GameEventTriggerStartScouting : GameEventTrigger
    {
        private string mission;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.ScoutingStart;

        protected override void InitializeInner(ITriggerSource source)
        {
            mission = source.GetString("mission");
            Events.Gameplay.Scouting.OnStart += OnScoutingStart;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Scouting.OnStart -= OnScoutingStart;
        }

        private void OnScoutingStart(AIBehaviourScout scout)
        {
            // An empty mission counts every scouting start.
            if (!string.IsNullOrEmpty(mission) && scout.Mission != mission)
            {
                return;
            }
            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("mission", typeof(string))
        };
    }

    // Progress is the value of a meta param of the player.
    public class GameEventTriggerMetaParamChange : GameEventTrigger
    {
        private string param;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.MetaParamChange;

        protected override void InitializeInner(ITriggerSource source)
        {
            param = source.GetString("param");
            // The value is checked at start, so a param that is already high counts without
            // waiting for a change.
            AutoComplete(CurrentValue);
            Events.Player.State.OnMetaParamChange += OnMetaParamChange;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.State.OnMetaParamChange -= OnMetaParamChange;
        }

        private int CurrentValue => Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Metadata[param];

        private void OnMetaParamChange(string changed)
        {
            if (changed == param)
            {
                ForceProgress(CurrentValue);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("param", typeof(string))
        };
    }

    // Counts game minutes since the trigger started.
    public class GameEventTriggerTime : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.Time;

        protected override void InitializeInner(ITriggerSource source)
        {
            Events.Gameplay.Time.OnMinutePass += OnMinutePass;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Time.OnMinutePass -= OnMinutePass;
        }

        private void OnMinutePass(int hour, int minute)
        {
            // Each minute adds 1, whatever the hour and minute, counting only from subscription.
            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int))
        };
    }

    // Counts each time the clock reaches hour:minute.
    public class GameEventTriggerOnTime : GameEventTrigger
    {
        private int hour;
        private int minute;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OnTime;

        protected override void InitializeInner(ITriggerSource source)
        {
            hour = source.GetInt("hour");
            minute = source.GetInt("minute");
            Events.Gameplay.Time.OnMinutePass += OnMinutePass;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Time.OnMinutePass -= OnMinutePass;
        }

        private void OnMinutePass(int hour, int minute)
        {
            // The parameters hide the fields of the same name, so the fields are read through
            // this.
            if (hour == this.hour && minute == this.minute)
            {
                ChangeProgress(1);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("hour", typeof(int)),
            new KeyValuePair<string, Type>("minute", typeof(int))
        };
    }

    // Counts actors (of a job, if given) entering a building of a type.
    public class GameEventTriggerMoveToBuilding : GameEventTrigger
    {
        private string building;
        private string actor;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.MoveToBuilding;

        protected override void InitializeInner(ITriggerSource source)
        {
            building = source.GetString("building");
            actor = source.GetString("actor");
            Events.ActorsHolder.OnEnter += OnEnter;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.ActorsHolder.OnEnter -= OnEnter;
        }

        private void OnEnter(ActorHolder holder, ActorHuman human)
        {
            // Only actors of owner 0 count, and only when they enter a holder that belongs to a
            // building.
            if (human.Owner != 0 || holder.Building == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(building) && !holder.Building.IsType(building))
            {
                return;
            }
            // An empty building or actor filter lets every value pass.
            if (!string.IsNullOrEmpty(actor) && !IsValidActor(human, actor))
            {
                return;
            }
            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("building", typeof(string)),
            new KeyValuePair<string, Type>("actor", typeof(string))
        };
    }

    // Progress is the number of the player's actors of a job assigned to a building type.
    public class GameEventTriggerUnitCountAssignedQuest : GameEventTrigger
    {
        private string building;
        private string job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.UnitCountAssignedQuest;

        protected override void InitializeInner(ITriggerSource source)
        {
            building = source.GetString("building");
            job = source.GetString("job");
            // The count at start is passed in, so actors already assigned count at once.
            AutoComplete(CountAssigned());
            Events.Actors.States.OnAssignToBuilding += OnAssignmentChange;
            Events.Actors.States.OnRemoveFromBuilding += OnAssignmentChange;
            Events.Actors.States.OnDeath += OnDeath;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnAssignToBuilding -= OnAssignmentChange;
            Events.Actors.States.OnRemoveFromBuilding -= OnAssignmentChange;
            Events.Actors.States.OnDeath -= OnDeath;
        }

        private int CountAssigned()
        {
            return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountAllActorsWithJobInBuilding(job, building);
        }

        private void OnAssignmentChange(ActorHuman human, string assigned)
        {
            // Each assignment change recounts the whole job and building pair; the assigned
            // argument is not used.
            ForceProgress(CountAssigned());
        }

        private void OnDeath(Actor actor, bool dispose)
        {
            // Every death triggers a recount, whatever the dead actor's job.
            ForceProgress(CountAssigned());
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("building", typeof(string)),
            new KeyValuePair<string, Type>("job", typeof(string))
        };
    }

    /// <summary>
    /// Counts the same way as the quest variant under a different trigger type, and repeats the
    /// connector list as its own private member.
    /// </summary>
    public class GameEventTriggerUnitCountAssignedEvent : GameEventTriggerUnitCountAssignedQuest
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.UnitCountAssignedEvent;

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("building", typeof(string)),
            new KeyValuePair<string, Type>("job", typeof(string))
        };
    }

    // Holds while the shared morale is at a level (PlayerMetadataContainer.MoraleTreshold), for "timer" minutes.
    public class GameEventTriggerSharedMorale : GameEventTriggerTimeCounter
    {
        private PlayerMetadataContainer.MoraleTreshold treshold;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.SharedMorale;

        /// <summary>
        /// Timer-finish mode: the morale must stay at the level for "timer" minutes after the first
        /// snapshot.
        /// </summary>
        protected override bool FinishWhenTimerPasses => true;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            treshold = (PlayerMetadataContainer.MoraleTreshold)source.GetInt("treshold");
            // The morale is checked once at start, so a level that already holds starts the wait
            // at minute 0.
            OnMetaParamChange("globalMorale");
            Events.Player.State.OnMetaParamChange += OnMetaParamChange;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.State.OnMetaParamChange -= OnMetaParamChange;
        }

        private void OnMetaParamChange(string param)
        {
            if (param != "globalMorale")
            {
                return;
            }
            // Leaving the level clears the stamp; reaching it adds a stamp only when none exists,
            // so the wait is timed from entry. With a timer of 30 and entry at minute 10, the
            // trigger completes at minute 40 if the morale never leaves the level.
            if (Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Metadata.GetMoraleTreshold() != treshold)
            {
                ResetSnapshots();
            }
            else if (CurrentSnapshotCount == 0)
            {
                RegisterSnapshot();
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("timer", typeof(int)),
            new KeyValuePair<string, Type>("treshold", typeof(int))
        };
    }

    // Progress is the shared morale value.
    public class GameEventTriggerSharedMoraleValue : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.SharedMoraleValue;

        protected override void InitializeInner(ITriggerSource source)
        {
            // The target comes from "morale", so progress is compared with that value and not with
            // a count.
            ProgressMax = source.GetInt("morale");
            // The trigger subscribes only when AutoComplete with the current morale returns false.
            if (!AutoComplete(Morale))
            {
                Events.Player.State.OnMetaParamChange += OnMetaParamChange;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Player.State.OnMetaParamChange -= OnMetaParamChange;
        }

        private static int Morale => Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Metadata["globalMorale"];

        private void OnMetaParamChange(string param)
        {
            if (param == "globalMorale")
            {
                ForceProgress(Morale);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("morale", typeof(int))
        };
    }

    // Counts train arrivals (of one arrival id, if given) within the timer.
    public class GameEventTriggerTrainArrival : GameEventTriggerTimeCounter
    {
        private string arrival;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.TrainArrival;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            arrival = source.GetString("arrival");
            Events.Gameplay.Train.OnArrival += OnArrival;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Train.OnArrival -= OnArrival;
        }

        private void OnArrival(string arrivalId)
        {
            // An empty arrival id counts every arrival; the id passed as snapshot data is not used
            // by the base.
            if (string.IsNullOrEmpty(arrival) || arrival == arrivalId)
            {
                RegisterSnapshot(arrivalId);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int)),
            new KeyValuePair<string, Type>("arrival", typeof(string))
        };
    }

    public class GameEventTriggerNutritiousRationsTime : GameEventTriggerRationsBase
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.NutritiousRationsTime;

        /// <summary>
        /// This is the rations type the base works with.
        /// </summary>
        protected override string RationsType => "nutritious_rations";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }

    // Counts meals eaten within the timer.
    public class GameEventTriggerOnMeal : GameEventTriggerTimeCounter
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OnMeal;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            Events.Actors.States.OnMeal += OnMeal;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnMeal -= OnMeal;
        }

        private void OnMeal(ActorHuman human)
        {
            // Every meal counts, by any actor of any owner.
            RegisterSnapshot(human);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }

    // Counts openings of a HUD view within the timer.
    public class GameEventTriggerUIEnter : GameEventTriggerTimeCounter
    {
        private string view;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.UIEnter;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            view = source.GetString("view");
            Events.UI.Other.OnUIToggle += OnUIToggle;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.UI.Other.OnUIToggle -= OnUIToggle;
        }

        private void OnUIToggle(string viewName, bool toggled)
        {
            // Only openings count, when toggled is true; closing a view adds nothing.
            if (toggled && (string.IsNullOrEmpty(view) || view == viewName))
            {
                RegisterSnapshot(viewName);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int)),
            new KeyValuePair<string, Type>("view", typeof(string))
        };
    }

    // Counts personnel ordered by train (of a job tier, if given).
    public class GameEventTriggerOrderActor : GameEventTrigger
    {
        private string actorJob;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OrderActor;

        protected override void InitializeInner(ITriggerSource source)
        {
            actorJob = source.GetString("jobTier");
            Events.Gameplay.Train.OnActorOrder += OnActorOrder;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Train.OnActorOrder -= OnActorOrder;
        }

        private void OnActorOrder(string job, int count)
        {
            if (string.IsNullOrEmpty(actorJob) || actorJob == job)
            {
                // Progress grows by the number ordered, not by the number of orders: one order of
                // 3 adds 3.
                ChangeProgress(count);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("jobTier", typeof(string)),
            new KeyValuePair<string, Type>("count", typeof(float))
        };
    }

    // Counts resources ordered by train (of one resource, if given).
    public class GameEventTriggerOrderResource : GameEventTrigger
    {
        private string resource;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OrderResource;

        protected override void InitializeInner(ITriggerSource source)
        {
            resource = source.GetString("resource");
            Events.Gameplay.Train.OnResourceOrder += OnResourceOrder;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Train.OnResourceOrder -= OnResourceOrder;
        }

        private void OnResourceOrder(string ordered, int count)
        {
            if (string.IsNullOrEmpty(resource) || resource == ordered)
            {
                // As with actor orders, each order adds its count, so one order of 5 adds 5.
                ChangeProgress(count);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("resource", typeof(string)),
            new KeyValuePair<string, Type>("count", typeof(float))
        };
    }
}
