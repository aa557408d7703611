using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.PC.Devices.Serial
{
    /// <summary>
    /// What is known of a device on a serial port: what its opener says.
    /// </summary>
    public class SerialPortDeviceDetails : IDeviceDetails
    {
        public string SerialNumber { get; set; }
        public string PrettyName { get; set; }
        public string DeviceID { get; set; }
    }
}
