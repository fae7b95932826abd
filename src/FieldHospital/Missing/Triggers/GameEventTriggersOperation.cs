/*
 * Turns operation, emergency, wounded-list and resource events into progress for game-event
 * triggers. Each trigger attaches handlers to the shared Events.* events in InitializeInner and
 * detaches the same handlers in Dispose after base.Dispose, so a trigger keeps reacting until it
 * is disposed. The plain counters add one per matching event with ChangeProgress(1). The
 * time-counter subclasses record snapshots with RegisterSnapshot, except the threshold trigger,
 * which keeps one snapshot while its threshold is met and clears them when it is not. Each
 * InConnectors property builds a new list of named inputs and their types on every read.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    // Counts operations started.
    public class GameEventTriggerOperate : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.Operate;

        protected override void InitializeInner(ITriggerSource source)
        {
            Events.Gameplay.Operation.OnStart += OnOperation;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Removal uses the same method group that InitializeInner added, so it detaches
            // exactly that handler.
            Events.Gameplay.Operation.OnStart -= OnOperation;
        }

        private void OnOperation(AIBehaviourOperate operation)
        {
            // Every started operation adds exactly one, whatever the operation passed in.
            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int))
        };
    }

    // Counts operations within the timer that end as its event tells.
    public abstract class GameEventTriggerOperationOutcome : GameEventTriggerTimeCounter
    {
        /// <summary>
        /// Both Subscribe and Unsubscribe read this property, so an override must return the same
        /// event each time or Dispose will not remove the handler it added.
        /// </summary>
        protected abstract Base.Events.Event<AIBehaviourOperate> Outcome { get; }

        protected override void InitializeInner(ITriggerSource source)
        {
            // The base counter is set up before the subscription, so no outcome can register a
            // snapshot into an uninitialised base.
            base.InitializeInner(source);
            Outcome.Subscribe(OnOperation);
        }

        public override void Dispose()
        {
            base.Dispose();
            Outcome.Unsubscribe(OnOperation);
        }

        private void OnOperation(AIBehaviourOperate operation)
        {
            // Each outcome event registers one snapshot tagged with the finished or failed
            // operation.
            RegisterSnapshot(operation);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }

    public class GameEventTriggerOperationSuccess : GameEventTriggerOperationOutcome
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OperationSuccess;

        /// <summary>
        /// Success is counted from OnFinish, so every operation that raises OnFinish counts here.
        /// </summary>
        protected override Base.Events.Event<AIBehaviourOperate> Outcome => Events.Gameplay.Operation.OnFinish;
    }

    public class GameEventTriggerOperationFail : GameEventTriggerOperationOutcome
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OperationFail;

        /// <summary>
        /// Failures come from OnFail, a separate event, so one operation is not counted by both
        /// subclasses unless both events fire for it.
        /// </summary>
        protected override Base.Events.Event<AIBehaviourOperate> Outcome => Events.Gameplay.Operation.OnFail;
    }

    // Counts emergencies during operations, optionally of one emergency id.
    public class GameEventTriggerOperationEmergency : GameEventTrigger
    {
        private string emergency;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OperationEmergency;

        protected override void InitializeInner(ITriggerSource source)
        {
            // Read once at initialization; null or empty means every emergency counts.
            emergency = source.GetString("emergency");
            Events.Gameplay.Operation.OnEmergency += OnEmergency;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Operation.OnEmergency -= OnEmergency;
        }

        private void OnEmergency(AIBehaviourOperate operation)
        {
            // With an id configured, an operation whose CurrentEmergency is null is skipped, and
            // so is one whose ID differs. The null test comes first, so .ID is never read on null.
            // With no id configured, the whole test is false and every emergency adds one.
            if (!string.IsNullOrEmpty(emergency) && (operation.CurrentEmergency == null || operation.CurrentEmergency.ID != emergency))
            {
                return;
            }
            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("emergency", typeof(string))
        };
    }

    // Counts emergency prompts shown to the player within the timer.
    public class GameEventTriggerOperationEmergencyShow : GameEventTriggerTimeCounter
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OperationEmergencyShow;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            Events.UI.CustomChoicePrompt.OnEmergencyOpen += OnEmergencyOpen;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.UI.CustomChoicePrompt.OnEmergencyOpen -= OnEmergencyOpen;
        }

        /// <summary>
        /// The two bool arguments are ignored; each opened prompt registers one snapshot tagged
        /// with its callback.
        /// </summary>
        private void OnEmergencyOpen(Base.ICommunicateChoiceCallback callback, bool arg1, bool arg2)
        {
            RegisterSnapshot(callback);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }

    // Holds while at least "count" wounded wait for a decision, for "timer" minutes.
    public class GameEventTriggerUnassignedPatients : GameEventTriggerTimeCounter
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.UnassignedPatients;

        /// <summary>
        /// This override is true only in the threshold trigger here; the counting time triggers in
        /// this file keep the base value.
        /// </summary>
        protected override bool FinishWhenTimerPasses => true;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            // Refresh runs once before the handlers are attached, so a backlog that already meets
            // the threshold starts its snapshot at initialization.
            Refresh();
            Events.Gameplay.Wounded.OnListRefresh += Refresh;
            Events.Gameplay.Wounded.OnIdentify += OnWoundedChange;
            // OnIdentify and OnActorFateDecided pass an ActorHuman, so they go through the
            // OnWoundedChange adapter. OnListRefresh takes no arguments and calls Refresh
            // directly.
            Events.Gameplay.Wounded.OnActorFateDecided += OnWoundedChange;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Wounded.OnListRefresh -= Refresh;
            Events.Gameplay.Wounded.OnIdentify -= OnWoundedChange;
            Events.Gameplay.Wounded.OnActorFateDecided -= OnWoundedChange;
        }

        private void OnWoundedChange(ActorHuman human)
        {
            Refresh();
        }

        private void Refresh()
        {
            int count = 0;
            // The count is taken by enumerating player 0's WoundedActors container, so every entry
            // in it counts.
            foreach (ActorHuman human in Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).WoundedActors.Container)
            {
                count++;
            }
            // Falling below the threshold clears all snapshots, which restarts the timed streak.
            // For example, with ProgressMax 3, two wounded clears it.
            if (count < ProgressMax)
            {
                ResetSnapshots();
            }
            else if (CurrentSnapshotCount == 0)
            {
                // A snapshot is registered only when none exists, so the first one marks when the
                // threshold was met. For example, counts of 3 and then 4 keep that single
                // snapshot, and a later drop to 2 clears it.
                RegisterSnapshot();
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }

    // Counts medicine spent within the timer: a high upkeep reaches "count".
    public class GameEventTriggerHighMedicineUpkeep : GameEventTriggerTimeCounter
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.MedicineUsedState;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            Events.Gameplay.Resources.OnResourceSpent += OnResourceSpent;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Resources.OnResourceSpent -= OnResourceSpent;
        }

        private void OnResourceSpent(string resource, int count)
        {
            // string.Contains is an ordinal, case-sensitive substring test, so any resource id
            // containing "medicine" counts.
            if (!resource.Contains("medicine"))
            {
                return;
            }
            // One snapshot per unit spent: spending 3 registers 3 snapshots, and a count of 0 or
            // less registers none.
            for (int i = 0; i < count; i++)
            {
                RegisterSnapshot(resource);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int))
        };
    }
}
