using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace WindowsCommon
{
    /// <summary>
    /// Some extension methods to Microsoft's Rx Reactive Extensions
    /// </summary>
    public static class RxBufferWithTimeout
    {
        /// <summary>
        /// Periodically gather items emitted by an Observable into bundles and emit these
        /// bundles rather than emitting the items one at a time, or after a timeout if
        /// the buffer has not filled.
        /// 
        /// This version uses TaskPoolScheduler.Default.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static IObservable<TSource[]> BufferWithTimeout<TSource>(this IObservable<TSource> source, TimeSpan timeout)
        {
            return source.BufferWithTimeout(timeout, TaskPoolScheduler.Default, false);
        }

        /// <summary>
        /// Periodically gather items emitted by an Observable into bundles and emit these
        /// bundles rather than emitting the items one at a time, or after a timeout if
        /// the buffer has not filled.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static IObservable<TSource[]> BufferWithTimeout<TSource>(this IObservable<TSource> source, TimeSpan timeout, IScheduler scheduler, bool recurringTimeout)
        {
            // Each subscriber gets its own buffer, lock and timer.
            return Observable.Create<TSource[]>(observer =>
            {
                var lockObject = new object();
                var buffer = new List<TSource>();
                var timeoutDisposable = new SerialDisposable();

                Action flushBuffer = null;
                flushBuffer = () =>
                {
                    TSource[] contents;
                    lock (lockObject)
                    {
                        contents = buffer.ToArray();
                        buffer.Clear();
                    }

                    // Emits outside the lock. When the recurring timer fires with nothing
                    // buffered, this can emit an empty array.
                    observer.OnNext(contents);

                    if (recurringTimeout)
                    {
                        timeoutDisposable.Disposable = Scheduler.Schedule(scheduler, timeout, flushBuffer);
                    }
                };

                var subscription = source.Subscribe(value =>
                {
                    lock (lockObject)
                    {
                        buffer.Add(value);
                    }

                    // Each item restarts the timer, and SerialDisposable cancels the pending one.
                    // A flush therefore happens only after a quiet gap of timeout, and a steady
                    // stream is not flushed until it completes.
                    timeoutDisposable.Disposable = Scheduler.Schedule(scheduler, timeout, flushBuffer);
                }, observer.OnError, () =>
                {
                    // On completion the remaining items are flushed, possibly as an empty array,
                    // before OnCompleted.
                    flushBuffer();
                    observer.OnCompleted();
                });

                // Disposing the subscription also cancels any pending flush.
                return new CompositeDisposable(subscription, timeoutDisposable);
            });
        }

        /// <summary>
        /// Patient Observable
        /// 
        /// If you have an Observable, perhaps one that fires Action like a sequence of keystrokes, as in
        /// a search function as the user types, and you want to perform some action after you have not seen any
        /// items for some timespan, perhaps a search after the user has stopped typing for 1 second, you could
        /// use code like this:
        ///
        /// var modelRefreshAction = textBoxText.WithInactivityAction(TimeSpan.FromSeconds(1), Scheduler.Default, SearchAction, false);
        /// 
        /// void SearchAction()
        /// {
        ///     Debug.WriteLine("KeepPatientObservableBusyWhenActivityIrregular - Inactivity.  Executing action");
        /// }
        /// 
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="timeout"></param>
        /// <param name="scheduler"></param>
        /// <param name="action"></param>
        /// <param name="recurringTimeout"></param>
        /// <returns></returns>
        public static IObservable<TSource> WithInactivityAction<TSource>(this IObservable<TSource> source, TimeSpan timeout, IScheduler scheduler, Action action, bool recurringTimeout)
        {
            return Observable.Create<TSource>(observer =>
            {
                var lockObject = new object();
                var buffer = new List<TSource>();
                var timeoutDisposable = new SerialDisposable();

                Action inactivityAction = null;
                inactivityAction = () =>
                {

                    lock (lockObject)
                    {
                        var contents = buffer.ToArray();
                        buffer.Clear();
                    }

                    // The action runs on the scheduler, not through the observer. Items are passed
                    // on unchanged.
                    Scheduler.Schedule(scheduler, action);

                    if (recurringTimeout)
                    {
                        timeoutDisposable.Disposable = Scheduler.Schedule(scheduler, timeout, inactivityAction);
                    }
                };

                var subscription = source.Subscribe(value =>
                {
                    // Each item restarts the inactivity timer, so the action fires only after
                    // timeout with no items.
                    timeoutDisposable.Disposable = Scheduler.Schedule(scheduler, timeout, inactivityAction);
                    observer.OnNext(value);
                }, observer.OnError, () =>
                {
                    observer.OnCompleted();
                });

                return new CompositeDisposable(subscription, timeoutDisposable);
            });
        }
    }
}
