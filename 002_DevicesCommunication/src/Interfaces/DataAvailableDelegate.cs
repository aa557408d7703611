namespace Devices.Communication.Interfaces
{
    /// <summary>
    /// Raised by a device observer when bytes are waiting in the device's stream, or when it has
    /// stayed idle.
    /// </summary>
    public delegate void DataAvailableDelegate();
}
