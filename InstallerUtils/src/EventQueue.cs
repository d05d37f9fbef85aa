using System;
using System.Collections.Generic;
using System.Threading;
using SimpleLog;

namespace InstallerUtils
{
    /// <summary>
    /// Thread safe FIFO of events for the manager threads: timers, callbacks and other threads
    /// enqueue, one worker thread blocks in DeqEvent and handles the events one by one.
    /// </summary>
    public class EventQueue<T>
    {
        /// <summary>
        /// How long Dispose waits for the worker thread to end.
        /// </summary>
        private const int workerJoinTimeoutMs = 10000;

        private readonly LinkedList<T> events = new LinkedList<T>();
        private readonly Func<T, T, bool> comparer;

        /// <summary>
        /// Set by Dispose: the next DeqEvent returns default (null) instead of waiting, so the
        /// worker loop gets back to its running check.
        /// </summary>
        private bool wakeUp = false;

        /// <summary>
        /// Without a comparer, duplicates are found with the type's Equals.
        /// </summary>
        public EventQueue()
            : this(null)
        {
        }

        /// <param name="comparer">(newEvent, queuedEvent) returns true when the two are duplicates</param>
        public EventQueue(Func<T, T, bool> comparer)
        {
            this.comparer = comparer ?? ((a, b) => EqualityComparer<T>.Default.Equals(a, b));
        }

        /// <summary>
        /// Adds an event and wakes the worker.
        /// </summary>
        /// <param name="e">The event</param>
        /// <param name="dropDuplicates">If a queued event is a duplicate of e, that older event is
        /// dropped and e takes its place in the queue, so repeated events (timer ticks, newer
        /// answers) never pile up and the newest data is the one handled</param>
        /// <param name="pushFrontOfQueue">e is handled before every event already queued</param>
        public void EnqEvent(T e, bool dropDuplicates = false, bool pushFrontOfQueue = false)
        {
            lock (events)
            {
                if (dropDuplicates)
                {
                    for (LinkedListNode<T> node = events.First; node != null; node = node.Next)
                    {
                        if (comparer(e, node.Value))
                        {
                            node.Value = e;
                            return;
                        }
                    }
                }
                if (pushFrontOfQueue)
                {
                    events.AddFirst(e);
                }
                else
                {
                    events.AddLast(e);
                }
                Monitor.PulseAll(events);
            }
        }

        /// <summary>
        /// Waits until an event is queued and returns it. Returns default (null for the event
        /// classes) once after Dispose, so a worker blocked here can see that it has to stop.
        /// </summary>
        public T DeqEvent()
        {
            lock (events)
            {
                while (events.Count == 0 && !wakeUp)
                {
                    Monitor.Wait(events);
                }
                if (wakeUp)
                {
                    wakeUp = false;
                    return default(T);
                }
                T e = events.First.Value;
                events.RemoveFirst();
                return e;
            }
        }

        /// <summary>
        /// Number of events waiting.
        /// </summary>
        public int EventCount()
        {
            lock (events)
            {
                return events.Count;
            }
        }

        /// <summary>
        /// A copy of the waiting events, in the order they will be handled.
        /// </summary>
        public List<T> getElements()
        {
            lock (events)
            {
                return new List<T>(events);
            }
        }

        /// <summary>
        /// Stops the worker: the caller clears its running flag first, then this wakes the worker
        /// blocked in DeqEvent (which returns default) and waits for the worker thread to end.
        /// The queue can be used again afterwards, e.g. when the manager is started again.
        /// </summary>
        /// <param name="purge">Drop the events still waiting</param>
        /// <param name="worker">The thread that calls DeqEvent; not waited for when null or when
        /// it is the calling thread</param>
        public void Dispose(bool purge, Thread worker)
        {
            lock (events)
            {
                if (purge)
                {
                    if (events.Count > 0)
                    {
                        Log.Debug("EventQueue: Dispose drops {0} events", events.Count);
                    }
                    events.Clear();
                }
                wakeUp = true;
                Monitor.PulseAll(events);
            }

            if (worker == null || worker == Thread.CurrentThread)
            {
                return;
            }
            // A thread that was never started is not alive and is not waited for.
            if (worker.IsAlive && !worker.Join(workerJoinTimeoutMs))
            {
                Log.Error("EventQueue: Thread {0} did not stop within {1} ms", worker.Name, workerJoinTimeoutMs);
                return;
            }
            lock (events)
            {
                // The worker has ended without taking the wake-up, so a later worker must not get it.
                wakeUp = false;
            }
        }
    }
}
