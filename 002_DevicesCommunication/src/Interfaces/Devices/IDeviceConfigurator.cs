namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// Opens and closes a device's channel and sets its line speed.
    /// </summary>
    public interface IDeviceConfigurator
    {
        bool IsOpen { get; }
        bool Open();
        void Close();
        bool CanChangeBaudRate { get; }
        bool SetBaudRate(uint baud);
    }
}
