namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// Function codes with which the toolkit acknowledges the XML of a read: the function of the
    /// request it answers.
    /// </summary>
    public static class GuiMessageType
    {
        public const ushort ReadDeviceStatus = 0x000B;
        public const ushort HistoryDTCs = 0x000C;
    }
}
