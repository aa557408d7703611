using System;
namespace Common.Interfaces {
    public interface ITimeKeeper {
        void SetPeriod(int timerId, float period);
        // Schedule a periodic notification with parameters.  When
        // StopNotification is invoked the onFinished method (if provided) is executed
        int PeriodicNotification<T>(float startOffset, float period, Action<T> onPeriod, T parameter, Action onFinished = null);
        void StopNotification(int timerId);
    }
}
