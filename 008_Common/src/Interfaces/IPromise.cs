using System;

namespace Common.Interfaces {
    /// <summary>
    /// Callback for UpdateLoop that receives the time elapsed since the previous call as a float.
    /// </summary>
    public delegate bool UpdateLoopDelegate(float timeSinceLast);
    /// <summary>
    /// A promise starts Unfulfilled and then settles once as Resolved or Rejected.
    /// </summary>
    public enum PromiseState {
        Unfulfilled = 0,
        Resolved    = 1,
        Rejected    = 2
    }
    public interface IPromise<T> {
        /// <summary>
        /// Resolve, Reject and Then return a promise so that calls can be chained.
        /// </summary>
        PromiseState State { get; }
        // Resolve the promise with data
        IPromise<T> Resolve(T data);
        // Reject the promise with reason
        IPromise<T> Reject(Exception reason);
        // Handle function continuation
        IPromise<T> Then(Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject);
        /// <summary>
        /// This overload lets each handler return a replacement value or exception for later
        /// handlers in the chain.
        /// </summary>
        IPromise<T> Then(Func<IPromise<T>, T, T> onResolve, Func<IPromise<T>, Exception, Exception> onReject);
        // Either just handle the resolve, or just handle the reject
        IPromise<T> Next(Action<IPromise<T>, T> onResolve, Action<IPromise<T>, Exception> onReject);
    }
}
