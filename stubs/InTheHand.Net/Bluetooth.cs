// Stand-in for the Bluetooth classes of InTheHand.Net (32feet.NET), holding only what the program
// calls. This machine has no Bluetooth radio behind it: discovery finds no device, and connecting
// fails.
using System;

namespace InTheHand.Net
{
    /// <summary>
    /// A Bluetooth device address.
    /// </summary>
    public class BluetoothAddress
    {
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The serial port profile's service class id.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// A Bluetooth device found by discovery.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; private set; }
        public string DeviceName { get; private set; }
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

        public void Connect(BluetoothAddress address, Guid service)
        {
            throw new InvalidOperationException("No Bluetooth radio is available.");
        }
    }
}
