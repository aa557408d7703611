using System;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Toolkit;

namespace Devices.Communication.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// One step of a device update. A step implements its work blocking, and asynchronously if
    /// it can, and ends it with ReportSuccess or ReportFailure (or, blocking, by throwing).
    /// The programmer runs it blocking, with Execute.
    /// </summary>
    public abstract class BuildStep
    {
        private Action<Exception> Reported;

        public string Name { get; set; }

        /// <summary>
        /// The update waits for the user after this step.
        /// </summary>
        public bool PauseProgramming { get; set; }

        /// <summary>
        /// The result code reported when this step fails.
        /// </summary>
        public abstract int FailureCode { get; }

        protected ILog Log
        {
            get { return DILocator.Instance.One<ILog>(); }
        }

        protected IApplicationSettingsReader SettingsReader
        {
            get { return DILocator.Instance.One<IApplicationSettingsReader>(); }
        }

        protected abstract void ImplementStepBlocking(IProgrammer programmer);

        /// <summary>
        /// The asynchronous form that some steps implement as well; the programmer does not call
        /// it.
        /// </summary>
        protected virtual void ImplementStepAsync(IProgrammer programmer, Action<Exception> errorCallback)
        {
        }

        protected void ReportSuccess()
        {
            Reported(null);
        }

        protected void ReportFailure(string message, Exception ex = null)
        {
            Reported(new BuildStepException(message, ex));
        }

        /// <summary>
        /// Runs the step and returns once it has reported; when it failed, throws WaitTo.Get's
        /// exception around the failure (a BuildStepException).
        /// </summary>
        public void Execute(IProgrammer programmer)
        {
            WaitTo.Get<object>((token, closure) =>
            {
                Reported = ex => WaitTo.GetCleanup<object>(null, ex, token, closure, null);
                ImplementStepBlocking(programmer);
            });
        }
    }
}
