/*
 * Windows implementation of the platform device service with no working members. Each of its four
 * methods throws NotSupportedException. Any caller that asks for discovery, pairing, the device
 * list or a session here gets that exception instead of a result.
 */
using System;
using System.Collections.Generic;
using Devices.Common.Interfaces;
using Devices.Common.Models;
using Devices.Communication.Interfaces.Devices;

namespace DevicesModule
{
    class WindowsPlatformDeviceService : IPlatformDeviceService
    {
        public void DiscoverDevices(float timeout, string filterMask, DiscoverOptions options, Action<DiscoverResult, IEnumerable<IDeviceDetails>> discoverCallback)
        {
            // The timeout, filter, options and callback are ignored, and the callback is never
            // invoked.
            throw new NotSupportedException();
        }

        public void PairAndConnectDevice(IDeviceDetails deviceDetails)
        {
            throw new NotSupportedException();
        }

        public void ShowPlatformDeviceList(string filterMask)
        {
            throw new NotSupportedException();
        }

        public void StartSession(IDeviceDetails deviceDetails, Action<object> onError)
        {
            throw new NotSupportedException();
        }
    }
}
