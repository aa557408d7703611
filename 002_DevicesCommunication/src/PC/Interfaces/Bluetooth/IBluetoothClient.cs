using InTheHand.Net.Sockets;

namespace Devices.Communication.PC.Interfaces.Bluetooth
{
    /// <summary>
    /// The program's Bluetooth provider; locked while the user picks a device.
    /// </summary>
    public interface IBluetoothClient
    {
        bool IsLocked { get; set; }

        /// <summary>
        /// Connects the device the user picked, on its serial port.
        /// </summary>
        void Connect(BluetoothDeviceInfo device);
    }
}
