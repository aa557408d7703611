namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// Watches a device's stream: DataAvailable when bytes have arrived, NoActivity while it is
    /// idle.
    /// </summary>
    public interface IDeviceObserver
    {
        IDeviceDetails Details { get; }
        event DataAvailableDelegate DataAvailable;
        event DataAvailableDelegate NoActivity;
    }
}
