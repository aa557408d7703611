/*
 * Wraps a ManualResetEventSlim so that one thread can block until another calls Signal. The
 * untimed WaitForSignal resets the event after waking. The timed overload leaves the event set, so
 * later waits return at once until Reset is called.
 */
using System;
using System.Threading;

using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    [IOCBinder(typeof (IBlockingSignaller))]
    class EventBlockingSignaller : IBlockingSignaller, IDisposable
    {
        private ManualResetEventSlim Event;
        private bool IsDisposed;

        public EventBlockingSignaller()
        {
            Event = new ManualResetEventSlim(false);
        }

        public void Signal()
        {
            Event.Set();
        }

        public void WaitForSignal()
        {
            Event.Wait();
            // Resetting here makes each Signal release one round of the untimed wait.
            Event.Reset();
        }

        public void Reset()
        {
            Event.Reset();
        }

        public bool IsClosed
        {
            get
            {
                return (IsDisposed || Event.WaitHandle.SafeWaitHandle.IsClosed);
            }
        }

        public bool WaitForSignal(int maxWaitMilliseconds)
        {
            // Returns false when the time runs out, true when signalled.
            return Event.Wait(maxWaitMilliseconds);
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (!IsDisposed)
            {
                Event.Dispose();
                IsDisposed = true;
            }
        }
    }
}
