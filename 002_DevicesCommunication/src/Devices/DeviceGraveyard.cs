using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;

namespace Devices.Communication.Devices
{
    /// <summary>
    /// Keeps the protocols of devices that went away for a number of ticks, so that a device
    /// coming back (same serial number) gets its protocol again.
    /// </summary>
    public class DeviceGraveyard : IDisposable
    {
        private readonly int LifetimeTicks;
        private readonly Action<IProtocol, DeviceContainer> Reattach;
        private readonly ILog Log;
        private readonly Dictionary<IProtocol, int> Graves = new Dictionary<IProtocol, int>();

        public DeviceGraveyard(int lifetimeTicks, Action<IProtocol, DeviceContainer> reattach, ILog log)
        {
            LifetimeTicks = lifetimeTicks;
            Reattach = reattach;
            Log = log;
        }

        public void Track(IProtocol proto)
        {
            if (proto == null)
            {
                return;
            }
            lock (Graves)
            {
                Graves[proto] = LifetimeTicks;
            }
        }

        /// <summary>
        /// Ages the kept protocols; those past their lifetime are let go.
        /// </summary>
        public void Tick()
        {
            lock (Graves)
            {
                foreach (var proto in Graves.Keys.ToList())
                {
                    if (--Graves[proto] <= 0)
                    {
                        Graves.Remove(proto);
                        Log.Diag("Device.Connections", "Graveyard: {0} did not come back", Name(proto));
                    }
                }
            }
        }

        /// <summary>
        /// The kept protocol of the device that has come back, joined to it; null when none is
        /// kept.
        /// </summary>
        public IProtocol Resurrect(Stream data, IDeviceObserver observer, IDeviceConfigurator configurator)
        {
            IProtocol proto;
            lock (Graves)
            {
                proto = Graves.Keys.FirstOrDefault(p => p.DeviceDetails != null && observer.Details != null
                    && p.DeviceDetails.SerialNumber == observer.Details.SerialNumber);
                if (proto == null)
                {
                    return null;
                }
                Graves.Remove(proto);
            }
            Log.Diag("Device.Connections", "Graveyard: {0} is back", Name(proto));
            Reattach(proto, new DeviceContainer(data, observer, configurator));
            return proto;
        }

        public bool Contains(IProtocol proto)
        {
            lock (Graves)
            {
                return proto != null && Graves.ContainsKey(proto);
            }
        }

        public void Dispose()
        {
            lock (Graves)
            {
                Graves.Clear();
            }
        }

        private static string Name(IProtocol proto)
        {
            return proto.DeviceDetails == null ? "a device" : proto.DeviceDetails.SerialNumber;
        }
    }
}
