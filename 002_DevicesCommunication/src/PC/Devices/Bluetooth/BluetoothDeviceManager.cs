using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Ports;
using System.Linq;
using Common;
using Common.Interfaces;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.PC.Devices.Serial;
using Devices.Communication.PC.Devices.USB;
using Devices.Communication.PC.Interfaces.Bluetooth;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Devices.Communication.PC.Devices.Bluetooth
{
    /// <summary>
    /// Connects the Bluetooth devices the user picks: PromptToConnect(BT_SPP) shows the picker,
    /// and the device picked is opened on its serial port and handed to the connect callback.
    /// A device whose port goes away (Windows reports the change) goes to the disconnect callback.
    /// </summary>
    [Export(typeof(IDeviceManager))]
    public class BluetoothDeviceManager : IDeviceManager, IBluetoothClient
    {
        private readonly ILog Log;
        private readonly List<DeviceContainer> Opened = new List<DeviceContainer>();
        private Action<DeviceContainer> ConnectCallback;
        private Func<DeviceContainer, IProtocol> DisconnectCallback;
        private NewDeviceDetectorWPF WpfDetector;

        [ImportingConstructor]
        public BluetoothDeviceManager(ILog log)
        {
            Log = log;
        }

        public bool IsLocked { get; set; }

        public bool GetStream(Action<DeviceContainer> connectCallback,
                              Action<IProtocol> reinstateCallback,
                              Func<DeviceContainer, IProtocol> disconnectCallback,
                              Action<IProtocol, DeviceContainer> reattachCallback)
        {
            ConnectCallback = connectCallback;
            DisconnectCallback = disconnectCallback;
            WpfDetector = WpfDetector ?? new NewDeviceDetectorWPF(this, Log);
            return true;
        }

        public void PromptToConnect(DeviceClasses which)
        {
            // The prompt comes from the user, on the UI thread, which the picker needs.
            if (which == DeviceClasses.BT_SPP && !IsLocked)
            {
                new UserBluetoothConnector(new BluetoothClient()).ConnectBluetoothDevice(this);
            }
        }

        public void Connect(BluetoothDeviceInfo device)
        {
            // Windows gives a device whose serial port service is on a serial port of its own: the
            // port that appears when the service is turned on again.
            device.SetServiceState(BluetoothService.SerialPort, false);
            var before = SerialPort.GetPortNames();
            device.SetServiceState(BluetoothService.SerialPort, true);
            var portName = SerialPort.GetPortNames().Except(before).FirstOrDefault();
            if (portName == null)
            {
                Log.Warn("No serial port came for {0}", device.DeviceName);
                return;
            }
            var port = new SerialPort(portName);
            var buffer = new TypewriterMemoryStream();
            var observer = new SerialPortDeviceObserver(port, buffer, Log);
            var details = (SerialPortDeviceDetails)observer.Details;
            details.PrettyName = device.DeviceName;
            details.DeviceID = portName;
            var data = (LambdaStream)LambdaStream.CreatePassthrough(buffer,
                LambdaStream.Passthrough.READ | LambdaStream.Passthrough.SEEK | LambdaStream.Passthrough.GET_LENGTH | LambdaStream.Passthrough.GET_POSITION);
            data.WriteOverride = port.Write;
            var cont = new DeviceContainer(data, observer, new SerialPortConfigurator(port, observer, Log));
            lock (Opened)
            {
                Opened.Add(cont);
            }
            ConnectCallback(cont);
        }

        /// <summary>
        /// Lets go of the devices whose serial port is gone.
        /// </summary>
        public void ScheduleDeviceScan()
        {
            var ports = SerialPort.GetPortNames();
            List<DeviceContainer> gone;
            lock (Opened)
            {
                gone = Opened.Where(cont => !ports.Contains(cont.Observer.Details.DeviceID)).ToList();
                Opened.RemoveAll(gone.Contains);
            }
            foreach (var cont in gone)
            {
                cont.Configurator.Close();
                DisconnectCallback(cont);
            }
        }

        public bool Stop()
        {
            if (WpfDetector != null)
                WpfDetector.Dispose();
            WpfDetector = null;
            lock (Opened)
            {
                Opened.ForEach(cont => cont.Configurator.Close());
                Opened.Clear();
            }
            return true;
        }

        public bool IsFrozen(IProtocol proto)
        {
            return false;
        }
    }
}
