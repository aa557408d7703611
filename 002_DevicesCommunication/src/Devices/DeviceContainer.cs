using System.IO;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.Devices
{
    /// <summary>
    /// A device found by a device manager: the stream its bytes come through, the observer that
    /// reports them and the configurator that opens it.
    /// </summary>
    public class DeviceContainer
    {
        public Stream Data { get; private set; }
        public IDeviceObserver Observer { get; private set; }
        public IDeviceConfigurator Configurator { get; private set; }

        public DeviceContainer(Stream data, IDeviceObserver observer, IDeviceConfigurator configurator)
        {
            Data = data;
            Observer = observer;
            Configurator = configurator;
        }
    }
}
