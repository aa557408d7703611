namespace Devices.Communication.Devices
{
    /// <summary>
    /// Kinds of device a user can ask to connect.
    /// </summary>
    public enum DeviceClasses
    {
        /// <summary>
        /// Bluetooth serial port profile.
        /// </summary>
        BT_SPP,
    }
}
