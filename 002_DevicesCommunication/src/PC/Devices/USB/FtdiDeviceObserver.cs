using Devices.Communication.Interfaces;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.PC.Devices.USB
{
    /// <summary>
    /// Reports the data of one FTDI device; its FtdiDeviceStream raises DataAvailable.
    /// </summary>
    public class FtdiDeviceObserver : IDeviceObserver
    {
        public IDeviceDetails Details { get; set; }

        public event DataAvailableDelegate DataAvailable;
        public event DataAvailableDelegate NoActivity;

        internal void RaiseDataAvailable()
        {
            var handler = DataAvailable;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
