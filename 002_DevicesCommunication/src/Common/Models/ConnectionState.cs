namespace Devices.Common.Models
{
    /// <summary>
    /// How a device event finds the device. Both spellings are in use and mean the same.
    /// </summary>
    public enum ConnectionState
    {
        CONNECTED,
        ALREADY_CONNECTED,
        Connected = CONNECTED,
        AlreadyConnected = ALREADY_CONNECTED,
    }

    public delegate void DeviceEventDelegate(ConnectionState state);
}
