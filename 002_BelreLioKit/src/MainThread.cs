/*
 * Runs work queued from any thread on Unity's main thread: Init records which thread is main, Run
 * executes inline there and queues elsewhere, and Drain, called each frame by the host, empties
 * the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace BelreLio.Kit
{
    /// <summary>
    /// Hops work onto Unity's main thread. Installed once per domain with [RuntimeInitializeOnLoadMethod]
    /// (SubsystemRegistration); tests call Init explicitly.
    /// </summary>
    public static class MainThread
    {
        static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Stays -1 until Init runs, so before that IsMain is false and Run queues everything.
        /// </summary>
        static int _mainId = -1;
        public static bool IsMain => Thread.CurrentThread.ManagedThreadId == _mainId;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Init() => _mainId = Thread.CurrentThread.ManagedThreadId;

        public static void Post(Action a) { if (a != null) Queue.Enqueue(a); }
        public static void Run(Action a) { if (IsMain) { a?.Invoke(); } else Post(a); }

        /// <summary>Execute queued actions; returns how many ran. A failing action logs and the rest still run.</summary>
        public static int Drain()
        {
            int n = 0;
            // Actions enqueued while draining run in the same call, because the loop continues
            // until the queue is empty.
            while (Queue.TryDequeue(out var a)) { n++; try { a(); } catch (Exception ex) { Debug.LogException(ex); } }
            return n;
        }
    }
}
