using Devices.Communication.Selsania.Protocol.Command;

namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// Function codes with which the toolkit acknowledges the XML of a read: the function of the
    /// request it answers.
    /// </summary>
    public static class GuiMessageType
    {
        public static readonly ushort ReadDeviceStatus = GuiCommand.ReadDongleAndVehicleStatus.Function;
        public static readonly ushort HistoryDTCs = GuiCommand.ReadVehicleDTCs.Function;
    }
}
