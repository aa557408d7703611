/*
 * Disposable task runner that enqueues or injects described actions, then reports success or
 * failure with an error message and exception.
 */
using System;
namespace Common.Interfaces {
    public interface ITaskRunner : IDisposable {
        void TaskEnqueue(string explanation, Action a);

        void TaskInject(string explanation, Action a);

        void TaskSuccess();

        void TaskFailed(string errorMessage, Exception exception);

    }
}
