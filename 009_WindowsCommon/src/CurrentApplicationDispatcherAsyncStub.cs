/*
 * Runs work on the WPF application dispatcher, schedules delayed actions on the task pool, and
 * drives update callbacks on one background thread. UpdateLoop adds callbacks to ActiveUpdaters
 * and starts the thread if none is running. UpdateLoopProc repeatedly snapshots that list, calls
 * each callback with the seconds since the previous pass, and unregisters those that ask to stop.
 * ActiveUpdaters is also the lock guarding UpdateLoopThread. The thread sets UpdateLoopThread to
 * null when it exits, so a later registration starts a new thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows;

using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    // Might actually be Async, not Sync, depending on situation...
    [IOCBinder(typeof(IAsyncStub))]
    public class CurrentApplicationDispatcherAsyncStub : IAsyncStub
    {
        private Thread UpdateLoopThread;
        private List<UpdateLoopDelegate> ActiveUpdaters;
        private ILog Log;

        // Note that if you use this, you better make sure that the wires are already set for logging.
        [IOCConstructor]
        public CurrentApplicationDispatcherAsyncStub(ILog logger)
        {
            ActiveUpdaters = new List<UpdateLoopDelegate>();
            this.Log = logger;
        }

        public void SyncExecute(Action a)
        {
            // Blocks the caller until the dispatcher thread has run the action;
            // Application.Current must be set.
            Application.Current.Dispatcher.Invoke(a);
        }

        public void AsyncExecute(Action a)
        {
            // Queues the action on the dispatcher and returns at once.
            Application.Current.Dispatcher.BeginInvoke(a);
        }

        public void Continuation(int sleepMilliseconds, Action continuation)
        {
            // The continuation runs on the task pool after the delay, not on the dispatcher.
            Scheduler.Schedule(TaskPoolScheduler.Default, TimeSpan.FromMilliseconds(sleepMilliseconds), continuation);
        }

        public void UpdateLoop(UpdateLoopDelegate newCallback)
        {
            bool isStarting = false;

            lock (ActiveUpdaters)
            {
                if (UpdateLoopThread == null)
                {
                    isStarting = true;
                    UpdateLoopThread = new Thread(UpdateLoopProc);
                }

                ActiveUpdaters.Add(newCallback);
            }

            if (isStarting)
            {
                // Started outside the lock; the thread's first pass takes the same lock and so
                // sees the callback just added.
                UpdateLoopThread.Start();
            }
        }

        private void UpdateLoopProc()
        {
            Stopwatch swatch = Stopwatch.StartNew();

            while (true)
            {
                List<UpdateLoopDelegate> temp;
                lock (ActiveUpdaters)
                {
                    temp = new List<UpdateLoopDelegate>(ActiveUpdaters);

                    // The thread clears its reference under the lock, so a new registration
                    // either is seen here or starts a new thread.
                    if (temp.Count == 0)
                    {
                        UpdateLoopThread = null;
                        break;
                    }
                }

                // Seconds since the previous pass, e.g. 20,000 ticks at a Frequency of 10,000,000
                // give 0.002.
                double elapsedSeconds = ((double)swatch.ElapsedTicks) / Stopwatch.Frequency;
                swatch.Restart();

                int i = 0;
                while (i < temp.Count)
                {
                    // Entries left in temp after this loop are unregistered below. So a callback
                    // returning true stays registered, and one returning false is removed.
                    bool keepRunning = temp[i]((float)elapsedSeconds);
                    if (!keepRunning)
                    {
                        ++i;
                    }
                    else
                    {
                        temp.RemoveAt(i);
                    }
                }

                if (temp.Count > 0)
                {
                    lock (ActiveUpdaters)
                    {
                        foreach (var d in temp)
                        {
                            ActiveUpdaters.Remove(d);
                        }
                    }
                }

                // Yields the CPU between passes; the actual gap depends on the system timer.
                Thread.Sleep(1);
            }

            Log.Diag("Common.ObjectTrace", "CurrentApplicationDispatcherAsyncStub: no more UpdateLoop delegates, terminating thread.");
        }
    }
}
