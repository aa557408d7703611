/*
 * Shows a modal device-selector window for the given bluetooth provider, keeping the provider's
 * IsLocked flag set for as long as the window stays open.
 */
using Devices.Communication.PC.Views;
using Devices.Communication.PC.Interfaces.Bluetooth;
using InTheHand.Net.Sockets;

namespace Devices.Communication.PC.Devices.Bluetooth
{
    /// <summary>
    /// Provides bluetooth connection services for core DLL.
    /// </summary>
    class UserBluetoothConnector : IBluetoothConnector
    {
        /// <summary>
        /// Set once in the constructor and passed to each selector window this connector opens.
        /// </summary>
        private BluetoothClient Client;

        public UserBluetoothConnector(BluetoothClient client)
        {
            Client = client;
        }

        public void ConnectBluetoothDevice(IBluetoothClient bluetoothProvider, BluetoothDeviceInfo targetDevice = null)
        {
            bluetoothProvider.IsLocked = true;
            BluetoothDeviceSelector selectorWindow = new BluetoothDeviceSelector(bluetoothProvider, this.Client);
            // ShowDialog blocks until the window closes, so the unlock below runs only after the
            // selection is done.
            selectorWindow.ShowDialog();
            bluetoothProvider.IsLocked = false;
        }
    }
}
