/*
 * Tracks the player's workers: how many hold a trait, shift changes, shifts that match a stated
 * preference, and how many are on shift at once. Two triggers seed progress with AutoComplete at
 * initialization, then on each relevant event recount from player 0's actors and set the result
 * with ForceProgress. One adds one per matching shift change. The last is a time counter that
 * keeps a single snapshot while enough workers are on shift and clears it otherwise. Handlers are
 * attached in InitializeInner and removed in Dispose, and pooled lists are borrowed and returned
 * within a single call.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    // Progress is the number of the player's actors with a trait.
    public class GameEventTriggerOwnXActorsWithTrait : GameEventTrigger
    {
        private string trait;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.HaveXUnitsWithTrait;

        protected override void InitializeInner(ITriggerSource source)
        {
            // The trait must be read before AutoComplete, because CountWithTrait uses it.
            trait = source.GetString("trait");
            // Progress is seeded with the current count, so actors that already hold the trait
            // when the trigger starts are counted.
            AutoComplete(CountWithTrait());
            Events.Actors.States.OnTraitAdded += OnTraitChange;
            Events.Actors.States.OnTraitRemoved += OnTraitChange;
            Events.Actors.States.OnDeath += OnDeath;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnTraitAdded -= OnTraitChange;
            Events.Actors.States.OnTraitRemoved -= OnTraitChange;
            Events.Actors.States.OnDeath -= OnDeath;
        }

        private int CountWithTrait()
        {
            return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountActorsWithTrait(trait);
        }

        private void OnTraitChange(string changed, Actor actor)
        {
            // Only changes to the configured trait recount, using exact string equality.
            if (changed == trait)
            {
                // ForceProgress gets a full recount rather than a delta, so additions and removals
                // cannot drift. For example, if 4 actors hold the trait and one loses it, progress
                // becomes 3.
                ForceProgress(CountWithTrait());
            }
        }

        private void OnDeath(Actor actor, bool dispose)
        {
            // Every death recounts, whatever the dead actor's traits; the dispose flag is ignored.
            ForceProgress(CountWithTrait());
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("trait", typeof(string))
        };
    }

    // Counts shift changes of the player's workers (of a job, if given).
    public class GameEventTriggerSchiftChanged : GameEventTrigger
    {
        private string job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.ShiftChanged;

        protected override void InitializeInner(ITriggerSource source)
        {
            job = source.GetString("job");
            Events.Actors.States.OnShiftChanged += OnShiftChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnShiftChanged -= OnShiftChanged;
        }

        private void OnShiftChanged(Actor actor)
        {
            // Only actors whose Owner is 0 count. A null or empty job accepts any actor; otherwise
            // IsValidActor decides. Each event adds one, so a worker whose shift changes twice
            // adds 2.
            if (actor.Owner == 0 && (string.IsNullOrEmpty(job) || IsValidActor(actor, job)))
            {
                ChangeProgress(1);
            }
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("job", typeof(string))
        };
    }

    // Progress is the number of workers whose assigned shift is the one they prefer.
    public class GameEventTriggerShiftMatchingTraits : GameEventTrigger
    {
        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.ShiftMatchingTraits;

        protected override void InitializeInner(ITriggerSource source)
        {
            AutoComplete(CountMatching());
            Events.Actors.States.OnShiftChanged += OnShiftChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnShiftChanged -= OnShiftChanged;
        }

        private void OnShiftChanged(Actor actor)
        {
            // Any actor's shift change triggers a full recount, not just changes for actors with a
            // preference.
            ForceProgress(CountMatching());
        }

        private static int CountMatching()
        {
            // The list is borrowed from the generic pool and returned before the method returns,
            // so no caller holds it afterwards.
            var humans = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllHumans(ref humans);
            int count = 0;
            foreach (ActorHuman human in humans)
            {
                var worker = human.GetSideData<ActorSideDataWorker>();
                string preference = human.GetStringParam("WorkerPreference");
                // A human counts only when it has worker side data, a non-empty WorkerPreference
                // containing "shift", and a WorkerPreferenceContent that exactly matches the name
                // of its assigned shift enum value, as ToString gives it.
                if (worker != null && !string.IsNullOrEmpty(preference) && preference.Contains("shift")
                    && human.GetStringParam("WorkerPreferenceContent") == worker.AssignedShiftType.ToString())
                {
                    count++;
                }
            }
            Base.ObjectPool.ReturnToGenericPool(humans);
            return count;
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int))
        };
    }

    // Holds while at least "count" workers (of a job, if given) are on shift, for "timer" minutes.
    public class GameEventTriggerShiftWorkingXTime : GameEventTriggerTimeCounter
    {
        private string job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.ShiftWorkingXTime;

        protected override bool FinishWhenTimerPasses => true;

        protected override void InitializeInner(ITriggerSource source)
        {
            base.InitializeInner(source);
            // The job is read after the base setup and before the first Refresh, which uses it.
            job = source.GetString("job");
            // The actor argument is unused, so null is passed for the initial count taken at
            // startup.
            Refresh(null);
            Events.Actors.States.OnShiftStarted += Refresh;
            Events.Actors.States.OnShiftEnded += Refresh;
            // Shift start, end and change all run the same recount, and each ignores which actor
            // moved.
            Events.Actors.States.OnShiftChanged += Refresh;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnShiftStarted -= Refresh;
            Events.Actors.States.OnShiftEnded -= Refresh;
            Events.Actors.States.OnShiftChanged -= Refresh;
        }

        private void Refresh(Actor actor)
        {
            var humans = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // A missing job is passed as an empty string, never as null.
            Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsWithJob(job ?? "", ref humans);
            int onShift = 0;
            foreach (ActorHuman human in humans)
            {
                var worker = human.GetSideData<ActorSideDataWorker>();
                // A worker counts only when its shift is assigned, meaning not Unassigned, and
                // IsOnShift reports true; humans without worker data are skipped.
                if (worker != null && worker.AssignedShiftType != ActorSideDataWorker.ActorShiftType.Unassigned && worker.IsOnShift())
                {
                    onShift++;
                }
            }
            Base.ObjectPool.ReturnToGenericPool(humans);
            // Same threshold rule as the wounded trigger: below ProgressMax clears the snapshots.
            // For example, with ProgressMax 2, one worker on shift resets the streak, and two
            // start it if no snapshot exists yet.
            if (onShift < ProgressMax)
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
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("timer", typeof(int)),
            new KeyValuePair<string, Type>("job", typeof(string))
        };
    }
}
