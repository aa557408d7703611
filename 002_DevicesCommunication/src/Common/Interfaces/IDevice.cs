using System;
using System.Collections.Generic;
using System.ComponentModel;
using Devices.Common.Models;

namespace Devices.Common.Interfaces
{
    /// <summary>
    /// The connected tuning device as the program's modules see it: whether it is there, who it
    /// is, its session, and the updates the update service has for it.
    /// </summary>
    public interface IDevice : INotifyPropertyChanged, IDisposable
    {
        bool IsConnected { get; }
        string Name { get; }
        string SerialNumber { get; }
        long TunerID { get; }

        event DeviceEventDelegate OnConnected;
        event DeviceEventDelegate OnDisconnected;

        /// <summary>Handshakes with the device, which sets Name, SerialNumber and TunerID.</summary>
        void Identify(Action<DeviceResult> onIdentified);

        /// <summary>Ends the session that Identify opened (a GUI device reboots).</summary>
        void EndSession(Action<DeviceResult> onSessionEnded);

        /// <summary>The update service's list for this device, or an exception.</summary>
        void CheckForUpdates(Action<List<DeviceUpdateItem>, Exception> updateHandler);
    }
}
