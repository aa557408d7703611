using Common.Interfaces;

namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// Watches a serial port, between Open and Close.
    /// </summary>
    public interface ISerialObserver : IDeviceObserver
    {
        void Open(ILog logger);
        void Close();
    }
}
