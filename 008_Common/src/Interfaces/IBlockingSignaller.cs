using System;
namespace Common.Interfaces {
    /// <summary>
    /// Disposable, so callers should release it once the wait is over, as WaitTo.Get does with
    /// using.
    /// </summary>
    public interface IBlockingSignaller : IDisposable {
        // Sets the signal
        void Signal();
        // Resets the signal
        void Reset();
        // Has Signal been hit
        bool IsClosed { get; }
        // Wait for signal to be hit
        void WaitForSignal();
        // Wait for signal to be hit
        bool WaitForSignal(int maxWaitMilliseconds);
        
    }
}
