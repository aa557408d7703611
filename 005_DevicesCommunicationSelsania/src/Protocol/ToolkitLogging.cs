using Common;
using Common.Interfaces;

namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// The toolkit's log. The container builds it for the message collector, which hands the
    /// program's log to Log; until then Log writes nothing.
    /// </summary>
    [IOCBinder(typeof(ToolkitLogging))]
    public class ToolkitLogging
    {
        private static ILog log;

        public static ILog Log
        {
            get { return log ?? NullLog.Default; }
        }

        [IOCConstructor]
        public ToolkitLogging(ILog logger)
        {
            log = logger;
        }
    }
}
