using System;
namespace Common.Interfaces {
    // Provides an interface for scheduling operations in a time multiplexed environment
    public interface IAsyncStub {
        // call into event loop, in synchronous manner
        void SyncExecute(Action a);
        /// <summary>
        /// Queues the action without waiting for it, unlike SyncExecute.
        /// </summary>
        void AsyncExecute(Action a);
        /// <summary>
        /// Runs the continuation after the given delay in milliseconds.
        /// </summary>
        void Continuation(int sleepMilliseconds, Action continuation);
        // call into event loop, sending in time since last call
        void UpdateLoop(UpdateLoopDelegate newCallback);
    }
}
