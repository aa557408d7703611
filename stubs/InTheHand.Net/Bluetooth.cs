// Stand-in for the Bluetooth classes of InTheHand.Net (32feet.NET), holding only what the program
// calls: discovery of the devices in range, and turning on a device's serial port service, for
// which Windows gives the device a serial port. This machine has no Bluetooth radio behind it:
// discovery finds no device, and a service cannot be turned on.
using System;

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
        public string DeviceName { get; private set; }

        /// <summary>
        /// Turns one of the device's services on or off.
        /// </summary>
        public void SetServiceState(Guid service, bool state)
        {
            throw new InvalidOperationException("No Bluetooth radio is available.");
        }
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
