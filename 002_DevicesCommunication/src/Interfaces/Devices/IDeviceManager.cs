using System;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Protocol;

namespace Devices.Communication.Interfaces.Devices
{
    /// <summary>
    /// Finds devices of one kind and reports them as they come and go.
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// Starts looking for devices. connect gets each new device, unless the protocol of a
        /// device that went away shortly before is found for it: then reattach joins that
        /// protocol to the device and reinstate gets it. disconnect gets each device that went
        /// away and returns its protocol, which is kept for a while in case it comes back.
        /// </summary>
        bool GetStream(Action<DeviceContainer> connect, Action<IProtocol> reinstate,
            Func<DeviceContainer, IProtocol> disconnect, Action<IProtocol, DeviceContainer> reattach);
        bool Stop();
        void ScheduleDeviceScan();
        void PromptToConnect(DeviceClasses which);
        /// <summary>
        /// True while the protocol's device is away and the protocol is kept for its return.
        /// </summary>
        bool IsFrozen(IProtocol proto);
    }
}
