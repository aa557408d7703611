namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// What identifies a connected device: its serial number, a name to show and the driver's
    /// identification string.
    /// </summary>
    public interface IDeviceDetails
    {
        string SerialNumber { get; }
        string PrettyName { get; }
        string DeviceID { get; }
    }
}
