namespace Devices.Communication.Protocol.Message
{
    public enum FailStateTypes
    {
        /// <summary>
        /// The host could not send a command.
        /// </summary>
        ProtocolFail,
        /// <summary>
        /// The device answered with its serial fail-state byte.
        /// </summary>
        SERIAL_FAIL_STATE,
    }
}
