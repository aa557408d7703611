using System;
using System.Collections.Generic;
using Devices.Common.Models;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Common.Interfaces
{
    /// <summary>The platform's own way to find, pair and open devices.</summary>
    public interface IPlatformDeviceService
    {
        void DiscoverDevices(float timeout, string filterMask, DiscoverOptions options, Action<DiscoverResult, IEnumerable<IDeviceDetails>> discoverCallback);
        void PairAndConnectDevice(IDeviceDetails deviceDetails);
        void ShowPlatformDeviceList(string filterMask);
        void StartSession(IDeviceDetails deviceDetails, Action<object> onError);
    }
}
