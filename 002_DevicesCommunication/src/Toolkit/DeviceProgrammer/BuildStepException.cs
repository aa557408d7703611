using System;

namespace Devices.Communication.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// A build step failed; the inner exception, if any, says why.
    /// </summary>
    public class BuildStepException : Exception
    {
        public BuildStepException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
