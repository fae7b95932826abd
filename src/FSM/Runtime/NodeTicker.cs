/*
 * Keeps one static list of running threads and drives them from the Update of a single scene
 * object, which Register creates on demand. Each frame runs three passes over one snapshot of the
 * list in a fixed order: Tick every running thread, RareTick them when the timer crosses the
 * interval, then end auto-collected threads that have gone idle. Running is checked in every pass
 * because an earlier pass may have ended a thread. OnDestroy force-ends what is left, but only
 * when the destroyed object was the current singleton.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FSM
{
    // Ticks the running threads each frame, rare-ticks them every rareTickInterval seconds of game time,
    // and ends an auto-collected thread once nothing in it ticks, waits or listens.
    // It lives with the scene: the threads still running when it goes (scene change) are ended.
    public class NodeTicker : MonoSingleton<NodeTicker>
    {
        /// <summary>
        /// Static, so threads registered before any ticker exists, or while one is being replaced,
        /// are kept; ActiveThreads and Threads both hand out this same list, not a copy.
        /// </summary>
        private static readonly List<NodeThread> _threads = new List<NodeThread>();

        [SerializeField]
        private float rareTickInterval = 1f;

        /// <summary>
        /// Accumulates Time.deltaTime between rare ticks.
        /// </summary>
        private float _rareTimer;

        public List<NodeThread> ActiveThreads { get { return _threads; } }

        internal static List<NodeThread> Threads { get { return _threads; } }

        /// <summary>
        /// Linear scan that returns the first thread with a matching ThreadID, or null when none
        /// matches.
        /// </summary>
        public static NodeThread FindThreadByID(int id)
        {
            for (int i = 0; i < _threads.Count; i++)
            {
                if (_threads[i].ThreadID == id)
                {
                    return _threads[i];
                }
            }
            return null;
        }

        internal static void Register(NodeThread thread)
        {
            // The Contains check keeps a thread from being listed, and so ticked, twice per frame.
            if (!_threads.Contains(thread))
            {
                _threads.Add(thread);
            }
            if (!MonoSingleton<NodeTicker>.Exists)
            {
                new GameObject("NodeTicker").AddComponent<NodeTicker>();
            }
        }

        internal static void Unregister(NodeThread thread)
        {
            _threads.Remove(thread);
        }

        public override void OnDestroy()
        {
            // Read before base.OnDestroy runs, so destroying a duplicate ticker does not end the
            // threads of the live one.
            bool wasCurrent = ReferenceEquals(MonoSingleton<NodeTicker>.Exists ? MonoSingleton<NodeTicker>.Instance : null, this);
            base.OnDestroy();
            if (wasCurrent)
            {
                // Iterates a copy so the list can change while threads are being ended.
                foreach (NodeThread thread in _threads.ToArray())
                {
                    thread.ForceEndThread(true);
                }
            }
        }

        private void Update()
        {
            // Threads registered during this frame's ticks are missing from the snapshot and are
            // first ticked next frame.
            NodeThread[] threads = _threads.ToArray();
            foreach (NodeThread thread in threads)
            {
                if (thread.Running)
                {
                    thread.Tick();
                }
            }
            _rareTimer += Time.deltaTime;
            if (_rareTimer >= rareTickInterval)
            {
                // Subtracting keeps the overshoot: with interval 1 and a timer of 1.25, it becomes
                // 0.25. A long frame still gives at most one rare tick.
                _rareTimer -= rareTickInterval;
                foreach (NodeThread thread in threads)
                {
                    if (thread.Running)
                    {
                        thread.RareTick();
                    }
                }
            }
            // Runs last, so idleness is judged after this frame's ticks and rare ticks.
            foreach (NodeThread thread in threads)
            {
                if (thread.Running && thread.AutoCollect && thread.IsIdle)
                {
                    thread.EndThread();
                }
            }
        }
    }
}
