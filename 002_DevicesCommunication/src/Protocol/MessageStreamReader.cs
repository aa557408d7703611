namespace Devices.Communication.Protocol
{
    public static class MessageStreamReader
    {
        /// <summary>
        /// The ModeHint that names no parser: whichever parser understands the bytes reads them.
        /// </summary>
        public const long MODE_INDETERMINATE = -1;
    }
}
