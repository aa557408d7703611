// Stand-in for the Bluetooth classes of InTheHand.Net (32feet.NET), holding only what the program
// calls: discovery of the devices in range, each with its name and the serial port that the system
// gives its serial port service. This machine has no Bluetooth radio behind it: discovery finds no
// device.
namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// A Bluetooth device found by discovery.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public string DeviceName { get; private set; }

        /// <summary>
        /// The serial port (COM5, say) through which the device's serial port service is reached.
        /// </summary>
        public string PortName { get; private set; }
    }

    public class BluetoothClient
    {
        /// <summary>
        /// The devices in range: none, with no radio.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return new BluetoothDeviceInfo[0];
        }
    }
}
