/*
 * Provides two trigger bases for game events. GameEventTriggerTimeCounter keeps a count of game
 * minutes that OnMinutePass advances, plus a list of minute stamps that subclasses add with
 * RegisterSnapshot and clear with ResetSnapshots. It turns those stamps into progress in one of
 * two ways, chosen by FinishWhenTimerPasses. GameEventTriggerOwnXActorsOfJob recounts the first
 * player's actors of a job whenever an actor of that job dies, changes state, spawns or changes
 * owner.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    // Counts snapshots (moments a condition was met) over game minutes. With FinishWhenTimerPasses the condition
    // must hold "timer" minutes after its first snapshot; otherwise the snapshots of the last "timer" minutes
    // (all of them when timer is 0) are the progress.
    public abstract class GameEventTriggerTimeCounter : GameEventTrigger
    {
        /// <summary>
        /// In timer-finish mode the list holds at most one stamp: the minute of the first snapshot.
        /// </summary>
        private readonly List<int> _snapshots = new List<int>();
        private int _timer;
        /// <summary>
        /// This counts minutes since InitializeInner, not the clock's hour and minute.
        /// </summary>
        private int _minutes;

        protected virtual bool FinishWhenTimerPasses => false;

        protected int CurrentSnapshotCount => _snapshots.Count;

        protected override void InitializeInner(ITriggerSource source)
        {
            _timer = source.GetInt("timer");
            _minutes = 0;
            _snapshots.Clear();
            Events.Gameplay.Time.OnMinutePass += OnMinutePass;
        }

        public override void Dispose()
        {
            Events.Gameplay.Time.OnMinutePass -= OnMinutePass;
            _snapshots.Clear();
            base.Dispose();
        }

        /// <summary>
        /// The data argument is not used here. In window mode, snapshots at minutes 3 and 5 give a
        /// progress of 2.
        /// </summary>
        protected void RegisterSnapshot(object data = null)
        {
            if (FinishWhenTimerPasses)
            {
                if (_snapshots.Count == 0)
                {
                    _snapshots.Add(_minutes);
                }
                // The timer is checked at once, so a timer of 0 completes on the first snapshot,
                // because 0 minutes passed is at least 0.
                CheckTimer();
                return;
            }
            _snapshots.Add(_minutes);
            ForceProgress(_snapshots.Count);
        }

        protected void ResetSnapshots()
        {
            // In timer-finish mode, progress is left alone; clearing the stamp only makes the wait
            // start again from the next snapshot.
            _snapshots.Clear();
            if (!FinishWhenTimerPasses)
            {
                ForceProgress(0);
            }
        }

        private void OnMinutePass(int hour, int minute)
        {
            _minutes++;
            if (FinishWhenTimerPasses)
            {
                CheckTimer();
                return;
            }
            // With a timer of 10 and stamps [3, 5], minute 13 drops stamp 3 (13 - 3 = 10) and sets
            // progress to 1, and minute 15 sets it to 0. A timer of 0 never drops any stamp.
            if (_timer > 0 && _snapshots.RemoveAll(time => _minutes - time >= _timer) > 0)
            {
                ForceProgress(_snapshots.Count);
            }
        }

        private void CheckTimer()
        {
            // The IsComplete check keeps progress from being forced again after completion.
            if (_snapshots.Count > 0 && _minutes - _snapshots[0] >= _timer && !IsComplete)
            {
                ForceProgress(ProgressMax);
            }
        }
    }

    // Progress is the number of the player's living actors of a job.
    public class GameEventTriggerOwnXActorsOfJob : GameEventTrigger
    {
        protected string job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.OwnXActorsOfJob;

        protected override void InitializeInner(ITriggerSource source)
        {
            job = source.GetString("job");
            // The count at start is passed in, so actors already owned count without waiting for
            // an event.
            AutoComplete(CountOwned());
            Events.Actors.States.OnDeath += OnActorDeath;
            Events.Actors.States.OnStatesChanged += OnActorStateChange;
            Events.Actors.States.OnSpawn += OnActorStateChange;
            Events.Actors.States.OnOwnerChange += OnActorStateChange;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnDeath -= OnActorDeath;
            Events.Actors.States.OnStatesChanged -= OnActorStateChange;
            Events.Actors.States.OnSpawn -= OnActorStateChange;
            Events.Actors.States.OnOwnerChange -= OnActorStateChange;
        }

        protected virtual void OnActorDeath(Actor actor, bool dispose)
        {
            // Deaths of actors in other jobs cannot change the count, so they cause no recount.
            if (actor is ActorHuman human && human.IsJob(job))
            {
                ForceProgress(CountOwned());
            }
        }

        protected virtual void OnActorStateChange(Actor actor)
        {
            if (actor is ActorHuman human && human.IsJob(job))
            {
                ForceProgress(CountOwned());
            }
        }

        protected int CountOwned()
        {
            // The count always uses the player at index 0, read as a PlayerHuman.
            return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountActors(job, false, true, false);
        }

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("job", typeof(string))
        };
    }
}
