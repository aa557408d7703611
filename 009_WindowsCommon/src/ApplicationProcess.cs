using System;
using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    /// <summary>
    /// The program's process: exit actions run as it exits, after the application has shut down.
    /// </summary>
    [IOCBinder(typeof(IProcess))]
    public class ApplicationProcess : IProcess
    {
        public void OnExit(Action<int> onExit)
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => onExit(Environment.ExitCode);
        }
    }
}
