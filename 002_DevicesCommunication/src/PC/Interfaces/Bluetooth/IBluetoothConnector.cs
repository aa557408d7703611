using InTheHand.Net.Sockets;

namespace Devices.Communication.PC.Interfaces.Bluetooth
{
    /// <summary>
    /// Lets the user pick a Bluetooth device and connects it.
    /// </summary>
    public interface IBluetoothConnector
    {
        void ConnectBluetoothDevice(IBluetoothClient bluetoothProvider, BluetoothDeviceInfo targetDevice = null);
    }
}
