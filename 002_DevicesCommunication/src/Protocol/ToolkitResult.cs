using System;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// Base of every toolkit operation's result: once Ex is set, reading a result through
    /// Throws throws it.
    /// </summary>
    public class ToolkitResult
    {
        public Exception Ex { get; set; }

        protected T Throws<T>(T value)
        {
            if (Ex != null)
            {
                throw Ex;
            }
            return value;
        }
    }
}
