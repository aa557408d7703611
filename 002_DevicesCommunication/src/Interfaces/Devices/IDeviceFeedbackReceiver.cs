using System.IO;
using Devices.Communication.Devices;

namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// Told by a device's stream when something went wrong with the device.
    /// </summary>
    public interface IDeviceFeedbackReceiver
    {
        void LogFailure(Stream stream, IDeviceDetails device, FailTypes failType);
    }
}
