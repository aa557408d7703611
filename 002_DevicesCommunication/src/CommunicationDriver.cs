using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;

namespace Devices.Communication
{
    /// <summary>
    /// Joins the device managers of the container to the program: each device that connects
    /// gets a DeviceProtocol (collector and writer from the container) with its channel open,
    /// handed to onConnect; each that goes away has its protocol handed to onDisconnect. A device
    /// that comes back while its manager still keeps that protocol gets it again, through
    /// onConnect.
    /// </summary>
    public static class CommunicationDriver
    {
        private static readonly object Sync = new object();
        private static List<IDeviceManager> Managers = new List<IDeviceManager>();
        private static readonly Dictionary<IDeviceObserver, DeviceProtocol> Protocols = new Dictionary<IDeviceObserver, DeviceProtocol>();

        public static void Init(Action<IProtocol> onConnect, Action<IProtocol> onDisconnect, ILog log, IDI di)
        {
            List<IDeviceManager> managers;
            lock (Sync)
            {
                Managers = managers = di.Many<IDeviceManager>().ToList();
            }
            foreach (var manager in managers)
            {
                var started = manager.GetStream(
                    device =>
                    {
                        var proto = new DeviceProtocol(di.New<IMessageCollector>(), di.New<ICommandStreamWriter>(), log);
                        Join(proto, device, log);
                        onConnect(proto);
                    },
                    onConnect,
                    device =>
                    {
                        DeviceProtocol proto;
                        lock (Sync)
                        {
                            if (Protocols.TryGetValue(device.Observer, out proto))
                            {
                                Protocols.Remove(device.Observer);
                            }
                        }
                        if (proto != null)
                        {
                            onDisconnect(proto);
                        }
                        return proto;
                    },
                    (proto, device) => Join((DeviceProtocol)proto, device, log));
                if (!started)
                {
                    log.Warn("CommunicationDriver: {0} could not start", manager.GetType().Name);
                }
            }
        }

        private static void Join(DeviceProtocol proto, DeviceContainer device, ILog log)
        {
            proto.Attach(device.Data, device.Observer, device.Configurator);
            lock (Sync)
            {
                Protocols[device.Observer] = proto;
            }
            if (!proto.OpenChannel())
            {
                log.Warn("CommunicationDriver: could not open device {0}", proto.DeviceDetails.SerialNumber);
            }
        }

        public static void Shutdown()
        {
            List<IDeviceManager> managers;
            lock (Sync)
            {
                managers = Managers;
                Managers = new List<IDeviceManager>();
                Protocols.Clear();
            }
            foreach (var manager in managers)
            {
                manager.Stop();
            }
        }

        public static void PromptToConnect(DeviceClasses which)
        {
            foreach (var manager in CurrentManagers())
            {
                manager.PromptToConnect(which);
            }
        }

        /// <summary>
        /// True while the protocol's device is away and may still come back to it.
        /// </summary>
        public static bool IsDeviceFrozen(IProtocol proto)
        {
            return CurrentManagers().Any(manager => manager.IsFrozen(proto));
        }

        private static List<IDeviceManager> CurrentManagers()
        {
            lock (Sync)
            {
                return Managers;
            }
        }
    }
}
