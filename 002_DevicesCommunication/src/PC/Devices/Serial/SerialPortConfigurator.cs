using System;
using System.IO.Ports;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.PC.Devices.Serial
{
    /// <summary>
    /// Opens and closes a device on a serial port: the port, and the observer that reads it.
    /// </summary>
    public class SerialPortConfigurator : IDeviceConfigurator
    {
        private readonly SerialPort Port;
        private readonly ISerialObserver Observer;
        private readonly ILog Log;

        public SerialPortConfigurator(SerialPort port, ISerialObserver observer, ILog log)
        {
            Port = port;
            Observer = observer;
            Log = log;
        }

        public bool IsOpen
        {
            get { return Port.IsOpen; }
        }

        public bool Open()
        {
            try
            {
                Port.Open();
            }
            catch (Exception ex)
            {
                Log.Warn("Could not open {0} ({1})", Port.PortName, ex.Message);
                return false;
            }
            Observer.Open(Log);
            return true;
        }

        public void Close()
        {
            Observer.Close();
            Port.Close();
        }

        /// <summary>
        /// The devices on a serial port are Bluetooth ones (BluetoothDeviceManager): their line runs
        /// at the speed of the link, which the port does not set.
        /// </summary>
        public bool CanChangeBaudRate
        {
            get { return false; }
        }

        public bool SetBaudRate(uint baud)
        {
            return false;
        }
    }
}
