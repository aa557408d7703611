using Devices.Communication.Protocol;

namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// ModeHint values the toolkit names. PASSTHRU is for replies that the device passes on from
    /// the vehicle: no parser is named, so whichever understands the bytes reads them.
    /// </summary>
    public static class Mode
    {
        public const long PASSTHRU = MessageStreamReader.MODE_INDETERMINATE;
    }
}
